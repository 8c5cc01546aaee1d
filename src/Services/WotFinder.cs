/*
 * Finds installed game clients on this machine and builds a WotClient for each. FindClients takes
 * candidate folders from launcher metadata under ProgramData, and reads the uninstall registry
 * entries only when the launchers give nothing usable. Every candidate passes through
 * NormalizeClientRoot, which walks up from the given path to a folder that IsClientRoot accepts or
 * that Steam manifests redirect through a subpath. Detect then reads the active version from
 * paths.xml, version.xml or the mods folder names. It reads the realm from version.xml, from Steam
 * DLC data or from the path text. Most file and XML reads swallow errors, so a broken source adds
 * nothing instead of stopping the search.
 */
using System.IO;
using System.Text.RegularExpressions;
using ZalvaVel.Models;
using Microsoft.Win32;

namespace ZalvaVel.Services;

public static class WotFinder
{
    /// <summary>
    /// Candidates are already distinct, but Detect normalizes each one again, so two candidates can
    /// end at the same root; the case-insensitive Path check keeps only the first client found for
    /// a folder.
    /// </summary>
    public static List<WotClient> FindClients()
    {
        var clients = new List<WotClient>();
        foreach (var path in FindCandidatePaths())
        {
            var client = Detect(path);
            if (client != null && !clients.Any(x => string.Equals(x.Path, client.Path, StringComparison.OrdinalIgnoreCase)))
                clients.Add(client);
        }

        return clients;
    }

    private static IEnumerable<string> FindCandidatePaths()
    {
        // The set compares case-insensitively, so "C:\Games\WoT" and "c:\games\wot" count once
        // after normalization.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in FindLauncherInstallPaths())
            AddCandidatePath(paths, path);
        // The registry is a fallback only: if even one launcher path normalizes to a client root,
        // no uninstall entries are read.
        if (paths.Count == 0)
            foreach (var path in FindRegistryInstallPaths())
                AddCandidatePath(paths, path);
        return paths;
    }

    private static IEnumerable<string> FindLauncherInstallPaths()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrWhiteSpace(programData))
            yield break;

        // Each entry gives the ProgramData subfolder, the file under its data folder that holds
        // the launcher's install folder, and the launcher executable expected in that folder.
        var launchers = new[]
        {
            new LauncherInfo(Path.Combine("Wargaming.net", "GameCenter"), "wgc_path.dat", "wgc.exe"),
            new LauncherInfo(Path.Combine("360 Wargaming", "GameCenter"), "wgc_path.dat", "wgc.exe"),
            new LauncherInfo(Path.Combine("Wargaming.net", "GameCenter for Steam"), "wgc_path.dat", "wgc.exe"),
            new LauncherInfo(Path.Combine("Lesta", "GameCenter"), "lgc_path.dat", "lgc.exe")
        };

        foreach (var (programDataPath, pathFile, executable) in launchers)
        {
            var metadataRoot = Path.Combine(programData, programDataPath);
            var launcherPath = ReadPathFile(Path.Combine(metadataRoot, "data", pathFile));
            // preferences.xml is read only when the path file points at a folder that really holds
            // the launcher executable. The apps folder below is scanned in every case.
            if (!string.IsNullOrWhiteSpace(launcherPath) && File.Exists(Path.Combine(launcherPath, executable)))
            {
                foreach (var path in ReadLauncherPreferences(Path.Combine(launcherPath, "preferences.xml")))
                    yield return path;
            }

            foreach (var path in ReadLauncherApplications(Path.Combine(metadataRoot, "apps")))
                yield return path;
        }
    }

    /// <summary>
    /// Yields the text of the first WOT child of the first selectedGames element, then every
    /// non-blank working_dir element anywhere in the file. Names are matched by local name and
    /// without case, so XML namespaces and casing do not matter.
    /// </summary>
    private static IEnumerable<string> ReadLauncherPreferences(string preferencesPath)
    {
        if (!File.Exists(preferencesPath))
            yield break;

        System.Xml.Linq.XDocument document;
        // A yield cannot sit inside a try that has a catch, so the load is done apart from it. A
        // malformed file ends the sequence empty.
        try
        {
            document = System.Xml.Linq.XDocument.Load(preferencesPath);
        }
        catch
        {
            yield break;
        }

        var selectedGames = document.Descendants().FirstOrDefault(x =>
            x.Name.LocalName.Equals("selectedGames", StringComparison.OrdinalIgnoreCase));
        var game = selectedGames?.Elements().FirstOrDefault(x =>
            x.Name.LocalName.Equals("WOT", StringComparison.OrdinalIgnoreCase));
        var gamePath = game?.Value;
        if (!string.IsNullOrWhiteSpace(gamePath))
            yield return gamePath.Trim();

        foreach (var path in document.Descendants()
                     .Where(x => x.Name.LocalName.Equals("working_dir", StringComparison.OrdinalIgnoreCase))
                     .Select(x => x.Value.Trim())
                     .Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            yield return path;
        }
    }

    /// <summary>
    /// Only app folders whose names start with "wot." are read, and every file in them is treated
    /// as a path file. Content that is not a folder path is still yielded and is dropped later when
    /// normalization fails.
    /// </summary>
    private static IEnumerable<string> ReadLauncherApplications(string appsPath)
    {
        IEnumerable<string> directories;
        try
        {
            // ToArray forces the listing inside the try, so an unreadable or missing folder is
            // caught here and not during iteration.
            directories = Directory.EnumerateDirectories(appsPath).ToArray();
        }
        catch
        {
            yield break;
        }

        foreach (var appDirectory in directories)
        {
            if (!Path.GetFileName(appDirectory).StartsWith("wot.", StringComparison.OrdinalIgnoreCase))
                continue;

            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(appDirectory).ToArray();
            }
            catch
            {
                continue;
            }

            foreach (var filePath in files)
            {
                var path = ReadPathFile(filePath);
                if (!string.IsNullOrWhiteSpace(path))
                    yield return path;
            }
        }
    }

    /// <summary>
    /// Returns null when the file is missing or unreadable. Otherwise it strips a byte-order mark,
    /// NULs, whitespace and quotes from both ends. For example, a BOM, then "C:\Games\WGC" in
    /// quotes, then CRLF, becomes C:\Games\WGC.
    /// </summary>
    private static string? ReadPathFile(string path)
    {
        try
        {
            return File.Exists(path)
                ? File.ReadAllText(path).Trim('\uFEFF', '\0', ' ', '\t', '\r', '\n', '"')
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Positional record, so the foreach above can deconstruct it into its three parts.
    /// </summary>
    private sealed record LauncherInfo(string ProgramDataPath, string PathFile, string Executable);

    /// <summary>
    /// Searches both uninstall keys, the native one and the 32-bit view. Each key is read first in
    /// HKLM and then in HKCU, so a machine-wide entry comes before a per-user one.
    /// </summary>
    private static IEnumerable<string> FindRegistryInstallPaths()
    {
        string[] registryPaths =
        [
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        ];

        foreach (var regPath in registryPaths)
        {
            foreach (var path in FindRegistryInstallPaths(Registry.LocalMachine, regPath))
                yield return path;
            foreach (var path in FindRegistryInstallPaths(Registry.CurrentUser, regPath))
                yield return path;
        }
    }

    /// <summary>
    /// One entry can yield up to four paths, one for each non-empty value name. Nothing is checked
    /// here, so every path is judged later by normalization. The using declarations dispose each
    /// key when the iterator moves past it or is disposed.
    /// </summary>
    private static IEnumerable<string> FindRegistryInstallPaths(RegistryKey hive, string regPath)
    {
        using var uninstall = hive.OpenSubKey(regPath);
        if (uninstall == null)
            yield break;

        foreach (var entryName in uninstall.GetSubKeyNames())
        {
            using var entry = uninstall.OpenSubKey(entryName);
            var displayName = entry?.GetValue("DisplayName")?.ToString() ?? "";
            if (!displayName.Contains("World of Tanks", StringComparison.OrdinalIgnoreCase) &&
                !displayName.Contains("Мир танков", StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var valueName in new[] { "InstallLocation", "InstallPath", "Location", "Path" })
            {
                var value = entry?.GetValue(valueName)?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(value))
                    yield return value;
            }
        }
    }

    private static void AddCandidatePath(HashSet<string> paths, string? path)
    {
        var normalized = NormalizeClientRoot(path);
        if (!string.IsNullOrWhiteSpace(normalized))
            paths.Add(normalized);
    }

    public static string? NormalizeClientRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        path = path.Replace('/', Path.DirectorySeparatorChar)
            .Trim()
            .Trim('"')
            .TrimEnd('\\', '/', '.', ',', ';');

        try
        {
            // GetFullPath throws on illegal characters or malformed input, and such a candidate is
            // dropped.
            path = Path.GetFullPath(path);
        }
        catch
        {
            return null;
        }

        if (File.Exists(path))
            path = Path.GetDirectoryName(path) ?? path;

        // Tests the path itself and at most four ancestors. At a drive root GetDirectoryName
        // returns null, which becomes empty and ends the loop.
        for (var i = 0; i < 5 && !string.IsNullOrWhiteSpace(path); i++)
        {
            // Steam is tested first, so a Steam container folder is replaced by the root its
            // manifest's subpath names, even if the container would pass IsClientRoot itself.
            var steamRoot = ResolveSteamClientRoot(path);
            if (!string.IsNullOrWhiteSpace(steamRoot))
                return steamRoot;
            if (IsClientRoot(path))
                return path;

            path = Path.GetDirectoryName(path) ?? "";
        }

        return null;
    }

    public static WotClient? DetectClient(string path) => Detect(path);

    private static WotClient? Detect(string path)
    {
        // A path that cannot be normalized is still tested as given. IsClientRoot then decides
        // whether any client is built at all.
        path = NormalizeClientRoot(path) ?? path;
        if (!IsClientRoot(path))
            return null;

        var realm = "EU";
        var versions = new List<string>();
        var modsRoot = Path.Combine(path, "mods");
        if (Directory.Exists(modsRoot))
            versions = Directory.GetDirectories(modsRoot)
                .Select(Path.GetFileName)
                .Where(d => Regex.IsMatch(d ?? "", @"^\d+\.\d+\.\d+\.\d+$"))
                .OrderByDescending(d => Version.Parse(d!))
                .ToList()!;

        var activeVersion = FindActiveVersion(path);
        // The active version always appears in the list. When it has no folder of its own it goes
        // first, ahead of the newest folder version.
        if (!versions.Contains(activeVersion, StringComparer.OrdinalIgnoreCase))
            versions.Insert(0, activeVersion);
        if (versions.Count == 0)
            versions.Add(activeVersion);

        var versionRealm = DetectVersionRealm(path);
        var steamRealm = DetectSteamRealm(path);

        // Realm priority is version.xml, then Steam DLC data, then the path text; "EU" stays when
        // none of them names a realm.
        if (!string.IsNullOrWhiteSpace(versionRealm))
            realm = versionRealm;
        else if (!string.IsNullOrWhiteSpace(steamRealm))
            realm = steamRealm;
        else
        {
            // The first name in this order found in the upper-cased path wins, so RU is tested
            // before EU. A name counts only where no letter touches it ("World_of_Tanks_EU"), so
            // the letters inside a user or folder name ("Ruslan") are no realm.
            foreach (var candidate in new[] { "RU", "EU", "NA", "ASIA" })
            {
                if (Regex.IsMatch(path.ToUpper(), $"(?<![A-Z]){candidate}(?![A-Z])"))
                {
                    realm = candidate;
                    break;
                }
            }
        }

        return new WotClient
        {
            Path = path,
            Version = activeVersion,
            Realm = realm,
            AvailableVersions = versions
        };
    }

    /// <summary>
    /// Takes the first realm element anywhere in version.xml and upper-cases it. Only the four
    /// known realms are returned. A missing file, a parse error or any other value gives null.
    /// </summary>
    private static string? DetectVersionRealm(string path)
    {
        try
        {
            var versionXml = Path.Combine(path, "version.xml");
            var doc = System.Xml.Linq.XDocument.Load(versionXml);
            var realm = doc.Descendants().FirstOrDefault(x =>
                x.Name.LocalName.Equals("realm", StringComparison.OrdinalIgnoreCase))?.Value?.Trim().ToUpperInvariant();
            return realm is "RU" or "EU" or "NA" or "ASIA" ? realm : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The Steam manifests are looked for in the path and up to three ancestors. The target's
    /// steam_id selects the matching dlc entry in the config. EU is tested first, then NA, ASIA and
    /// RU, so an environment_name starting with "EU" wins even if application_id contains ".RU.".
    /// </summary>
    private static string? DetectSteamRealm(string path)
    {
        try
        {
            var steamRoot = FindSteamContainerRoot(path) ?? path;
            var targetPath = Path.Combine(steamRoot, "wgcs_game_target");
            var configPath = Path.Combine(steamRoot, "wgcs_game_config");
            if (!File.Exists(targetPath) || !File.Exists(configPath))
                return null;

            var target = System.Xml.Linq.XDocument.Load(targetPath);
            var steamId = target.Descendants("target_app").Descendants("steam_id").FirstOrDefault()?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(steamId))
                return null;

            var configDoc = System.Xml.Linq.XDocument.Load(configPath);
            var dlc = configDoc.Descendants("dlc").FirstOrDefault(x =>
                string.Equals(x.Element("steam_id")?.Value?.Trim(), steamId, StringComparison.OrdinalIgnoreCase));
            var environmentName = dlc?.Element("environment_name")?.Value?.Trim() ?? "";
            var applicationId = dlc?.Element("application_id")?.Value?.Trim() ?? "";

            if (environmentName.StartsWith("EU", StringComparison.OrdinalIgnoreCase) ||
                applicationId.Contains(".EU.", StringComparison.OrdinalIgnoreCase))
                return "EU";
            if (environmentName.StartsWith("NA", StringComparison.OrdinalIgnoreCase) ||
                applicationId.Contains(".NA.", StringComparison.OrdinalIgnoreCase))
                return "NA";
            if (environmentName.StartsWith("ASIA", StringComparison.OrdinalIgnoreCase) ||
                applicationId.Contains(".ASIA.", StringComparison.OrdinalIgnoreCase))
                return "ASIA";
            if (environmentName.StartsWith("RU", StringComparison.OrdinalIgnoreCase) ||
                applicationId.Contains(".RU.", StringComparison.OrdinalIgnoreCase))
                return "RU";
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Uses the same steam_id to dlc lookup as DetectSteamRealm, but takes the dlc's subpath
    /// relative to the container folder. The result counts only if IsClientRoot accepts it, and any
    /// read or path error gives null.
    /// </summary>
    private static string? ResolveSteamClientRoot(string path)
    {
        try
        {
            var targetPath = Path.Combine(path, "wgcs_game_target");
            var configPath = Path.Combine(path, "wgcs_game_config");
            if (!File.Exists(targetPath) || !File.Exists(configPath))
                return null;

            var target = System.Xml.Linq.XDocument.Load(targetPath);
            var steamId = target.Descendants("target_app").Descendants("steam_id").FirstOrDefault()?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(steamId))
                return null;

            var config = System.Xml.Linq.XDocument.Load(configPath);
            var dlc = config.Descendants("dlc").FirstOrDefault(x =>
                string.Equals(x.Element("steam_id")?.Value?.Trim(), steamId, StringComparison.OrdinalIgnoreCase));
            var subpath = dlc?.Element("subpath")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(subpath))
                return null;

            var candidate = Path.GetFullPath(Path.Combine(path, subpath));
            return IsClientRoot(candidate) ? candidate : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first folder among the path and its next three ancestors that holds both Steam
    /// manifest files, or null.
    /// </summary>
    private static string? FindSteamContainerRoot(string path)
    {
        try
        {
            var current = Path.GetFullPath(path);
            for (var i = 0; i < 4 && !string.IsNullOrWhiteSpace(current); i++)
            {
                if (File.Exists(Path.Combine(current, "wgcs_game_target")) &&
                    File.Exists(Path.Combine(current, "wgcs_game_config")))
                    return current;
                current = Path.GetDirectoryName(current) ?? "";
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// A folder must exist and hold both mods and res_mods. After that, any single marker is
    /// enough: a classic client file, a Steam manifest, or a realm subfolder.
    /// </summary>
    private static bool IsClientRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return false;

        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var parentName = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
        // A version folder directly under mods or res_mods is refused by name. The upward walk in
        // NormalizeClientRoot then moves on to its parents.
        if (Regex.IsMatch(name ?? "", @"^\d+\.\d+\.\d+\.\d+$") &&
            (parentName.Equals("mods", StringComparison.OrdinalIgnoreCase) ||
             parentName.Equals("res_mods", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (!Directory.Exists(Path.Combine(path, "mods")) ||
            !Directory.Exists(Path.Combine(path, "res_mods")))
        {
            return false;
        }

        // Classic WG clients are identified by executable/metadata. Steam clients are
        // identified by WGC manifests and realm DLC data instead.
        if (File.Exists(Path.Combine(path, "WorldOfTanks.exe")) ||
            File.Exists(Path.Combine(path, "paths.xml")) ||
            File.Exists(Path.Combine(path, "version.xml")) ||
            File.Exists(Path.Combine(path, "game_info.xml")) ||
            File.Exists(Path.Combine(path, "game_info")))
        {
            return true;
        }

        if (File.Exists(Path.Combine(path, "wgcs_game_target")) ||
            File.Exists(Path.Combine(path, "wgcs_game_config")) ||
            File.Exists(Path.Combine(path, "wgcs_api")) ||
            File.Exists(Path.Combine(path, "installscript.vdf")))
        {
            return true;
        }

        return Directory.Exists(Path.Combine(path, "ru")) ||
               Directory.Exists(Path.Combine(path, "eu")) ||
               Directory.Exists(Path.Combine(path, "na")) ||
               Directory.Exists(Path.Combine(path, "asia"));
    }

    /// <summary>
    /// Always returns a version string, trying three sources in order. First comes a paths.xml Path
    /// element that is exactly ./mods/ followed by four numbers. Then comes the first four-part
    /// number in version.xml's first version element. Last is the highest parseable mods folder
    /// name.
    /// </summary>
    public static string FindActiveVersion(string path)
    {
        try
        {
            var paths = System.Xml.Linq.XDocument.Load(Path.Combine(path, "paths.xml"));
            var gameVersionPath = paths.Descendants("Path")
                .Select(x => x.Value.Trim())
                .FirstOrDefault(x => Regex.IsMatch(x, @"^\./mods/\d+\.\d+\.\d+\.\d+$", RegexOptions.IgnoreCase));
            var match = Regex.Match(gameVersionPath ?? "", @"\d+\.\d+\.\d+\.\d+");
            if (match.Success)
                return match.Value;
        }
        catch
        {
        }

        try
        {
            var versionXml = Path.Combine(path, "version.xml");
            var doc = System.Xml.Linq.XDocument.Load(versionXml);
            var version = doc.Descendants("version").FirstOrDefault()?.Value ?? "";
            var match = Regex.Match(version, @"\d+\.\d+\.\d+\.\d+");
            if (match.Success)
                return match.Value;
        }
        catch
        {
        }

        try
        {
            var modsRoot = Path.Combine(path, "mods");
            // Version.TryParse also accepts two- or three-part names, unlike the four-part regex
            // in Detect, so a folder such as 1.2 can be chosen here. A fixed string is returned
            // when no folder parses or mods cannot be listed.
            return Directory.GetDirectories(modsRoot)
                       .Select(Path.GetFileName)
                       .Where(x => !string.IsNullOrWhiteSpace(x) && Version.TryParse(x, out _))
                       .OrderByDescending(x => Version.Parse(x!))
                       .FirstOrDefault() ?? "2.2.1.3";
        }
        catch
        {
            return "2.2.1.3";
        }
    }
}
