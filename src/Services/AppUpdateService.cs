using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace ZalvaVel.Services;

/// <summary>
/// Once the main window shows, asks the pack's release host for its latest release and offers its
/// page when it carries a newer version than this build.
/// </summary>
public static class AppUpdateService
{
    /// <summary>
    /// The release repository the pack's own add-ons are downloaded from (see InstallerService).
    /// Its latest-release answer is JSON with tag_name (the version, "v" allowed in front) and html_url (the page).
    /// </summary>
    private const string LatestReleaseUrl = "https://pack-releases.example/MODSINQ/releases/latest";

    /// <summary>
    /// Never throws: no network, a slow host, a refused or malformed answer, an older or equal
    /// version, or a page that cannot be opened all end the check silently.
    /// </summary>
    public static async Task CheckAndOfferUpdateAsync(Window owner)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("WELNEVEX-Pack-Installer");
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");

            using var json = JsonDocument.Parse(await http.GetStringAsync(LatestReleaseUrl));
            string tag = json.RootElement.GetProperty("tag_name").GetString() ?? "";
            string page = json.RootElement.GetProperty("html_url").GetString() ?? "";

            // Only a web page is opened; any other address counts as a bad answer.
            if (!Uri.TryCreate(page, UriKind.Absolute, out var pageUri) || pageUri.Scheme != Uri.UriSchemeHttps)
                return;
            if (!Version.TryParse(tag.TrimStart('v', 'V'), out var latest)
                || Normalize(latest) <= Normalize(Assembly.GetExecutingAssembly().GetName().Version))
                return;

            bool open = ConfirmDialogWindow.Ask(
                owner,
                LanguageService.T($"Доступна нова версія WELNEVEX Pack: {tag}", $"A new version of WELNEVEX Pack is available: {tag}"),
                LanguageService.T("Відкрити сторінку завантаження?", "Open the download page?"));
            if (open)
                Process.Start(new ProcessStartInfo(pageUri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // The check is a courtesy; whatever went wrong, the installer goes on as it was.
        }
    }

    /// <summary>
    /// Missing parts count as zero, so the tag "7.3" equals the build version 7.3.0.0.
    /// </summary>
    private static Version Normalize(Version? version) =>
        version is null
            ? new Version(0, 0, 0, 0)
            : new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
