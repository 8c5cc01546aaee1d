/*
 * Uninstalls the pack from a client folder as soon as the window loads, shows progress, and shuts
 * the application down whatever the outcome. The given path is first normalized to the client
 * root. Removal then runs on a worker thread through InstallerService.UninstallByPath, with
 * progress marshalled back to the controls. A final message is shown briefly, and cleanup of the
 * uninstaller is scheduled only after a successful run.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ZalvaVel.Services;

namespace ZalvaVel;

public partial class UninstallWindow : System.Windows.Window
{
    private readonly string _clientPath;

    public UninstallWindow(string clientPath)
    {
        // Resolved before the window is built, so a file path or a path ending in the DalreNix
        // folder both become the client root.
        _clientPath = ResolveClientPath(clientPath);
        InitializeComponent();
        ApplyLanguage();
        Loaded += OnLoaded;
    }

    private void ApplyLanguage()
    {
        Title = LanguageService.T("Видалення WELNEVEX Pack", "Uninstall WELNEVEX Pack");
        WindowTitleText.Text = Title;
        TitleText.Text = LanguageService.T("Стан видалення", "Uninstallation status");
        SubtitleText.Text = LanguageService.T("Будь ласка, зачекайте, поки WELNEVEX Pack видаляється з вашого комп'ютера.", "Please wait while WELNEVEX Pack is being removed from your computer.");
        StatusText.Text = LanguageService.T("Видалення WELNEVEX Pack...", "Uninstalling WELNEVEX Pack...");
        CancelButton.Content = LanguageService.T("Скасувати", "Cancel");
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A Progress created on the UI thread posts each report to that thread, so the handler may
        // update controls while the worker runs.
        var progress = new Progress<(int Percent, string Status)>(value =>
        {
            Progress.Value = value.Percent;
            ProgressText.Text = $"{value.Percent}%";
            StatusText.Text = value.Status;
        });
        // Task.Run keeps the blocking uninstall off the UI thread.
        var ok = await Task.Run(() => InstallerService.UninstallByPath(_clientPath, progress));
        if (!ok)
        {
            // The bar is forced to 100% even on failure. The error then stays visible for 1.6 s
            // before shutdown, and no cleanup is scheduled.
            Progress.Value = 100;
            ProgressText.Text = "100%";
            StatusText.Text = LanguageService.T("Не вдалося видалити WELNEVEX Pack.", "Could not uninstall WELNEVEX Pack.");
            await Task.Delay(1600);
            System.Windows.Application.Current.Shutdown();
            return;
        }

        Progress.Value = 100;
        ProgressText.Text = "100%";
        StatusText.Text = LanguageService.T("WELNEVEX Pack успішно видалено.", "WELNEVEX Pack was uninstalled successfully.");
        await Task.Delay(900);
        // Scheduled only on success, just before the application exits.
        ZalvaVel.Services.InstallerService.ScheduleUninstallerCleanup(_clientPath);
        System.Windows.Application.Current.Shutdown();
    }

    private static string ResolveClientPath(string path)
    {
        // A file path is replaced by its folder. For example, a file inside Client\DalreNix
        // becomes Client\DalreNix, and the next step turns that into Client.
        if(File.Exists(path))
            path = Path.GetDirectoryName(path) ?? path;
        // Steps up one level when the path is the DalreNix folder itself; the comparison ignores
        // case.
        if(Path.GetFileName(path).Equals("DalreNix", StringComparison.OrdinalIgnoreCase))
            path = Directory.GetParent(path)?.FullName ?? path;
        return path;
    }
}
