using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ZalvaVel.Models;
using ZalvaVel.Pages;
using ZalvaVel.Services;

namespace ZalvaVel;

/// <summary>
/// The installer wizard. It holds the state the pages share (components, PMOD functions, the chosen
/// client and the pre-install options) and walks the pages with Back and Next.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The ids PmodFunctionOption has labels for; one option is offered per id.
    /// </summary>
    private static readonly string[] PmodFunctionIds =
    [
        "zoomX", "noDynamic", "noBinoculars", "loginWindow", "noFlashBang", "noShockWave", "horizontalStabilizer",
        "MAIN\\gfx\\tweaker\\exhaustSmoke", "MAIN\\gfx\\tweaker\\deadTankSmoke", "MAIN\\gfx\\tweaker\\shellExplosion",
        "MAIN\\gfx\\tweaker\\armorHit", "MAIN\\gfx\\tweaker\\tankDestruction", "MAIN\\gfx\\tweaker\\objectHit",
        "MAIN\\gfx\\tweaker\\clouds", "MAIN\\gfx\\tweaker\\reducedGraphics", "MAIN\\gfx\\tweaker\\skyFog"
    ];

    /// <summary>
    /// The game's process carries the name of the client executable WotFinder looks for.
    /// </summary>
    private const string GameProcessName = "WorldOfTanks";

    private WelcomePage _welcome = null!;
    private SelectDirPage _selectDir = null!;
    private SelectComponentsPage _selectComponents = null!;
    private PmodFunctionsPage _pmodFunctions = null!;
    private ConfirmPage _confirm = null!;
    private InstallingPage _installing = null!;
    private Page[] _pages = [];
    private int _pageIndex;
    // The client whose last install was restored into the tree, so stepping back to the folder
    // page and on again keeps the choices made since.
    private WotClient? _restoredClient;

    public List<ModComponent> Components { get; private set; } = new();
    public List<PmodFunctionOption> PmodFunctions { get; private set; } = new();
    public HashSet<string> SelectedComponentIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> SelectedPmodFunctionIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string SelectedPresetName { get; set; } = "";
    public List<WotClient> WotClients { get; private set; } = new();
    public WotClient? SelectedClient { get; set; }
    public bool CleanMods { get; set; }
    public bool CleanCache { get; set; }
    public bool DeleteReplays { get; set; }
    public bool DeleteUpdates { get; set; }
    public bool DeleteOldModVersions { get; set; }
    public bool RememberSelectedMods { get; set; }
    public bool ResetSettings { get; set; }
    public string ExtractedDir { get; private set; } = "";

    public MainWindow()
    {
        InitializeComponent();
        // Only Back and Next move between pages; dropping the frame's journal keeps a keyboard
        // "browse back" from showing a page other than the one they count on.
        PageFrame.Navigated += (_, _) =>
        {
            while (PageFrame.CanGoBack) PageFrame.RemoveBackEntry();
        };
        RefreshTexts();
    }

    /// <summary>
    /// Runs beside the splash. Unpacking the interface files and looking for game clients happen on
    /// the thread pool; the tree, the options and the pages are built on the UI thread.
    /// </summary>
    public async Task PrepareAsync()
    {
        await Task.Run(() =>
        {
            ExtractedDir = ResourceExtractor.ExtractUiAssets();
            WotClients = WotFinder.FindClients();
        });

        Components = ComponentsConfig.Build();
        PmodFunctions = PmodFunctionIds.Select(id => new PmodFunctionOption { Id = id, Name = id }).ToList();

        _welcome = new WelcomePage(this);
        _selectDir = new SelectDirPage(this);
        _selectComponents = new SelectComponentsPage(this);
        _pmodFunctions = new PmodFunctionsPage(this);
        _confirm = new ConfirmPage(this);
        _installing = new InstallingPage(this);
        _pages = [_welcome, _selectDir, _selectComponents, _pmodFunctions, _confirm, _installing];
        // Inherited values such as the text colour stop at the frame, so each page takes the light
        // text of the dark window itself.
        foreach (var page in _pages)
            page.SetResourceReference(Page.ForegroundProperty, "TextPrimary");

        // The components page applies its first preset, which clears the tree, when it is built;
        // the remembered mods are therefore restored after it, as a user's own choice.
        InstallerMemoryService.RestoreRememberedComponents(Components);

        ShowPage(0);
    }

    private void ShowPage(int index)
    {
        _pageIndex = index;
        PageFrame.Navigate(_pages[index]);
        BtnBack.IsEnabled = index > 0;
        RefreshTexts();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        var page = _pages[_pageIndex];

        // Next is enabled again on the install page only when the install ends, successfully or
        // not, and reads Close there.
        if (page == _installing)
        {
            Close();
            return;
        }

        if (page == _selectDir && !LeaveSelectDir()) return;
        if (page == _confirm && !CloseRunningGame()) return;

        if (_pages[_pageIndex + 1] == _confirm || _pages[_pageIndex + 1] == _installing)
            CollectSelection();

        ShowPage(_pageIndex + 1);
        if (page == _confirm)
            _installing.StartInstall();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_pageIndex > 0) ShowPage(_pageIndex - 1);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (ConfirmDialogWindow.Ask(this)) Close();
    }

    /// <summary>
    /// Refuses to go on without a client. With one, that client's last install is restored into the
    /// tree and the PMOD functions as one batch, and the preset box shows what came of it.
    /// </summary>
    private bool LeaveSelectDir()
    {
        if (SelectedClient is null)
        {
            MessageBox.Show(
                LanguageService.T("Оберіть папку World of Tanks.", "Choose the World of Tanks folder."),
                "WELNEVEX Pack", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        _selectDir.SaveOptions();
        if (SelectedClient == _restoredClient) return true;
        _restoredClient = SelectedClient;

        bool restored;
        _selectComponents.BeginSelectionUpdate();
        try
        {
            restored = InstallerMemoryService.RestoreInstalledComponents(SelectedClient, Components);
            InstallerMemoryService.RestoreInstalledPmodFunctions(SelectedClient, PmodFunctions);
        }
        finally
        {
            _selectComponents.EndSelectionUpdate();
        }

        // The names match those the components page gives the empty and the manual choice.
        if (restored)
        {
            SelectedPresetName = LanguageService.T("Свій вибір", "Custom selection");
            _selectComponents.ShowManualSelection();
        }
        else
        {
            SelectedPresetName = LanguageService.T("Без пресета", "No preset");
            _selectComponents.ShowNoPresetSelection();
        }

        return true;
    }

    /// <summary>
    /// True when the game is not running, or the user agreed to close it; the install then goes on
    /// even if a process could not be ended.
    /// </summary>
    private bool CloseRunningGame()
    {
        var processes = Process.GetProcessesByName(GameProcessName);
        try
        {
            if (processes.Length == 0) return true;
            if (!ProcessWarningDialog.Ask(this)) return false;

            foreach (var process in processes)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch
                {
                    // Already gone, or not ours to end.
                }
            }

            return true;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// The confirm and install pages read the choice from these id sets, so they are rebuilt from
    /// the tree and the options before either is shown.
    /// </summary>
    private void CollectSelection()
    {
        SelectedComponentIds.Clear();
        var pending = new Stack<ModComponent>(Components);
        while (pending.Count > 0)
        {
            var component = pending.Pop();
            if (component.IsSelected) SelectedComponentIds.Add(component.Id);
            foreach (var child in component.Children) pending.Push(child);
        }

        SelectedPmodFunctionIds.Clear();
        foreach (var option in PmodFunctions.Where(option => option.IsSelected))
            SelectedPmodFunctionIds.Add(option.Id);
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        LanguageService.Current = LanguageService.IsEnglish ? AppLanguage.Ukrainian : AppLanguage.English;

        _welcome.RefreshLanguage();
        _selectDir.RefreshLanguage();
        _selectComponents.RefreshLanguage();
        _pmodFunctions.RefreshLanguage();
        _confirm.RefreshLanguage();
        _installing.RefreshLanguage();

        foreach (var option in PmodFunctions) option.RefreshLanguage();
        RefreshTexts();
    }

    /// <summary>
    /// The language button names the language a click switches to. Next reads Install on the
    /// confirm page and Close on the install page.
    /// </summary>
    private void RefreshTexts()
    {
        BtnLanguage.Content = LanguageService.IsEnglish ? "UA" : "EN";
        BtnBack.Content = LanguageService.T("Назад", "Back");
        BtnCancel.Content = LanguageService.T("Скасувати", "Cancel");

        var page = _pages.Length > 0 ? _pages[_pageIndex] : null;
        BtnNext.Content = page is ConfirmPage
            ? LanguageService.T("Встановити", "Install")
            : page is InstallingPage
                ? LanguageService.T("Закрити", "Close")
                : LanguageService.T("Далі", "Next");
    }
}
