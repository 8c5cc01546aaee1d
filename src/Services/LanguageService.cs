namespace ZalvaVel.Services;

/// <summary>
/// Holds the language the installer speaks. Every text is written in both languages at its call
/// site, and T picks the one of the current language.
/// </summary>
public static class LanguageService
{
    public static AppLanguage Current { get; set; } = AppLanguage.Ukrainian;

    public static bool IsEnglish => Current == AppLanguage.English;

    public static string T(string ukrainian, string english) => IsEnglish ? english : ukrainian;
}
