/*
 * Collects logs from the given folder into an archive as soon as the window loads, then shows
 * success or failure. The constructor stores the folder, localizes the text and hooks Loaded.
 * OnLoaded awaits the service and switches the UI to one of two states. _archivePath is set only
 * on success, and the open button depends on it.
 */
using ZalvaVel.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace ZalvaVel
{
    public partial class LogCollectorWindow : Window
    {
        private readonly string _welnevexFolder;
        /// <summary>
        /// Stays null unless the archive was created; OpenFolder_Click does nothing while it is
        /// null.
        /// </summary>
        private string? _archivePath;

        public LogCollectorWindow(string welnevexFolder)
        {
            _welnevexFolder = welnevexFolder;
            InitializeComponent();
            ApplyLanguage();
            Loaded += OnLoaded;
        }

        private void ApplyLanguage()
        {
            Title = LanguageService.T("WELNEVEX Pack — Збір логів", "WELNEVEX Pack — Log collector");
            WindowTitleText.Text = Title;
            TitleText.Text = LanguageService.T("Створення архіву логів", "Creating log archive");
            StatusText.Text = LanguageService.T("Збираємо game.log та WELNEVEX.log...", "Collecting game.log and WELNEVEX.log...");
            OpenFolderButton.Content = LanguageService.T("Відкрити архів", "Open archive");
            CloseButton.Content = LanguageService.T("Закрити", "Close");
        }

        /// <summary>
        /// This async void handler catches every exception itself, so failures are shown in the
        /// window instead of reaching App's crash handler.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = await LogCollectorService.CreateArchiveAsync(_welnevexFolder);
                _archivePath = result.ArchivePath;

                // Only success recolours the badge green; the failure branch changes just the
                // glyph.
                StatusBadge.Background = new SolidColorBrush(Color.FromRgb(22, 163, 74));
                StatusGlyph.Text = "✓";
                TitleText.Text = LanguageService.T("Архів успішно створено", "Archive created successfully");
                StatusText.Text = LanguageService.T($"Зібрано файлів: {result.FileCount}. Архів готовий до надсилання.", $"Files collected: {result.FileCount}. The archive is ready to send.");
                ArchiveNameText.Text = Path.GetFileName(result.ArchivePath);
                ArchiveNameText.Visibility = Visibility.Visible;
                Progress.Visibility = Visibility.Collapsed;
                // The open button is shown only on success, so failure leaves only Close.
                OpenFolderButton.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                StatusGlyph.Text = "!";
                TitleText.Text = LanguageService.T("Не вдалося створити архів", "Could not create archive");
                // FileNotFoundException is read as missing game.log or WELNEVEX.log and shown as a
                // hint; anything else shows its raw message.
                StatusText.Text = ex is FileNotFoundException
                    ? LanguageService.T("Не знайдено game.log або WELNEVEX.log. Спочатку запусти гру або встанови WELNEVEX Pack.", "game.log or WELNEVEX.log was not found. Start the game or install WELNEVEX Pack first.")
                    : LanguageService.T("Помилка: " + ex.Message, "Error: " + ex.Message);
                Progress.Visibility = Visibility.Collapsed;
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The file is checked again because it may have been moved or deleted since it was
            // created.
            if (string.IsNullOrWhiteSpace(_archivePath) || !File.Exists(_archivePath))
            {
                return;
            }

            // "/select," opens Explorer with the archive highlighted; the quotes keep paths with
            // spaces intact.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_archivePath}\"") { UseShellExecute = true });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Title_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
