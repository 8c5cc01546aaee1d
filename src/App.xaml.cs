/*
 * Chooses one of three startup modes from the executable's file name or the first argument: log
 * collection, uninstall, or the normal installer. The first two modes keep shutdown explicit while
 * they build their window, then tie the app's lifetime to that window. Installer mode shows a
 * splash, prepares the main window while the splash intro plays, swaps the windows, then queues an
 * update check. Unhandled exceptions are written to crash.log, and OnExit cleans up extracted
 * resources in every mode.
 */
using ZalvaVel.Services;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ZalvaVel
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // UI-thread exceptions are shown and marked handled, so the app keeps running; each
            // crash overwrites crash.log rather than appending.
            DispatcherUnhandledException += (s, ex) =>
            {
                File.WriteAllText("crash.log", ex.Exception.ToString());

                MessageBox.Show(
                    ex.Exception.ToString(),
                    LanguageService.T("Помилка", "Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                ex.Handled = true;
            };

            // Exceptions from other threads cannot be marked handled here, so only the log is
            // written.
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                string text = ex.ExceptionObject?.ToString() ?? "Unknown";
                File.WriteAllText("crash.log", text);
            };

            // ProcessPath can be null; an empty string makes the name checks fail, so only the
            // arguments decide the mode.
            string processPath = Environment.ProcessPath ?? string.Empty;
            if (string.Equals(Path.GetFileName(processPath), "Create WELNEVEX Logs.exe", StringComparison.OrdinalIgnoreCase)
                || (e.Args.Length > 0 && string.Equals(e.Args[0], "--create-logs", StringComparison.OrdinalIgnoreCase)))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // Args[1] is read even when the mode came from the executable name, so in that
                // case the first argument is skipped.
                string? specifiedPath = e.Args.Length > 1 ? e.Args[1] : null;
                string welnevexFolder;
                if (string.IsNullOrWhiteSpace(specifiedPath))
                {
                    // With no path argument the folder holding the executable is used as the
                    // DalreNix folder itself.
                    welnevexFolder = Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory;
                }
                else
                {
                    // A path ending in DalreNix is taken as is; any other path gets DalreNix
                    // appended, so "D:\Game" becomes "D:\Game\DalreNix".
                    welnevexFolder = Path.GetFileName(Path.TrimEndingDirectorySeparator(specifiedPath)).Equals("DalreNix", StringComparison.OrdinalIgnoreCase)
                        ? specifiedPath
                        : Path.Combine(specifiedPath, "DalreNix");
                }

                // MainWindow is set before the mode switch, so closing this window ends the app.
                var logWindow = new LogCollectorWindow(welnevexFolder);
                MainWindow = logWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                logWindow.Show();
                logWindow.Activate();
                return;
            }

            bool launchedAsUninstaller = string.Equals(Path.GetFileName(processPath), "Uninstall_DalreNix.exe", StringComparison.OrdinalIgnoreCase);
            if (launchedAsUninstaller || (e.Args.Length > 0 && string.Equals(e.Args[0], "--uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                // Without explicit shutdown, closing the confirmation dialog would end the app,
                // because no other window is open yet.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // Path precedence is the second argument, then the executable's folder under the
                // uninstaller name, then the base directory (for example, "--uninstall" alone).
                string? specifiedPath = e.Args.Length > 1
                    ? e.Args[1]
                    : launchedAsUninstaller
                        ? Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory
                        : AppContext.BaseDirectory;

                bool confirmed = ConfirmDialogWindow.Ask(
                    null,
                    LanguageService.T("Видалити WELNEVEX Pack?", "Uninstall WELNEVEX Pack?"),
                    LanguageService.T("Буде видалено встановлені компоненти модпаку.", "Installed modpack components will be removed."));

                if (!confirmed)
                {
                    // Explicit mode is still active, so the app must be shut down by hand.
                    Shutdown();
                    return;
                }

                var uninstallWindow = new UninstallWindow(specifiedPath);
                MainWindow = uninstallWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                uninstallWindow.Show();
                uninstallWindow.Activate();
                return;
            }

            base.OnStartup(e);
            // The task is discarded; its own catch handles failures.
            _ = StartInstallerAsync();
        }

        private async Task StartInstallerAsync()
        {
            // Explicit mode keeps the app alive while the splash is the only window.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var splash = new SplashWindow();
            splash.Show();

            try
            {
                var window = new MainWindow();
                Task prepareTask = window.PrepareAsync();

                // Інтро й підготовка виконуються паралельно.
                await Task.WhenAll(prepareTask, splash.IntroCompleted);

                // The main window is registered before the splash closes, so closing the main
                // window later ends the app.
                MainWindow = window;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                await splash.FadeOutAsync();
                splash.Close();
                window.Show();
                window.Activate();

                // Перевірка оновлень стартує вже після появи вікна.
                _ = window.Dispatcher.InvokeAsync(async () =>
                {
                    await AppUpdateService.CheckAndOfferUpdateAsync(window);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                // Failures in preparation, the intro or the fade land here and exit with code 1.
                splash.Close();
                File.WriteAllText("crash.log", ex.ToString());

                MessageBox.Show(ex.ToString(), LanguageService.T("Помилка", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Runs on exit in every startup mode.
            ResourceExtractor.Cleanup();
            base.OnExit(e);
        }
    }
}
