/*
 * Shows the installer's welcome text and license agreement in the current language.
 * RefreshLanguage sets every label and reloads the license, so calling it after a language switch
 * swaps both the labels and the license file.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ZalvaVel.Services;

namespace ZalvaVel.Pages;

public partial class WelcomePage : Page
{
    private readonly MainWindow _main;
    /// <summary>
    /// Fixed at true: reading the license never gates the next step.
    /// </summary>
    public bool CanContinue => true;

    public WelcomePage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        RefreshLanguage();
    }

    public void RefreshLanguage()
    {
        LicenseTitleText.Text = LanguageService.T("Ліцензійна угода", "License agreement");
        LicenseSubtitleText.Text = LanguageService.T("Прочитайте умови угоди перед продовженням.", "Read the agreement terms before continuing.");
        TitleText.Text = LanguageService.T("Ласкаво просимо до WELNEVEX Pack", "Welcome to WELNEVEX Pack");
        WelcomeSubtitleText.Text = LanguageService.T("Інсталятор модифікацій для World of Tanks", "World of Tanks modification installer");
        InfoTitleText.Text = LanguageService.T("Що зробить цей інсталятор:", "This installer will:");
        DetectTitleText.Text = LanguageService.T("Визначить папку World of Tanks", "Find the World of Tanks folder");
        DetectText.Text = LanguageService.T("Автоматично знайде гру на комп’ютері", "Automatically locate the game on your computer");
        ChooseTitleText.Text = LanguageService.T("Дозволить вибрати компоненти", "Let you choose components");
        ChooseText.Text = LanguageService.T("Оберіть тільки потрібні модифікації", "Install only the modifications you need");
        InstallTitleText.Text = LanguageService.T("Встановить компоненти у гру", "Install components into the game");
        InstallText.Text = LanguageService.T("Швидке й безпечне встановлення", "Fast and safe installation");
        StartHintText.Text = LanguageService.T("Продовжуйте, щоб перейти до вибору папки гри.", "Continue to choose the game folder.");
        LicenseText.Text = LoadLicenseText();
    }

    private string LoadLicenseText()
    {
        // English picks enLicense.txt and any other language picks uaLicense.txt. Both are read
        // from the LanguagesFiles folder under the extraction directory.
        string file = LanguageService.IsEnglish ? "enLicense.txt" : "uaLicense.txt";
        string path = Path.Combine(_main.ExtractedDir, "LanguagesFiles", file);
        // The file is read explicitly as UTF-8. A missing file is not an error and falls back to
        // the built-in notice below.
        if (File.Exists(path)) return File.ReadAllText(path, Encoding.UTF8);
        // The fallback notice also follows the current language, so a missing file still shows
        // text in the language the user chose.
        return LanguageService.T("WELNEVEX Pack\n\nПеред встановленням підтвердіть, що ви розумієте: модифікації встановлюються у вибрану папку World of Tanks, а відповідальність за використання модів належить користувачеві.", "WELNEVEX Pack\n\nBefore installation, confirm that you understand: modifications are installed into the selected World of Tanks folder, and responsibility for using mods belongs to the user.");
    }
}
