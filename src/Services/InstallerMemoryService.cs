/*
 * Persists what the installer did for a game client so a later run can restore it. It keeps three
 * stores: a JSON state file in a per-user folder named by a hash of the client path, a text log
 * inside the client folder, and per-user registry values that mark remembered components by name.
 * Readers try the per-user state file first, then two older locations inside the client folder;
 * SaveState writes only the per-user file and then removes those older copies. Every public method
 * swallows exceptions, so failures show only as false, empty lists or unchanged selections.
 */
using ZalvaVel.Models;
using System.Text;

using Microsoft.Win32;
using System.Security.Cryptography;

namespace ZalvaVel.Services;

public static class InstallerMemoryService
{
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER that holds one string value "1" per remembered component
    /// name.
    /// </summary>
    private const string RegistryPath = @"Software\ObveMex";
    /// <summary>
    /// Used both for the folder inside the client and for the per-user folder under local
    /// application data.
    /// </summary>
    private const string MemoryFolderName = "DalreNix";
    private const string StateFileName = "installer_state.json";

    public static string GetMemoryFolder(WotClient client)
        => System.IO.Path.Combine(client.Path, MemoryFolderName);

    public static string GetStateFile(WotClient client)
        => System.IO.Path.Combine(GetStateFolder(client), StateFileName);

    public static string GetLogFile(WotClient client)
        => System.IO.Path.Combine(GetMemoryFolder(client), "WELNEVEX.log");

    /// <summary>
    /// Normalizes the path to its full form, strips trailing separators and upper-cases it, so
    /// "C:\Games\WoT\" and "c:\games\wot" map to the same folder.
    /// </summary>
    private static string GetStateFolder(WotClient client)
    {
        var normalized = System.IO.Path.GetFullPath(client.Path)
            .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();

        // Takes the SHA-256 of the UTF-8 bytes as upper-case hex and keeps the first 16 characters
        // (64 bits) as the folder name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).Substring(0, 16);
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            MemoryFolderName,
            "State",
            hash);
    }

    private static string GetLegacyStateFile(WotClient client)
        => System.IO.Path.Combine(GetMemoryFolder(client), StateFileName);

    private static string GetHiddenLegacyStateFile(WotClient client)
        => System.IO.Path.Combine(GetMemoryFolder(client), ".data", StateFileName);

    /// <summary>
    /// CreateDirectory does nothing when a folder already exists, so this can be called before
    /// every write.
    /// </summary>
    public static void EnsureMemoryFolder(WotClient client)
    {
        System.IO.Directory.CreateDirectory(GetMemoryFolder(client));
        System.IO.Directory.CreateDirectory(GetStateFolder(client));
    }

    /// <summary>
    /// Precedence is per-user file, then the hidden ".data" copy, then the plain legacy copy. When
    /// none exists it returns the per-user path, so callers' own Exists check fails and they return
    /// their default.
    /// </summary>
    private static string GetReadableStateFile(WotClient client)
    {
        var primary = GetStateFile(client);
        if (System.IO.File.Exists(primary))
            return primary;

        var hidden = GetHiddenLegacyStateFile(client);
        if (System.IO.File.Exists(hidden))
            return hidden;

        var legacy = GetLegacyStateFile(client);
        return System.IO.File.Exists(legacy) ? legacy : primary;
    }

    public static void DeleteState(WotClient client)
    {
        // Duplicates are dropped case-insensitively so the same file is not deleted twice.
        foreach (var path in new[]
        {
            GetStateFile(client),
            GetHiddenLegacyStateFile(client),
            GetLegacyStateFile(client)
        }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each file is deleted in its own try, so one locked file does not stop the others.
            try
            {
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
            }
            catch
            {
            }
        }

        try
        {
            // Removes the whole hashed per-user folder recursively, including anything else stored
            // there.
            var stateFolder = GetStateFolder(client);
            if (System.IO.Directory.Exists(stateFolder))
                System.IO.Directory.Delete(stateFolder, true);
        }
        catch
        {
        }

        try
        {
            var hiddenFolder = System.IO.Path.GetDirectoryName(GetHiddenLegacyStateFile(client));
            // The ".data" folder is removed only when empty, so unrelated files in it are kept.
            if (!string.IsNullOrWhiteSpace(hiddenFolder) &&
                System.IO.Directory.Exists(hiddenFolder) &&
                !System.IO.Directory.EnumerateFileSystemEntries(hiddenFolder).Any())
            {
                System.IO.Directory.Delete(hiddenFolder);
            }
        }
        catch
        {
        }
    }

    public static void ResetInstallFolder(WotClient client)
    {
        // State is deleted first because the per-user state folder lies outside the client folder,
        // and the recursive delete below would not reach it.
        DeleteState(client);

        try
        {
            var folder = GetMemoryFolder(client);

            if (System.IO.Directory.Exists(folder))
                System.IO.Directory.Delete(folder, true);

            System.IO.Directory.CreateDirectory(folder);
        }
        catch
        {
            // If the recursive delete failed partway, the folders are recreated and at least the
            // log file is removed.
            EnsureMemoryFolder(client);

            try
            {
                if (System.IO.File.Exists(GetLogFile(client)))
                    System.IO.File.Delete(GetLogFile(client));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Matches registry values to components by Name across the whole tree. Only a value of exactly
    /// "1" selects a component, and fixed components are left alone. Nothing is ever deselected
    /// here, and a missing key leaves every selection unchanged.
    /// </summary>
    public static void RestoreRememberedComponents(IEnumerable<ModComponent> roots)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, false);
            if (key is null) return;

            foreach (var component in Flatten(roots))
            {
                var value = key.GetValue(component.Name)?.ToString();
                if (value == "1" && !component.IsFixed)
                    component.IsSelected = true;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when the saved state lists at least one Id and, after restoring, at least
    /// one leaf is selected. A missing file, an empty list or any exception gives false.
    /// </summary>
    public static bool RestoreInstalledComponents(WotClient client, IEnumerable<ModComponent> roots)
    {
        try
        {
            var path = GetReadableStateFile(client);
            if (!System.IO.File.Exists(path))
                return false;

            var state = System.Text.Json.JsonSerializer.Deserialize<InstallerState>(System.IO.File.ReadAllText(path));

            if (state?.SelectedComponentIds is null || state.SelectedComponentIds.Count == 0)
                return false;

            // Saved Ids are matched case-insensitively.
            var ids = state.SelectedComponentIds.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A saved "MAIN\gfx\paintBall" selection also selects "MAIN\gfx\damageStickers".
            if (ids.Contains("MAIN\\gfx\\paintBall"))
                ids.Add("MAIN\\gfx\\damageStickers");

            // Clears every non-fixed component, longest Id first, without touching children and
            // without triggering change handling, so only saved Ids end up selected.
            foreach (var component in Flatten(roots).OrderByDescending(x => x.Id.Length))
            {
                if (!component.IsFixed)
                    component.SetSelected(false, propagateToChildren: false, applyOnChange: false);
            }

            // Selects each matching non-fixed component one by one with change handling on.
            // Children are not propagated, since the saved list already names every leaf.
            foreach (var component in Flatten(roots).Where(x => ids.Contains(x.Id)))
            {
                if (!component.IsFixed)
                    component.SetSelected(true, propagateToChildren: false, applyOnChange: true);
            }

            return Flatten(roots).Any(c => c.IsSelected && !c.HasChildren);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Options whose Id is in the saved list are selected and all others are deselected. If the
    /// file exists but has no list, every option is deselected; if no file exists, nothing changes.
    /// </summary>
    public static void RestoreInstalledPmodFunctions(WotClient client, IEnumerable<PmodFunctionOption> options)
    {
        try
        {
            var path = GetReadableStateFile(client);
            if (!System.IO.File.Exists(path))
                return;

            var state = System.Text.Json.JsonSerializer.Deserialize<InstallerState>(System.IO.File.ReadAllText(path));
            var ids = state?.SelectedPmodFunctionIds?.ToHashSet(StringComparer.OrdinalIgnoreCase)
                      ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var option in options)
                option.IsSelected = ids.Contains(option.Id);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletes the whole subkey and recreates it, so names from an earlier selection that are no
    /// longer selected disappear. Only leaves are written, and repeated names simply overwrite the
    /// same value.
    /// </summary>
    public static void SaveRememberedComponents(IEnumerable<ModComponent> selected)
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);

            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true);
            if (key is null) return;

            foreach (var component in selected.Where(x => !x.HasChildren))
                key.SetValue(component.Name, "1", RegistryValueKind.String);
        }
        catch
        {
        }
    }

    public static void ClearRememberedComponents()
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        }
        catch
        {
        }
    }

    public static void SaveState(
        WotClient client,
        IEnumerable<ModComponent> selected,
        string presetName,
        bool cleanMods,
        bool cleanCache,
        bool deleteReplays,
        bool deleteUpdates,
        bool deleteOldModVersions,
        IEnumerable<string>? installedFilePaths = null,
        IEnumerable<string>? selectedPmodFunctionIds = null)
    {
        try
        {
            EnsureMemoryFolder(client);

            // Only leaves are recorded. The list is materialized once because it is enumerated
            // twice below.
            var leaves = selected.Where(x => !x.HasChildren).ToList();

            // Component Ids and names are deduplicated case-sensitively, while function Ids and
            // file paths are deduplicated case-insensitively. Blank entries are dropped, and null
            // inputs become empty lists. InstallTime is local time.
            var state = new InstallerState
            {
                ClientPath = client.Path,
                ClientVersion = client.Version,
                PresetName = presetName,
                InstallTime = DateTime.Now,
                CleanMods = cleanMods,
                CleanCache = cleanCache,
                DeleteReplays = deleteReplays,
                DeleteUpdates = deleteUpdates,
                DeleteOldModVersions = deleteOldModVersions,
                SelectedComponentIds = leaves
                    .Select(x => x.Id)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .ToList(),
                SelectedComponentNames = leaves
                    .Select(x => x.DisplayName)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .ToList(),
                SelectedPmodFunctionIds = selectedPmodFunctionIds?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? [],
                InstalledFilePaths = installedFilePaths?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? []
            };

            var json = System.Text.Json.JsonSerializer.Serialize(state, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });

            // The older copies are removed only after this write succeeds. If the write throws,
            // the outer catch skips their deletion and readers still fall back to them.
            System.IO.File.WriteAllText(GetStateFile(client), json, Encoding.UTF8);

            try
            {
                if (System.IO.File.Exists(GetLegacyStateFile(client)))
                    System.IO.File.Delete(GetLegacyStateFile(client));
            }
            catch
            {
            }

            try
            {
                if (System.IO.File.Exists(GetHiddenLegacyStateFile(client)))
                    System.IO.File.Delete(GetHiddenLegacyStateFile(client));
            }
            catch
            {
            }
        }
        catch
        {
        }
    }


    /// <summary>
    /// Returns the file paths recorded by the last SaveState, or an empty list when no state is
    /// readable.
    /// </summary>
    public static List<string> GetInstalledFilePaths(WotClient client)
    {
        try
        {
            var path = GetReadableStateFile(client);
            if (!System.IO.File.Exists(path))
                return [];

            var state = System.Text.Json.JsonSerializer.Deserialize<InstallerState>(System.IO.File.ReadAllText(path));
            return state?.InstalledFilePaths ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Each call replaces the log's contents with a header and one display-name line per selected
    /// leaf.
    /// </summary>
    public static void AppendInstallLog(WotClient client, IEnumerable<ModComponent> selected, string presetName)
    {
        try
        {
            EnsureMemoryFolder(client);

            var leaves = selected.Where(x => !x.HasChildren).ToList();

            var sb = new StringBuilder();
            sb.AppendLine("==============================================");
            sb.AppendLine("     -DalreNix Installer-");
            sb.AppendLine("Version - CSharp port");
            sb.AppendLine($"Preset - {presetName}");
            sb.AppendLine($"Installation time: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine("==============================================");
            // The heading text is picked by LanguageService.T from the two given variants.
            sb.AppendLine(LanguageService.T("Компоненти", "Components"));

            foreach (var component in leaves)
                sb.AppendLine(component.DisplayName);

            sb.AppendLine();

            System.IO.File.WriteAllText(GetLogFile(client), sb.ToString(), Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lazy pre-order walk: root A with children B (child C) and D yields A, B, C, D. Each
    /// enumeration walks the tree again, which is why the restore methods can call it several
    /// times.
    /// </summary>
    private static IEnumerable<ModComponent> Flatten(IEnumerable<ModComponent> roots)
    {
        foreach (var root in roots)
        {
            yield return root;
            foreach (var child in Flatten(root.Children))
                yield return child;
        }
    }

    /// <summary>
    /// Shape of the JSON state file. The initializers give empty strings and lists when a property
    /// is absent from the JSON.
    /// </summary>
    private sealed class InstallerState
    {
        public string ClientPath { get; set; } = "";
        public string ClientVersion { get; set; } = "";
        public string PresetName { get; set; } = "";
        public DateTime InstallTime { get; set; }
        public bool CleanMods { get; set; }
        public bool CleanCache { get; set; }
        public bool DeleteReplays { get; set; }
        public bool DeleteUpdates { get; set; }
        public bool DeleteOldModVersions { get; set; }
        public List<string> SelectedComponentIds { get; set; } = [];
        public List<string> SelectedComponentNames { get; set; } = [];
        public List<string> SelectedPmodFunctionIds { get; set; } = [];
        public List<string> InstalledFilePaths { get; set; } = [];
    }
}
