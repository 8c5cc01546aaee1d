/*
 * Installs downloaded mods into a game client's mods and res_mods folders, then rewrites config
 * files to match the selected option ids. Each installer first checks its option id in the
 * selected set and returns when it is absent. It then finds its download in the temp folder and
 * either copies files or extracts zip or rar entries. Written paths are recorded through
 * RecordInstalledPath into the shared installedPaths list. Zip extraction checks that each
 * destination stays inside its target folder. ApplyPostInstallLogic runs the config steps in a
 * fixed order: managed PMOD options are reset before the selected ones are enabled.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using ZalvaVel.Models;
using Microsoft.Win32;

namespace ZalvaVel.Services
{
    public partial class InstallerService
    {
        /// <summary>
        /// Installs Night Sky Edit. The newest matching .rar is extracted fresh into a subfolder of
        /// tempDir. Every file under the archive's "res_mods version" folder is then copied into
        /// the client's res_mods folder, keeping its relative path. A missing archive or a missing
        /// folder throws instead of skipping quietly.
        /// </summary>
        private static void InstallNightSkyEditDownloaded(HashSet<string> ids, string tempDir, WotClient client, List<string> installedPaths)
        {
            if (!ids.Contains(@"MAIN\gfx\skyDome\nightSkyEdit"))
                return;

            // Several downloads can match the wildcard, so ordering by last write time in UTC
            // picks the one written most recently.
            var archive = Directory.GetFiles(tempDir, "Aslains_Night_Sky_Edit*.rar", SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(archive))
                throw new FileNotFoundException("Не знайдено архів Aslain's Night Sky Edit.");

            var extractRoot = Path.Combine(tempDir, "Aslains_Night_Sky_Edit");
            // Clearing the extraction folder first keeps files left from an earlier extraction
            // from being copied along with the new ones.
            SafeDeleteDir(extractRoot);
            Directory.CreateDirectory(extractRoot);
            ExtractArchiveWithTarSafe(archive, extractRoot);

            var sourceRoot = Path.Combine(extractRoot, "res_mods version");
            if (!Directory.Exists(sourceRoot))
                throw new DirectoryNotFoundException("В архіві не знайдено папку res_mods version.");

            foreach (var source in Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(sourceRoot, source);
                // GetFullPath resolves any ".." segments, so the check below compares the real
                // target. For example, a relative path of "..\x" resolves to the parent of
                // res_mods and fails the check.
                var destination = Path.GetFullPath(Path.Combine(client.ResModsFolder, relative));
                if (!IsWithinRoot(client.ResModsFolder, destination))
                    throw new InvalidDataException("Файл Night Sky Edit виходить за межі папки res_mods.");

                // The copy, and any recording of it, is left to CopyFileIfExists, which receives
                // installedPaths.
                CopyFileIfExists(source, destination, client, installedPaths);
            }
        }

        /// <summary>
        /// Installs Vehicle Stat Inspector. A missing or invalid archive throws. Older
        /// gravity.vehicle_stat_inspector modules at the top of the mods folder are deleted before
        /// extraction, so an old version is not left beside the new one.
        /// </summary>
        private static void InstallVehicleStatInspectorDownloaded(HashSet<string> ids, string tempDir, WotClient client, List<string> installedPaths)
        {
            if (!ids.Contains(@"MAIN\garage\vehicleStatInspector"))
                return;

            var archive = Directory.GetFiles(tempDir, "*vehicle_stat_inspector*.zip", SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(archive) || !IsValidZipFile(archive))
                throw new InvalidDataException("Архів Vehicle Stat Inspector відсутній або пошкоджений.");

            // When the mods folder does not exist yet, there is nothing stale to remove, and
            // Directory.GetFiles would throw, so an empty array is used instead.
            var staleModules = Directory.Exists(client.ModsFolder)
                ? Directory.GetFiles(client.ModsFolder, "gravity.vehicle_stat_inspector*.wotmod", SearchOption.TopDirectoryOnly)
                : Array.Empty<string>();
            foreach (var stale in staleModules)
                SafeDeleteFile(stale);

            // The top-level files are picked by the same name part as the archive checked above;
            // only the gravity.vehicle_stat_inspector .wotmod entries are taken from inside it.
            InstallWgModsAny(ids, @"MAIN\garage\vehicleStatInspector", tempDir, new[] { "vehicle_stat_inspector" }, client, installedPaths, new[] { "gravity.vehicle_stat_inspector" });
        }

        /// <summary>
        /// Installs the ballistic calculator from a zip. Unlike the installers above, a missing or
        /// invalid archive returns quietly. It first takes flat .wotmod files named for balcalc or
        /// ballistic from anywhere in the archive. Only when none are found does it fall back to
        /// .wotmod files under a top-level mods/ folder.
        /// </summary>
        private static void InstallBallisticCalculatorDownloaded(HashSet<string> ids, string tempDir, WotClient client, List<string> installedPaths)
        {
            if (!ids.Contains(@"MAIN\sights\balCalcMod"))
                return;

            // Matches for the first pattern come before matches for the second. Within each
            // pattern the order is whatever GetFiles returns, with no date sorting, and the first
            // file wins.
            var archive = Directory.GetFiles(tempDir, "BalCalcMod*.zip", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(tempDir, "*ballistic*calc*.zip", SearchOption.TopDirectoryOnly))
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(archive) || !File.Exists(archive))
                return;

            if (!IsValidZipFile(archive))
                return;

            using var zip = ZipFile.OpenRead(archive);
            bool foundDirectModules = false;

            foreach (var entry in zip.Entries.Where(e => !string.IsNullOrWhiteSpace(e.Name)
                && e.Name.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase)
                && (e.Name.Contains("balcalc", StringComparison.OrdinalIgnoreCase)
                    || e.Name.Contains("ballistic", StringComparison.OrdinalIgnoreCase))))
            {
                // Only entry.Name, the last path segment, is used, so the archive's folder layout
                // is dropped and the module lands directly in the mods folder.
                var destination = Path.Combine(client.ModsFolder, entry.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
                RecordInstalledPath(client, destination, installedPaths);
                foundDirectModules = true;
            }

            // Returning here keeps the folder-based pass from extracting a second copy of modules
            // already placed by the name-based pass.
            if (foundDirectModules)
                return;

            foreach (var entry in zip.Entries.Where(e => !string.IsNullOrWhiteSpace(e.Name)
                && e.FullName.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)
                && e.FullName.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase)))
            {
                // Shared framework modules are skipped, so only the calculator's own modules are
                // taken from the folder layout.
                if (IsBundledDependency(entry.Name))
                    continue;

                var parts = entry.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3)
                    continue;

                var relative = parts.Skip(2).ToArray();
                var destination = Path.GetFullPath(Path.Combine(new[] { client.ModsFolder }.Concat(relative).ToArray()));
                // An entry that resolves outside the mods folder is skipped on its own, and the
                // rest of the archive is still installed.
                if (!IsWithinRoot(client.ModsFolder, destination))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
                RecordInstalledPath(client, destination, installedPaths);
            }
        }

        /// <summary>
        /// Installs the armor penetration calculator under the ballisticCalculator option id. The
        /// archive is searched under three name patterns, and the same two-pass approach as the
        /// ballistic calculator is used. The first pass also extracts gambiter.guiflash modules
        /// alongside the calculator.
        /// </summary>
        private static void InstallArmorPenCalcDownloaded(HashSet<string> ids, string tempDir, WotClient client, List<string> installedPaths)
        {
            if (!ids.Contains(@"MAIN\sights\ballisticCalculator"))
                return;

            var archive = Directory.GetFiles(tempDir, "*AP_Calculator*.zip", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(tempDir, "*armor*calc*.zip", SearchOption.TopDirectoryOnly))
                .Concat(Directory.GetFiles(tempDir, "UNZIP-ME-pademinune*.zip", SearchOption.TopDirectoryOnly))
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(archive) || !File.Exists(archive))
                return;

            if (!IsValidZipFile(archive))
                return;

            using var zip = ZipFile.OpenRead(archive);
            bool foundDirectModules = false;

            // && binds tighter than ||. An entry therefore matches when its name contains both
            // pademinune and calculator, or both armor and calc, or when it starts with
            // gambiter.guiflash.
            foreach (var entry in zip.Entries.Where(e => !string.IsNullOrWhiteSpace(e.Name)
                && e.Name.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase)
                && (e.Name.Contains("pademinune", StringComparison.OrdinalIgnoreCase)
                    && e.Name.Contains("calculator", StringComparison.OrdinalIgnoreCase)
                    || e.Name.Contains("armor", StringComparison.OrdinalIgnoreCase)
                    && e.Name.Contains("calc", StringComparison.OrdinalIgnoreCase)
                    || e.Name.StartsWith("gambiter.guiflash", StringComparison.OrdinalIgnoreCase)))
            )
            {
                var destination = Path.Combine(client.ModsFolder, entry.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
                RecordInstalledPath(client, destination, installedPaths);
                // A guiflash module alone does not count as finding the calculator. When only
                // guiflash was extracted, the folder-based fallback still runs.
                if (!entry.Name.StartsWith("gambiter.guiflash", StringComparison.OrdinalIgnoreCase))
                    foundDirectModules = true;
            }

            if (foundDirectModules)
                return;

            foreach (var entry in zip.Entries.Where(e => !string.IsNullOrWhiteSpace(e.Name)
                && e.FullName.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)
                && e.FullName.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase)))
            {
                if (IsBundledDependency(entry.Name))
                    continue;

                var parts = entry.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3)
                    continue;

                var relative = parts.Skip(2).ToArray();
                var destination = Path.GetFullPath(Path.Combine(new[] { client.ModsFolder }.Concat(relative).ToArray()));
                if (!IsWithinRoot(client.ModsFolder, destination))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
                RecordInstalledPath(client, destination, installedPaths);
            }
        }

        /// <summary>
        /// Single-name overload: it passes one name part and no module prefix filter.
        /// </summary>
        private static void InstallWgModsAny(HashSet<string> ids, string id, string tempDir, string fileNamePart, WotClient client, List<string> installedPaths)
        {
            InstallWgModsAny(ids, id, tempDir, new[] { fileNamePart }, client, installedPaths, null);
        }

        /// <summary>
        /// Installs one selected mod from the newest matching download, which can be a zip or a
        /// bare .wotmod. The optional arguments go to zip extraction. archiveWotmodPrefixes limits
        /// which modules are taken, allowRootAudio lets audio banks at the archive's audioww root
        /// go into res_mods, and archiveEntryPrefix limits extraction to entries under one folder.
        /// </summary>
        private static void InstallWgModsAny(HashSet<string> ids, string id, string tempDir, IReadOnlyCollection<string> fileNameParts, WotClient client, List<string> installedPaths, IReadOnlyCollection<string>? archiveWotmodPrefixes = null, bool allowRootAudio = false, string? archiveEntryPrefix = null)
        {
            if (!ids.Contains(id))
                return;
            // Without a temp folder there is nothing downloaded, so it returns without error.
            if (!Directory.Exists(tempDir))
                return;

            // The newest matching download is tried first. The loop stops after the first valid
            // zip or .wotmod, and a damaged zip just moves on to the next candidate. A download
            // matches when its name contains one of the parts, since many names carry an author
            // part in front (e.g. "wnxstat" in "me.under_pressure.welnevex.wnxstat_1.2.4.wotmod").
            var files = Directory.GetFiles(tempDir, "*", SearchOption.TopDirectoryOnly)
                .Where(p => fileNameParts.Any(part => Path.GetFileName(p).Contains(part, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToArray();

            foreach (var src in files)
            {
                // Files with other extensions are passed over, so they never end the search early.
                var ext = Path.GetExtension(src);
                if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    if (IsValidZipFile(src))
                    {
                        InstallWgModsZipContents(src, client, installedPaths, allowedWotmodPrefixes: archiveWotmodPrefixes, allowRootAudio: allowRootAudio, archiveEntryPrefix: archiveEntryPrefix);
                        return;
                    }
                }
                else if (ext.Equals(".wotmod", StringComparison.OrdinalIgnoreCase))
                {
                    // A bare .wotmod is copied into the mods folder under its own file name.
                    CopyFileIfExists(src, Path.Combine(client.ModsFolder, Path.GetFileName(src)), client, installedPaths);
                    return;
                }
            }
        }

        /// <summary>
        /// Recognizes shared framework modules by a lowercase name match. Names that do not end in
        /// .wotmod always return false. For example, "net.openwg.gameface_1.0.wotmod" matches the
        /// net.openwg prefix.
        /// </summary>
        private static bool IsBundledDependency(string entryFileName)
        {
            var name = Path.GetFileName(entryFileName).ToLowerInvariant();
            if (!name.EndsWith(".wotmod"))
                return false;

            return name.Contains("modssettingsapi")
                || name.Contains("modssettingsbridge")
                || name.StartsWith("aslain.modmenu")
                || name.StartsWith("net.openwg")
                || name.Contains("openwg")
                || name.Contains("modslistapi")
                || name.StartsWith("aslain.installation")
                || name.Contains("izeberg.settingsapi");
        }

        // Wrappers may store the real WG wotmods as nested zip files. The
        // recursion is bounded by depth and passes the caller's module
        // prefixes on to nested archives.
        private static void InstallWgModsZipContents(
            string zipPath,
            WotClient client,
            List<string> installedPaths,
            int depth = 0,
            IReadOnlyCollection<string>? allowedWotmodPrefixes = null,
            bool allowRootAudio = false,
            string? archiveEntryPrefix = null)
        {
            // The outermost archive is depth 0, so archives nested up to depth 3 are processed and
            // anything deeper is ignored. Missing or invalid files return with nothing extracted.
            if (depth > 3 || !File.Exists(zipPath) || !IsValidZipFile(zipPath))
                return;

            try
            {
                using var zip = ZipFile.OpenRead(zipPath);
                foreach (var entry in zip.Entries.Where(e => !string.IsNullOrWhiteSpace(e.Name)))
                {
                    var normalizedEntryFullName = entry.FullName.Replace('\\', '/');
                    // Both sides are compared with forward slashes and without regard to case. For
                    // example, the prefix "WG\mods" matches the entry "wg/mods/x.wotmod".
                    if (!string.IsNullOrWhiteSpace(archiveEntryPrefix)
                        && !normalizedEntryFullName.StartsWith(archiveEntryPrefix.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (IsBundledDependency(entry.Name))
                        continue;

                    if (entry.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each nested zip gets a unique temp name from a new GUID, so repeated
                        // extractions do not collide. The finally block removes the file even when
                        // the recursive call throws.
                        var tempNested = Path.Combine(Path.GetTempPath(), "welnevex_nested_" + Guid.NewGuid().ToString("N") + ".zip");
                        try
                        {
                            entry.ExtractToFile(tempNested, overwrite: true);
                            // archiveEntryPrefix is not passed down, so a nested archive is read
                            // in full and filtered only by the module prefixes.
                            InstallWgModsZipContents(tempNested, client, installedPaths, depth + 1, allowedWotmodPrefixes, allowRootAudio);
                        }
                        finally
                        {
                            SafeDeleteFile(tempNested);
                        }
                        continue;
                    }

                    // When a prefix list is given, only .wotmod entries whose names start with a
                    // listed prefix go on, and config and other files are dropped. Without a list,
                    // every entry goes on to placement.
                    if (allowedWotmodPrefixes != null
                        && (!entry.Name.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase)
                            || !allowedWotmodPrefixes.Any(prefix => entry.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
                    {
                        continue;
                    }

                    var parts = entry.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                    // This finds the first folder named mods or res_mods anywhere in the entry
                    // path. Everything after it is placed relative to the client's matching
                    // folder.
                    var modsIndex = -1;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (parts[i].Equals("mods", StringComparison.OrdinalIgnoreCase)
                            || parts[i].Equals("res_mods", StringComparison.OrdinalIgnoreCase))
                        {
                            modsIndex = i;
                            break;
                        }
                    }

                    string destination;
                    if (modsIndex < 0)
                    {
                        // Audio banks may sit at the archive's audioww root.
                        if (allowRootAudio && parts.Length > 1 && parts[0].Equals("audioww", StringComparison.OrdinalIgnoreCase)
                            && !parts.Any(part => part == "." || part == "..")
                            && (entry.Name.EndsWith(".bnk", StringComparison.OrdinalIgnoreCase)
                                || entry.Name.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)))
                        {
                            // The loose-audio branch only admits parts without "." or ".."
                            // segments. The destination is still checked against res_mods/audioww.
                            destination = Path.Combine(new[] { client.ResModsFolder }.Concat(parts).ToArray());
                            var audioRoot = Path.Combine(client.ResModsFolder, "audioww");
                            if (!IsWithinRoot(audioRoot, destination))
                                throw new InvalidDataException("Audio archive entry points outside audioww.");
                        }
                        else
                        {
                            // Entries outside any mods folder that are not modules, such as readme
                            // files, are ignored. Modules go flat into the mods folder.
                            if (!entry.Name.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase))
                                continue;
                            destination = Path.Combine(client.ModsFolder, entry.Name);
                        }
                    }
                    else
                    {
                        var root = parts[modsIndex];
                        var relative = parts.Skip(modsIndex + 1).ToArray();
                        // When the matched folder is the last segment, for example a file itself
                        // named "mods", nothing remains to place.
                        if (relative.Length == 0)
                            continue;

                        var hasVersionFolder = Regex.IsMatch(relative[0], @"^\d+\.\d+\.\d+\.\d+$");
                        var isConfigRoot = relative[0].Equals("configs", StringComparison.OrdinalIgnoreCase)
                            || relative[0].Equals("resources", StringComparison.OrdinalIgnoreCase);
                        var usableRelative = hasVersionFolder ? relative.Skip(1).ToArray() : relative;
                        if (usableRelative.Length == 0)
                            continue;

                        var destinationRoot = isConfigRoot
                            ? (root.Equals("mods", StringComparison.OrdinalIgnoreCase) ? client.ModsRoot : client.ResModsRoot)
                            : (root.Equals("mods", StringComparison.OrdinalIgnoreCase) ? client.ModsFolder : client.ResModsFolder);

                        destination = Path.Combine(new[] { destinationRoot }.Concat(usableRelative).ToArray());
                    }

                    // A trailing separator is appended so that a sibling folder such as "Game2"
                    // does not pass a prefix check against "Game". This throw and the audio one
                    // above are caught below. They end the archive's loop, and entries already
                    // extracted stay in place.
                    var gameRoot = Path.GetFullPath(client.Path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    var fullDestination = Path.GetFullPath(destination);
                    if (!fullDestination.StartsWith(gameRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Archive entry points outside the game folder.");

                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    entry.ExtractToFile(destination, overwrite: true);
                    RecordInstalledPath(client, destination, installedPaths);
                }
            }
            catch (InvalidDataException)
            {
                // Damaged or unsafe archives are skipped.
            }
        }

        /// <summary>
        /// Extracts a fixed-name zip from tempDir. A missing or invalid file returns quietly inside
        /// the zip extraction.
        /// </summary>
        private static void InstallVersionedWgModsZip(HashSet<string> ids, string id, string tempDir, string fileName, WotClient client, List<string> installedPaths)
        {
            if (!ids.Contains(id))
                return;

            InstallWgModsZipContents(Path.Combine(tempDir, fileName), client, installedPaths);
        }

        /// <summary>
        /// Extracts one named module from the WG/mods part of the ProTanki Tweaker archive. Unlike
        /// most installers here, a missing archive or a missing module throws.
        /// </summary>
        private static void InstallProTankiTweakerModule(HashSet<string> ids, string id, string moduleFileName, string tempDir, WotClient client, List<string> installedPaths)
        {
            if (!ids.Contains(id))
                return;

            var archive = Path.Combine(tempDir, ProTankiTweakerArchive);
            if (!File.Exists(archive) || !IsValidZipFile(archive))
                throw new InvalidDataException("The ProTanki Tweaker archive is missing or damaged.");

            using var zip = ZipFile.OpenRead(archive);
            // The name must match moduleFileName exactly, ignoring case, and the first entry under
            // WG/mods/ with that name is used.
            var entry = zip.Entries.FirstOrDefault(candidate =>
                candidate.FullName.Replace('\\', '/').StartsWith("WG/mods/", StringComparison.OrdinalIgnoreCase)
                && candidate.Name.Equals(moduleFileName, StringComparison.OrdinalIgnoreCase)
                && candidate.Name.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase));

            if (entry == null)
                throw new InvalidDataException($"The ProTanki Tweaker archive does not contain {moduleFileName} for WG.");

            // Tweaker modules go into their own subfolder of the mods folder.
            var destination = Path.Combine(client.ModsFolder, "tweaker", moduleFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);
            RecordInstalledPath(client, destination, installedPaths);
        }

        /// <summary>
        /// Copies one downloaded file into destDir under the same file name, when its option is
        /// selected.
        /// </summary>
        private static void CopyDownloaded(HashSet<string> ids, string id, string tempDir, string fileName, string destDir, WotClient client, List<string> installedPaths)
        {
            if (!ids.Contains(id))
                return;

            var src = Path.Combine(tempDir, fileName);
            var dest = Path.Combine(destDir, fileName);
            CopyFileIfExists(src, dest, client, installedPaths);
        }

        /// <summary>
        /// Places the selected voiceover bank into res_mods/audioww as voiceover.bnk.
        /// </summary>
        private static void InstallVoiceoverDownloaded(HashSet<string> ids, string tempDir, WotClient client, List<string> installedPaths)
        {
            if (!ids.Contains(@"MAIN\sound\voiceovers\maklukha"))
                return;

            var audioDir = Path.Combine(client.ResModsFolder, "audioww");
            CopyFileIfExists(Path.Combine(tempDir, "voiceover.bnk"), Path.Combine(audioDir, "voiceover.bnk"), client, installedPaths);
        }

        /// <summary>
        /// The reset must come before the enabling steps. Otherwise options deselected since a
        /// previous install would stay on in the config files.
        /// </summary>
        private void ApplyPostInstallLogic(HashSet<string> ids, WotClient client, List<string> installedPaths)
        {
            // Reset the managed PMOD options first, then enable only the
            // current selection.
            ResetManagedPmodOptions(ids, client);

            EnableIfSelected(ids, @"MAIN\PMOD\serverCircle", Path.Combine(client.Path, "mods", "configs", "pmod", "serverDispersionCircle.json"));

            // Reduced armor needs both its main flag and its flash flag turned on.
            if (ids.Contains(@"MAIN\PMOD\reducedArmor"))
            {
                var reducedArmorFile = Path.Combine(client.Path, "mods", "configs", "pmod", "reducedArmor.json");
                SetTopLevelBoolean(reducedArmorFile, "enable", true);
                SetTopLevelBoolean(reducedArmorFile, "enable_flash", true);
            }


            // The session statistics config is enabled when the option or any child option is
            // selected. Its two flags are written either way. autoReset is true unless
            // keepStatistics is selected, and processOnlyStatBattles is true unless allBattleTypes
            // is selected.
            EnableIfSelectedOrDescendant(ids, @"MAIN\PMOD\sessionStatistic", Path.Combine(client.Path, "mods", "configs", "pmod", "sessionStatistic.json"));
            var sessionStatisticFile = Path.Combine(client.Path, "mods", "configs", "pmod", "sessionStatistic.json");
            SetTopLevelBoolean(sessionStatisticFile, "autoReset", !ids.Contains(@"MAIN\PMOD\sessionStatistic\keepStatistics"));
            SetTopLevelBoolean(sessionStatisticFile, "processOnlyStatBattles", !ids.Contains(@"MAIN\PMOD\sessionStatistic\allBattleTypes"));

            EnableIfSelected(ids, @"MAIN\PMOD\zoomDistance", Path.Combine(client.Path, "mods", "configs", "pmod", "zoomDistance.json"));

            // A chosen team health skin turns on battleGui and sets the enable and skin values of
            // its teamHealth section, with the skin written as a quoted JSON string. It also
            // switches off playersHealth, so the two health displays are not both on.
            var teamHealthSkin = GetSelectedTeamHealthSkin(ids);
            if (teamHealthSkin != null)
            {
                var battleGuiFile = Path.Combine(client.Path, "mods", "configs", "pmod", "battleGui.json");
                SetTopLevelBoolean(battleGuiFile, "enable", true);
                SetPropertyAfter(battleGuiFile, "\"teamHealth\"", "enable", "true");
                SetPropertyAfter(battleGuiFile, "\"teamHealth\"", "skin", "\"" + teamHealthSkin + "\"");
                SetPropertyAfter(battleGuiFile, "\"playersHealth\"", "enable", "false");
            }

            DisablePmodPlayersHealthForExternalMods(ids, client);

            ApplyMasteryOptions(ids, client);
            ApplyMarksOptions(ids, client, installedPaths);
        }

        /// <summary>
        /// Runs only when the PMOD parent option is selected. It turns off the main enable flag in
        /// each listed config, plus the extra reduced armor, camera and battleGui flags. The later
        /// steps then turn on only what is selected now.
        /// </summary>
        private static void ResetManagedPmodOptions(HashSet<string> ids, WotClient client)
        {
            if (!ids.Contains(@"MAIN\PMOD"))
                return;

            var pmodDirectory = Path.Combine(client.Path, "mods", "configs", "pmod");
            foreach (var file in new[]
            {
                "serverDispersionCircle.json", "reducedArmor.json", "sessionStatistic.json", "videomode.json",
                "zoomDistance.json", "zoomX.json", "noDynamic.json", "noBinoculars.json", "loginWindow.json",
                "horizontalStabilizer.json", "cameraOptions.json", "battleGui.json"
            })
            {
                SetTopLevelBoolean(Path.Combine(pmodDirectory, file), "enable", false);
            }

            SetTopLevelBoolean(Path.Combine(pmodDirectory, "reducedArmor.json"), "enable_flash", false);
            var cameraOptionsFile = Path.Combine(pmodDirectory, "cameraOptions.json");
            SetTopLevelBoolean(cameraOptionsFile, "noGlideCamera", false);
            SetTopLevelBoolean(cameraOptionsFile, "noFlashBang", false);
            SetTopLevelBoolean(cameraOptionsFile, "noShockWave", false);
            var battleGuiFile = Path.Combine(pmodDirectory, "battleGui.json");
            SetPropertyAfter(battleGuiFile, "\"teamHealth\"", "enable", "false");
            SetPropertyAfter(battleGuiFile, "\"detectionState\"", "enable", "false");
            SetPropertyAfter(battleGuiFile, "\"tankExpert\"", "enable", "false");
            SetPropertyAfter(battleGuiFile, "\"playersHealth\"", "enable", "false");
        }

        private static void EnableIfSelected(HashSet<string> ids, string id, string file)
        {
            if (ids.Contains(id))
                SetTopLevelBoolean(file, "enable", true);
        }

        /// <summary>
        /// For example, with only "MAIN\PMOD\sessionStatistic\keepStatistics" selected, the parent
        /// config is still enabled. The trailing backslash keeps a sibling such as
        /// "...sessionStatisticExtra" from counting, and the child match ignores case.
        /// </summary>
        private static void EnableIfSelectedOrDescendant(HashSet<string> ids, string id, string file)
        {
            var childPrefix = id + "\\";
            if (ids.Contains(id) || ids.Any(selectedId => selectedId.StartsWith(childPrefix, StringComparison.OrdinalIgnoreCase)))
                SetTopLevelBoolean(file, "enable", true);
        }

        /// <summary>
        /// Showing mastery removes the mastery config and its cache files in both locations.
        /// </summary>
        private static void ApplyMasteryOptions(HashSet<string> ids, WotClient client)
        {
            if (!ids.Contains(@"MAIN\garage\masters\showMastery"))
                return;

            SafeDeleteFile(Path.Combine(client.Path, "mods", "configs", "mastery", "mastery.json"));
            SafeDeleteFile(Path.Combine(client.Path, "mods", "mastery", "cache.dat"));
            SafeDeleteFile(Path.Combine(client.Path, "mods", "configs", "mastery", "cache.dat"));
        }

        /// <summary>
        /// The marks style option writes a fresh marks.json with the compact badge style as UTF-8
        /// without a BOM, after deleting both cache files. The written file is then recorded as
        /// installed.
        /// </summary>
        private static void ApplyMarksOptions(HashSet<string> ids, WotClient client, List<string> installedPaths)
        {
            if (!ids.Contains(@"MAIN\garage\masters\style"))
                return;

            var folder = Path.Combine(client.Path, "mods", "configs", "welnevex", "marks");
            Directory.CreateDirectory(folder);

            var file = Path.Combine(folder, "marks.json");
            SafeDeleteFile(Path.Combine(client.Path, "mods", "welnevex", "marks", "cache.dat"));
            SafeDeleteFile(Path.Combine(folder, "cache.dat"));
            var json = "{\n    \"battleBadgeStyle\": \"compact\"\n}\n";
            File.WriteAllText(file, json, new UTF8Encoding(false));
            RecordInstalledPath(client, file, installedPaths);
        }
    }
}
