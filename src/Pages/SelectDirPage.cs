/*
 * Lets the user choose a World of Tanks client and game version, or add a client by browsing, and
 * copies the page's pre-install checkboxes into the main window. Choosing a client makes it the
 * selected client, fills the version box and saves the options. Choosing a version writes it back
 * onto that client. A browsed folder is matched to a listed client, detected, or built from its
 * mods subfolders, and is then selected.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ZalvaVel.Models;
using ZalvaVel.Services;

namespace ZalvaVel.Pages;

public partial class SelectDirPage : Page
{
    /// <summary>
    /// Shared installer state: the page reads the client list from it and writes the chosen client
    /// and the option flags back to it.
    /// </summary>
    private readonly MainWindow _main;

    public SelectDirPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        RefreshLanguage();

        CmbClients.ItemsSource = _main.WotClients;
        // Selecting the first client runs the client handler, so a client is chosen and its
        // versions are loaded before any user input. With an empty list nothing is selected.
        if (_main.WotClients.Any()) CmbClients.SelectedIndex = 0;

        Unloaded += (_, _) => SaveOptions();
    }

    public void RefreshLanguage()
    {
        TitleText.Text = LanguageService.T("Папка World of Tanks", "World of Tanks folder");
        SubtitleText.Text = LanguageService.T("Оберіть знайдений клієнт або перевірте шлях перед встановленням.", "Choose the detected client or check the path before installation.");
        CmbVersions.ToolTip = LanguageService.T("Версія гри для папок mods/res_mods", "Game version used for mods/res_mods folders");
        BtnBrowse.Content = LanguageService.T("Огляд", "Browse");
        BeforeTitleText.Text = LanguageService.T("Перед встановленням", "Before installation");
        ChkClean.Content = LanguageService.T("Очистити mods і res_mods", "Clean mods and res_mods");
        ChkClean.ToolTip = LanguageService.T("Очищає поточні папки mods і res_mods перед встановленням паку.", "Cleans the current mods and res_mods folders before installing the pack.");
        ChkRemember.Content = LanguageService.T("Запам'ятати вибрані моди", "Remember selected mods");
        ChkRemember.ToolTip = LanguageService.T("Зберігає список вибраних модів, щоб відновити його наступного разу.", "Saves your selected mods so they can be restored next time.");
        ChkLog.Content = LanguageService.T("Очистити кеш і логи гри", "Clean game cache and logs");
        ChkLog.ToolTip = LanguageService.T("Видаляє кеш World of Tanks у AppData та game.log у папці гри.", "Removes World of Tanks cache in AppData and game.log in the game folder.");
        ChkReset.Content = LanguageService.T("Скинути налаштування гри (УВАГА!)", "Reset game settings (WARNING!)");
        ChkReset.ToolTip = LanguageService.T("Видаляє preferences.xml та повертає налаштування гри до стандартних.", "Deletes preferences.xml and restores game settings to defaults.");
        ExtraTitleText.Text = LanguageService.T("Додатково", "Extra");
        ChkUpdates.Content = LanguageService.T("Видалити старі оновлення", "Delete old updates");
        ChkUpdates.ToolTip = LanguageService.T("Видаляє папку updates у корені гри та створює її заново порожньою.", "Deletes the updates folder in the game root and recreates it empty.");
        ChkOldModVersions.Content = LanguageService.T("Видалити старі версії модів", "Delete old mod version folders");
        ChkOldModVersions.ToolTip = LanguageService.T("Видаляє старі версійні папки в mods і res_mods, нижчі за поточну версію гри.", "Deletes old version folders in mods and res_mods that are lower than the current game version.");
        ChkReplays.Content = LanguageService.T("Видалити всі реплеї", "Delete all replays");
        ChkReplays.ToolTip = LanguageService.T("Видаляє всі файли з папки replays у клієнті гри.", "Deletes all files from the replays folder in the game client.");
    }

    private void CmbClients_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbClients.SelectedItem is WotClient client)
        {
            // SelectedClient must be set before the version box changes, because
            // CmbVersions_SelectionChanged writes into SelectedClient and returns early while it
            // is null.
            _main.SelectedClient = client;
            CmbVersions.ItemsSource = client.AvailableVersions;
            CmbVersions.SelectedItem = client.Version;
            // When the client's current version is not in its list, SelectedItem stays unset, so
            // the first entry is picked. The version handler then overwrites client.Version with
            // that entry.
            if (CmbVersions.SelectedIndex < 0 && client.AvailableVersions.Any())
                CmbVersions.SelectedIndex = 0;
            SaveOptions();
        }
    }

    private void CmbVersions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_main.SelectedClient == null) return;
        // Only string items are accepted, so a cleared selection, such as while the items are
        // being replaced, leaves the client's version unchanged.
        if (CmbVersions.SelectedItem is string version)
        {
            _main.SelectedClient.Version = version;
            SaveOptions();
        }
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = LanguageService.T("Оберіть папку World of Tanks", "Select the World of Tanks folder"),
            InitialDirectory = _main.SelectedClient?.Path ?? "",
            Multiselect = false
        };

        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        string path = WotFinder.NormalizeClientRoot(dlg.FolderName);
        // A blank result is treated as a folder without the game executable: the user is warned
        // and nothing changes.
        if (string.IsNullOrWhiteSpace(path))
        {
            MessageBox.Show(LanguageService.T("У вибраній папці не знайдено WorldOfTanks.exe. Оберіть кореневу папку гри.", "WorldOfTanks.exe was not found in the selected folder. Choose the game root folder."), "WELNEVEX Pack", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Paths are compared case-insensitively, so browsing again to a known client reuses its
        // entry instead of adding a duplicate.
        var existing = _main.WotClients.FirstOrDefault(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase));
        var client = existing ?? WotFinder.DetectClient(path) ?? CreateManualClient(path);

        if (existing == null) _main.WotClients.Add(client);

        // Rebinding rebuilds the items so an added client shows. It also clears the selection, so
        // assigning SelectedItem fires the client handler even when that client was already
        // chosen.
        CmbClients.ItemsSource = null;
        CmbClients.ItemsSource = _main.WotClients;
        CmbClients.SelectedItem = client;
    }

    private static WotClient CreateManualClient(string path)
    {
        string version = WotFinder.FindActiveVersion(path);
        var versions = new List<string>();
        string mods = Path.Combine(path, "mods");
        if (Directory.Exists(mods))
        {
            // Only subfolder names that parse as a Version are kept, sorted numerically newest
            // first. For example, folders 1.9.0, 1.10.0 and temp give 1.10.0 then 1.9.0, where
            // plain string order would put 1.9.0 first.
            versions = Directory.GetDirectories(mods)
                .Select(Path.GetFileName)
                .Where(x => !string.IsNullOrWhiteSpace(x) && Version.TryParse(x, out _))
                .OrderByDescending(x => Version.Parse(x!))
                .ToList()!;
        }
        // The active version goes to the front when no folder matches it, so the list is never
        // empty and always contains the client's Version.
        if (!versions.Contains(version, StringComparer.OrdinalIgnoreCase))
            versions.Insert(0, version);

        return new WotClient
        {
            Path = path,
            Version = version,
            Realm = DetectRealm(path),
            AvailableVersions = versions
        };
    }

    /// <summary>
    /// The first region code found in the path wins, checked in this order; a code counts only
    /// where no letter touches it, so "Ruslan" is no RU. A path with none of them falls back to EU.
    /// </summary>
    private static string DetectRealm(string path)
    {
        foreach (var realm in new[] { "RU", "EU", "NA", "ASIA" })
            if (Regex.IsMatch(path, $"(?<![A-Z]){realm}(?![A-Z])", RegexOptions.IgnoreCase)) return realm;
        return "EU";
    }

    /// <summary>
    /// A checkbox in the indeterminate state counts as off, since only IsChecked == true sets a
    /// flag.
    /// </summary>
    public void SaveOptions()
    {
        _main.CleanMods = ChkClean.IsChecked == true;
        _main.CleanCache = ChkLog.IsChecked == true;
        _main.DeleteReplays = ChkReplays.IsChecked == true;
        _main.DeleteUpdates = ChkUpdates.IsChecked == true;
        _main.DeleteOldModVersions = ChkOldModVersions.IsChecked == true;
        _main.RememberSelectedMods = ChkRemember.IsChecked == true;
        _main.ResetSettings = ChkReset.IsChecked == true;
    }
}
