using System.Text.RegularExpressions;
using ZalvaVel.Models;

namespace ZalvaVel.Services;

/// <summary>
/// The copy-rule matching of ResourceExtractor, kept free of WPF types so that the install step
/// (InstallerService) matches the extracted files by the same rule.
/// </summary>
public static partial class ResourceExtractor
{
    internal static bool MatchesRule(string entryName, FileCopyRule rule)
    {
        string name = entryName.Replace('\\', '/').Trim('/');
        string source = rule.SourceFolder.Replace('\\', '/').Trim('/');

        // A source without a wildcard matches that exact entry or anything beneath it as a folder.
        if (!source.Contains('*'))
            return name.Equals(source, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(source + "/", StringComparison.OrdinalIgnoreCase);

        string directory = Path.GetDirectoryName(source)?.Replace('\\', '/') ?? "";
        string fileMask = Path.GetFileName(source);
        if (!name.StartsWith(directory + "/", StringComparison.OrdinalIgnoreCase)) return false;

        string relative = name[(directory.Length + 1)..];
        if (!rule.Recurse && relative.Contains('/')) return false;

        string fileName = Path.GetFileName(relative);
        string pattern = "^" + Regex.Escape(fileMask).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(fileName, pattern, RegexOptions.IgnoreCase);
    }
}
