/*
 * Asks the user whether the installer may close the running game, and returns the answer as a
 * bool. Ask shows the dialog modally over the given owner. The two buttons set DialogResult and
 * close, and all texts come from LanguageService when the dialog is constructed.
 */
using System.Windows;
using System.Windows.Input;

namespace ZalvaVel;

public partial class ProcessWarningDialog : System.Windows.Window
{
    public ProcessWarningDialog()
    {
        InitializeComponent();
        // Runs after InitializeComponent, because the named text elements exist only once the XAML
        // is loaded.
        RefreshLanguage();
    }

    public static bool Ask(Window owner)
    {
        var dlg = new ProcessWarningDialog { Owner = owner };
        // ShowDialog returns a nullable bool, so only an explicit true counts as consent. Cancel
        // and any other way of closing give false.
        return dlg.ShowDialog() == true;
    }

    private void RefreshLanguage()
    {
        WindowTitleText.Text = ZalvaVel.Services.LanguageService.T("Потрібна дія", "Action required");
        TitleText.Text = ZalvaVel.Services.LanguageService.T("Гра запущена", "Game is running");
        DescriptionText.Text = ZalvaVel.Services.LanguageService.T("Закрий World of Tanks перед встановленням або дозволь інсталятору закрити гру.", "Close World of Tanks before installing, or let the installer close the game.");
        HintText.Text = ZalvaVel.Services.LanguageService.T("Буде закрито тільки гру.", "Only the game will be closed.");
        ActionHintText.Text = ZalvaVel.Services.LanguageService.T("Продовжити встановлення?", "Continue with installation?");
        BtnCloseProcesses.Content = ZalvaVel.Services.LanguageService.T("Закрити гру", "Close game");
        BtnCancel.Content = ZalvaVel.Services.LanguageService.T("Скасувати", "Cancel");
    }

    private void CloseProcesses_Click(object sender, RoutedEventArgs e)
    {
        // This is the only path that makes Ask return true.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed, so the state is checked first.
        if(e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
