/*
 * Shows a modal yes/no dialog with localized button text. Ask builds it, sets an owner when one is
 * given, and returns true only when Yes set DialogResult to true. The overload without text asks
 * whether to cancel the installation.
 */
using ZalvaVel.Services;
using System.Windows;
using System.Windows.Input;

namespace ZalvaVel
{
    public partial class ConfirmDialogWindow : Window
    {
        public ConfirmDialogWindow()
        {
            InitializeComponent();

            BtnYes.Content = LanguageService.T("Так", "Yes");
            BtnNo.Content = LanguageService.T("Ні", "No");
        }

        /// <summary>
        /// Chains to the parameterless constructor so the buttons are built and localized before
        /// the text is set.
        /// </summary>
        public ConfirmDialogWindow(string message, string detail) : this()
        {
            MessageText.Text = message;
            DetailText.Text = detail;
        }

        public static bool Ask(Window? owner, string message, string detail)
        {
            var window = new ConfirmDialogWindow(message, detail);
            if (owner != null)
            {
                window.Owner = owner;
            }

            // ShowDialog gives null when the window closes without a result, which counts as No.
            return window.ShowDialog() == true;
        }

        public static bool Ask(Window? owner)
        {
            return Ask(
                owner,
                LanguageService.T("Скасувати встановлення?", "Cancel installation?"),
                LanguageService.T("Поточний вибір не буде застосовано.", "The current selection will not be applied."));
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, as it requires.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
