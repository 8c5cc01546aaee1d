/*
 * Represents one selectable option identified by Id, with Name as a fallback label. The label
 * comes from built-in English and Ukrainian tables keyed by Id, chosen by
 * LanguageService.IsEnglish, and falls back to Name for unknown Ids. Ids under the tweaker path
 * count as FPS-boost items, and three of them also get a round selector and their own description.
 * Setting IsSelected raises PropertyChanged, and RefreshLanguage raises it for both text
 * properties so bound views re-read them after a language switch.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZalvaVel.Services;

namespace ZalvaVel.Models;

public class PmodFunctionOption : INotifyPropertyChanged
{
    private bool _isSelected;
    /// <summary>
    /// Keys match regardless of case, so "NOZOOM"-style spellings of an Id still find their entry.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zoomX"] = "Sniper zoom levels: ×1, ×2, ×4, ×8, ×16, ×25, ×32",
        ["noDynamic"] = "Disable sight and/or camera shake",
        ["noBinoculars"] = "Disable darkening in sniper mode",
        ["loginWindow"] = "Remember selected server in login window",
        ["noFlashBang"] = "Disable red flashes when your tank is hit",
        ["noShockWave"] = "Disable camera shake when your tank is hit",
        ["horizontalStabilizer"] = "Change horizontal stabilization behavior",
        ["MAIN\\gfx\\tweaker\\exhaustSmoke"] = "Tweaker: disable exhaust smoke",
        ["MAIN\\gfx\\tweaker\\deadTankSmoke"] = "Tweaker: disable smoke from destroyed tanks",
        ["MAIN\\gfx\\tweaker\\shellExplosion"] = "Tweaker: disable smoke and flames when firing",
        ["MAIN\\gfx\\tweaker\\armorHit"] = "Tweaker: disable armor hit effects",
        ["MAIN\\gfx\\tweaker\\tankDestruction"] = "Tweaker: disable tank destruction effects",
        ["MAIN\\gfx\\tweaker\\objectHit"] = "Tweaker: disable shell explosion effects",
        ["MAIN\\gfx\\tweaker\\clouds"] = "Tweaker: disable clouds",
        ["MAIN\\gfx\\tweaker\\reducedGraphics"] = "Tweaker: reduced graphics settings (compressed graphics textures)",
        ["MAIN\\gfx\\tweaker\\skyFog"] = "Tweaker: disable sky fog"
    };

    private static readonly Dictionary<string, string> UkrainianNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zoomX"] = "Кратність снайперського прицілу: ×1, ×2, ×4, ×8, ×16, ×25, ×32",
        ["noDynamic"] = "Вимкнути похитування прицілу та/або камери",
        ["noBinoculars"] = "Вимкнути затемнення у снайперському режимі",
        ["loginWindow"] = "Запам'ятовувати вибраний сервер у вікні входу",
        ["noFlashBang"] = "Вимкнути червоні спалахи при влучанні по вашому танку",
        ["noShockWave"] = "Вимкнути тряску камери при влучанні по вашому танку",
        ["horizontalStabilizer"] = "Змінити поведінку горизонтальної стабілізації",
        ["MAIN\\gfx\\tweaker\\exhaustSmoke"] = "Tweaker: вимкнути дим вихлопу",
        ["MAIN\\gfx\\tweaker\\deadTankSmoke"] = "Tweaker: вимкнути дим знищених танків",
        ["MAIN\\gfx\\tweaker\\shellExplosion"] = "Tweaker: вимкнути дим і полум'я під час пострілу",
        ["MAIN\\gfx\\tweaker\\armorHit"] = "Tweaker: вимкнути ефекти влучань у броню",
        ["MAIN\\gfx\\tweaker\\tankDestruction"] = "Tweaker: вимкнути ефекти знищення танка",
        ["MAIN\\gfx\\tweaker\\objectHit"] = "Tweaker: вимкнути ефекти вибухів снарядів",
        ["MAIN\\gfx\\tweaker\\clouds"] = "Tweaker: вимкнути хмари",
        ["MAIN\\gfx\\tweaker\\reducedGraphics"] = "Tweaker: знижені налаштування графіки (стиснуті текстури графіки)",
        ["MAIN\\gfx\\tweaker\\skyFog"] = "Tweaker: вимкнути туман неба"
    };

    /// <summary>
    /// Looks up Id in the table for the current language and returns Name when the Id has no entry.
    /// </summary>
    public string DisplayName =>
        LanguageService.IsEnglish
            ? EnglishNames.TryGetValue(Id, out var localized) ? localized : Name
            : UkrainianNames.TryGetValue(Id, out var original) ? original : Name;

    public bool IsNew => false;
    public bool IsUpdate => false;
    /// <summary>
    /// Case-insensitive prefix test that covers every tweaker entry in the tables.
    /// </summary>
    public bool IsFpsBoost => Id.StartsWith(@"MAIN\gfx\tweaker\", StringComparison.OrdinalIgnoreCase);
    public bool UsesRoundSelector =>
        Id.Equals(@"MAIN\gfx\tweaker\skyFog", StringComparison.OrdinalIgnoreCase) ||
        Id.Equals(@"MAIN\gfx\tweaker\exhaustSmoke", StringComparison.OrdinalIgnoreCase) ||
        Id.Equals(@"MAIN\gfx\tweaker\clouds", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The switch compares exactly, including case, so only these three spellings get the special
    /// descriptions; every other Id shows DisplayName.
    /// </summary>
    public string ShortDescription => Id switch
    {
        @"MAIN\gfx\tweaker\skyFog" => LanguageService.T("Вимикає туман неба. Несумісно з усіма модами неба.", "Disables sky fog. Incompatible with all sky mods."),
        @"MAIN\gfx\tweaker\exhaustSmoke" => LanguageService.T("Вимикає дим вихлопу. Несумісно з «Рожевий вихлоп танка».", "Disables exhaust smoke. Incompatible with Pink tank exhaust."),
        @"MAIN\gfx\tweaker\clouds" => LanguageService.T("Вимикає хмари. Несумісно з усіма модами неба.", "Disables clouds. Incompatible with all sky mods."),
        _ => DisplayName
    };

    public bool IsEnabled => true;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!IsEnabled && value) value = false;
            // Setting the current value returns early, so no event is raised.
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public string Id   { get; init; } = "";
    public string Name { get; init; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The events name each property explicitly, so bindings re-read both texts for the new
    /// language.
    /// </summary>
    public void RefreshLanguage()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ShortDescription));
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name; the IsSelected setter raises
    /// "IsSelected".
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
