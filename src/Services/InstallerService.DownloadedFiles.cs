/*
 * Installs the mods the user selected from files already downloaded into a temporary folder,
 * copying or extracting each one into the game client's mod folders. The main method runs a fixed
 * sequence of components, and each one goes through InstallAndVerify. InstallAndVerify skips
 * components whose id is not selected and afterwards checks that the component added at least one
 * existing file to the shared installedPaths list. Each installer appends what it writes to that
 * list, and the check works out which files belong to the current component from the list's length
 * before and after. Any failure is wrapped and rethrown, so the first failing component stops the
 * whole run.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using ZalvaVel.Models;

namespace ZalvaVel.Services;

public partial class InstallerService
{
    /// <summary>
    /// Components are processed strictly in the order written here, so a nested id such as the
    /// team-health variant is installed before its parent PMOD entry. Because InstallAndVerify
    /// throws on failure, a component placed later is not attempted once an earlier selected one
    /// fails.
    /// </summary>
    private void InstallDownloadedFiles(HashSet<string> ids, string tempDir, WotClient client, List<string> installedPaths)
    {
        // Calls with a single name string use the short InstallWgModsAny overload. Calls with a
        // name array also pass a second array or null, a boolean and a string or null, and those
        // extra arguments are handled entirely inside InstallWgModsAny.
        InstallAndVerify(ids, "MAIN\\PMOD\\teamHealth\\variant6", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\PMOD\\teamHealth\\variant6", tempDir, "me.welnevex.custom_hpbar", client, installedPaths));

        // The id "MAIN" is the root entry, so the mod menu is installed whenever "MAIN" is in the
        // selection, independent of which sub-mods are chosen.
        InstallAndVerify(ids, "MAIN", client, installedPaths, () =>
        {
            // Several downloaded menu versions may sit in the folder, so they are ranked by
            // GetDownloadVersion and the highest one wins. Only the top level of tempDir is
            // searched.
            var modMenuPath = Directory.GetFiles(tempDir, "aslain.modmenu*.wotmod", SearchOption.TopDirectoryOnly)
                .OrderByDescending(path => GetDownloadVersion(path))
                .FirstOrDefault();
            // A missing menu is treated as an error rather than skipped. InstallAndVerify wraps
            // this exception with the component id.
            if (modMenuPath == null)
                throw new FileNotFoundException("Не знайдено завантажене меню модів Aslain.");
            // The file keeps its downloaded name in the mods folder, so the installed name follows
            // whichever version was picked.
            CopyFileIfExists(modMenuPath, Path.Combine(client.ModsFolder, Path.GetFileName(modMenuPath)), client, installedPaths);
        });

        // This component does not use a .wotmod lookup. It extracts a 7z config pack into the
        // configs tree instead, see InstallCustomSixthSenseAssets.
        InstallAndVerify(ids, "MAIN\\sense\\wotboosters", client, installedPaths, () =>
            InstallCustomSixthSenseAssets(ids, tempDir, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\PetGiftAutoClaim", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\PetGiftAutoClaim", tempDir, "pet_gift_auto_claim", client, installedPaths));

        // Several candidate names are given for mods whose downloads have appeared under different
        // names. Matching against them is done by InstallWgModsAny.
        InstallAndVerify(ids, "MAIN\\garage\\crewBookAutoClaim", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\crewBookAutoClaim", tempDir, new[] { "crew_book_auto_claim", "crew.book.autoclaim" }, client, installedPaths, null, false, null));

        InstallAndVerify(ids, "MAIN\\garage\\autoVoucherScratcher", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\autoVoucherScratcher", tempDir, "elite_circuit_autoclaim", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\exteriorStudio", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\exteriorStudio", tempDir, "exterior_studio", client, installedPaths));

        // Here a second array is passed alongside the name list, unlike the single-name calls
        // above.
        InstallAndVerify(ids, "MAIN\\info\\battleEquipment", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\info\\battleEquipment", tempDir, new[] { "battleequipment" }, client, installedPaths, new[] { "me.kurzdor.battleequipment" }, false, null));

        InstallAndVerify(ids, "MAIN\\garage\\hangarClock", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\hangarClock", tempDir, "me.under_pressure.watch", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\sights\\reductionTimer", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\reductionTimer", tempDir, "me.under_pressure.reductiontimer", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\stats\\calculationElo", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\stats\\calculationElo", tempDir, "me.under_pressure.calculationelo", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\stats\\WN8", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\stats\\WN8", tempDir, "wnxstat", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\masters\\showMastery", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\masters\\showMastery", tempDir, "me.welnevex_under.masters", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\masters\\style", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\masters\\style", tempDir, "me.welnevex.marks", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\sights\\ballisticCalculator", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\ballisticCalculator", tempDir, new[] { "me.welnevex.calculator", "unicorn.ares-armor-calculator", "armor-calculator" }, client, installedPaths, null, false, null));

        InstallAndVerify(ids, "MAIN\\info\\vehicleMarkersV2", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\info\\vehicleMarkersV2", tempDir, "depdamage", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\stats\\highCaliber", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\stats\\highCaliber", tempDir, "highcaliber", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\stats\\hpe", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\stats\\hpe", tempDir, "me.welnevex.hpe", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\stats\\panelHP", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\stats\\panelHP", tempDir, "welnevex_hpold", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\stats\\spottedStatus", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\stats\\spottedStatus", tempDir, new[] { "WELNEVEX_SPOT", "me.welnevex.spot" }, client, installedPaths, null, false, null));

        InstallAndVerify(ids, "MAIN\\sights\\welnevexCrosshaire", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\welnevexCrosshaire", tempDir, "welnevex_crosshaire", client, installedPaths));

        // PMOD is listed after its teamHealth variant and before its freecam child, so the order
        // among PMOD-related files depends on where each call sits in this method.
        InstallAndVerify(ids, "MAIN\\PMOD", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\PMOD", tempDir, new[] { "PMOD_ver", "me.poliroid.pmod" }, client, installedPaths, new[] { "me.poliroid.pmod" }, false, null));

        InstallAndVerify(ids, "MAIN\\PMOD\\cinematicFreecam", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\PMOD\\cinematicFreecam", tempDir, "cinematic_freecam", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\sights\\reticleSize", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\reticleSize", tempDir, new[] { "pruszko.dispersion_reticle" }, client, installedPaths, new[] { "pruszko.dispersion_reticle" }, false, null));

        InstallAndVerify(ids, "MAIN\\sights\\betterReticleSize", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\betterReticleSize", tempDir, new[] { "Jak_Atackka.betterReticleSize" }, client, installedPaths, new[] { "Jak_Atackka.betterReticleSize" }, false, null));

        InstallAndVerify(ids, "MAIN\\sights\\distanceMarker", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\distanceMarker", tempDir, new[] { "pruszko.distance_marker" }, client, installedPaths, new[] { "pruszko.distance_marker" }, false, null));

        InstallAndVerify(ids, "MAIN\\info\\achievementNotification", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\info\\achievementNotification", tempDir, new[] { "pruszko.achievement_notification" }, client, installedPaths, new[] { "pruszko.achievement_notification" }, false, null));

        InstallAndVerify(ids, "MAIN\\garage\\replayManager", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\replayManager", tempDir, new[] { "ReplaysManager", "me.poliroid.replaysmanager" }, client, installedPaths, new[] { "me.poliroid.replaysmanager" }, false, null));

        // This entry passes three values in the second array but only two in the first, so the two
        // arrays need not match in length.
        InstallAndVerify(ids, "MAIN\\garage\\battleResultUnanonymizer", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\battleResultUnanonymizer", tempDir, new[] { "gravity.unanonymizer", "battle_result_unanonymizer" }, client, installedPaths, new[] { "gravity.unanonymizer", "gravity.battle_result_unanonymizer", "battle_result_unanonymizer" }, false, null));

        InstallAndVerify(ids, "MAIN\\sights\\responsiveReticle", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\responsiveReticle", tempDir, "pruszko.responsive_reticle", client, installedPaths));

        // The trailing string arguments ("WG/" here, "WG/Var.1/" below) are the only calls that
        // pass a non-null value in that position.
        InstallAndVerify(ids, "MAIN\\sights\\overCross", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\overCross", tempDir, new[] { "protanki_overcross" }, client, installedPaths, null, false, "WG/"));

        InstallAndVerify(ids, "MAIN\\sights\\taipan", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\taipan", tempDir, new[] { "protanki_taipan_var1" }, client, installedPaths, null, false, "WG/Var.1/"));

        InstallAndVerify(ids, "MAIN\\sights\\whiteSight", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\whiteSight", tempDir, new[] { "protanki_white_sight" }, client, installedPaths, null, false, "WG/"));

        InstallAndVerify(ids, "MAIN\\sights\\gunmarksReticle", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\gunmarksReticle", tempDir, new[] { "gunmarks_reticle" }, client, installedPaths, new[] { "app.gunmarks.reticle" }, false, null));

        InstallAndVerify(ids, "MAIN\\info\\destroyedPosition", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\info\\destroyedPosition", tempDir, "permanentlydestroyed", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\gfx\\outliningColors", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\gfx\\outliningColors", tempDir, "outliningcolors", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\system\\discordPresence", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\system\\discordPresence", tempDir, "me.kurzdor.presence", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\battleHits", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\battleHits", tempDir, new[] { "BattleHits", "me.poliroid.battlehits" }, client, installedPaths, new[] { "me.poliroid.battlehits" }, false, null));

        InstallAndVerify(ids, "MAIN\\garage\\vehicleStatInspector", client, installedPaths, () =>
            InstallVehicleStatInspectorDownloaded(ids, tempDir, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\oldBattleResults", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\oldBattleResults", tempDir, "cilda.oldBattleResults", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\mapHangarStudio", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\mapHangarStudio", tempDir, "map_hangar_studio", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\sector3Hangar", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\sector3Hangar", tempDir, "sector3_hangar", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\oldHangarInterface", client, installedPaths, () =>
            InstallOldHangarInterfaceDownloaded(ids, tempDir, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\system\\spotMeter", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\system\\spotMeter", tempDir, "spotmeter", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\sense\\lazerok07", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sense\\lazerok07", tempDir, "lazerok07", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\gfx\\pinkSheep", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\gfx\\pinkSheep", tempDir, "pink_sheep", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\gfx\\purpleTrees", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\gfx\\purpleTrees", tempDir, "PurpleTrees", client, installedPaths));

        // Every entry of ProTankiTweakerModules becomes its own component, with the key used as
        // the component id and the value passed through to InstallProTankiTweakerModule.
        foreach (var module in ProTankiTweakerModules)
        {
            // The lambda runs synchronously inside InstallAndVerify, so capturing the loop
            // variable refers to the current module on each pass.
            InstallAndVerify(ids, module.Key, client, installedPaths, () =>
                InstallProTankiTweakerModule(ids, module.Key, module.Value, tempDir, client, installedPaths));
        }

        // CopyDownloaded takes an exact file name rather than a pattern, so these sky and track
        // mods only install when a file with precisely that name was downloaded.
        InstallAndVerify(ids, "MAIN\\gfx\\skyDome\\pinkSky", client, installedPaths, () =>
            CopyDownloaded(ids, "MAIN\\gfx\\skyDome\\pinkSky", tempDir, "PINKSKY.wotmod", client.ModsFolder, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\gfx\\skyDome\\rozlom", client, installedPaths, () =>
            CopyDownloaded(ids, "MAIN\\gfx\\skyDome\\rozlom", tempDir, "laststand_exact_SKY.wotmod", client.ModsFolder, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\gfx\\whiteTracks", client, installedPaths, () =>
            CopyDownloaded(ids, "MAIN\\gfx\\whiteTracks", tempDir, "white_tracks_wg.wotmod", client.ModsFolder, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\gfx\\whiteCorpses", client, installedPaths, () =>
            CopyDownloaded(ids, "MAIN\\gfx\\whiteCorpses", tempDir, "white_corpses_wg.wotmod", client.ModsFolder, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\gfx\\skyDome\\starsSky", client, installedPaths, () =>
            CopyDownloaded(ids, "MAIN\\gfx\\skyDome\\starsSky", tempDir, "tweakerSkyStarry.wotmod", client.ModsFolder, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\gfx\\skyDome\\skyRain", client, installedPaths, () =>
            CopyDownloaded(ids, "MAIN\\gfx\\skyDome\\skyRain", tempDir, "RainyWeather_no_rain.wotmod", client.ModsFolder, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\gfx\\skyDome\\wafentragerGenesis", client, installedPaths, () =>
            InstallWafentragerGenesisDownloaded(ids, tempDir, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\gfx\\skyDome\\nightSkyEdit", client, installedPaths, () =>
            InstallNightSkyEditDownloaded(ids, tempDir, client, installedPaths));

        InstallAndVerify(ids, "MAIN\\sights\\balCalcMod", client, installedPaths, () =>
            InstallBallisticCalculatorDownloaded(ids, tempDir, client, installedPaths));

        // The archive is located by its exact file name, including the version text embedded in
        // it.
        InstallAndVerify(ids, "MAIN\\sights\\autoAimIndicationPlus", client, installedPaths, () =>
            InstallVersionedWgModsZip(ids, "MAIN\\sights\\autoAimIndicationPlus", tempDir, "Autoaim_indicator_Plus_2.0.9_2.3.1.0.zip", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\sights\\dynamicFlashlight", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sights\\dynamicFlashlight", tempDir, "gravity.dynamic_flashlight", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\stats\\tomatoGG", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\stats\\tomatoGG", tempDir, "tomatogg", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\info\\crucibleProgressTracker", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\info\\crucibleProgressTracker", tempDir, "crusable_progress_tracker", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\garageProgressBar", client, installedPaths, () =>
            InstallVersionedWgModsZip(ids, "MAIN\\garage\\garageProgressBar", tempDir, "GarageProgressBar-Bundle_2.0.0.zip", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\garage\\crewSkillsPanel", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\crewSkillsPanel", tempDir, "tank_info_in_hangar", client, installedPaths));

        InstallAndVerify(ids, "MAIN\\sound\\voiceovers\\maklukha", client, installedPaths, () =>
            InstallVoiceoverDownloaded(ids, tempDir, client, installedPaths));

        // Dynamic weather combines two sources: a single .wotmod copy and an optional zip of packs
        // extracted into the mods folder.
        InstallAndVerify(ids, "MAIN\\gfx\\skyDome\\dynamicWeather", client, installedPaths, () =>
        {
            CopyFileIfExists(Path.Combine(tempDir, "WeatherMod.wotmod"), Path.Combine(client.ModsFolder, "WeatherMod.wotmod"), client, installedPaths);
            // The zip is extracted only when it exists. If it is absent, success depends only on
            // whether the copy step recorded a file that InstallAndVerify can find.
            var weatherPacksZip = Path.Combine(tempDir, "weather_packs.zip");
            if (File.Exists(weatherPacksZip))
                ExtractZipSafe(weatherPacksZip, client.ModsFolder, client, installedPaths);
        });

        // The HD clean-camo texture set comes in three zip parts, all extracted into one shared
        // "cleantanks" folder under the mods folder.
        InstallAndVerify(ids, "MAIN\\gfx\\cleanCamo", client, installedPaths, () =>
        {
            var cleanTanksDir = Path.Combine(client.ModsFolder, "cleantanks");
            // The folder is created up front so that every part extracts into an existing
            // directory, even when it ends up receiving nothing.
            Directory.CreateDirectory(cleanTanksDir);
            // Parts are processed in listed order. A missing part is skipped silently, so the
            // component still passes verification if at least one part produced recorded files.
            foreach (var part in new[] { "cleantanks.hd.part.1.910.zip", "cleantanks.hd.part.2.910.zip", "cleantanks.hd.part.3.910.zip" })
            {
                var partPath = Path.Combine(tempDir, part);
                if (File.Exists(partPath))
                    ExtractZipSafe(partPath, cleanTanksDir, client, installedPaths);
            }
        });

        InstallAndVerify(ids, "MAIN\\gfx\\cleanCamoSd", client, installedPaths, () =>
        {
            // The SD variant targets the same "cleantanks" folder as the HD one. Selecting both
            // extracts the HD parts first and the SD zip afterwards into that directory.
            var cleanTanksDir = Path.Combine(client.ModsFolder, "cleantanks");
            Directory.CreateDirectory(cleanTanksDir);
            var sdZip = Path.Combine(tempDir, "cleantanks.sd.910.zip");
            if (File.Exists(sdZip))
                ExtractZipSafe(sdZip, cleanTanksDir, client, installedPaths);
        });

        InstallAndVerify(ids, "MAIN\\garage\\camoSelector", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\garage\\camoSelector", tempDir, "gravity.camo_selector", client, installedPaths));

        // This is the only call in the sequence that passes true for the boolean argument of
        // InstallWgModsAny.
        InstallAndVerify(ids, "MAIN\\sound\\pre24Sounds", client, installedPaths, () =>
            InstallWgModsAny(ids, "MAIN\\sound\\pre24Sounds", tempDir, new[] { "gravity.pre24_sounds.full" }, client, installedPaths, null, true, null));
    }

    /// <summary>
    /// Gate and verifier for one component. It returns immediately when the id is not selected.
    /// Otherwise it runs the install action and inspects only the entries that action appended to
    /// installedPaths.
    /// </summary>
    private void InstallAndVerify(HashSet<string> ids, string id, WotClient client, List<string> installedPaths, Action install)
    {
        if (!ids.Contains(id))
            return;

        var displayName = GetComponentName(id);
        // Progress is reported at a fixed value of 84 for every component, so the value does not
        // advance across mods. Only the bilingual message changes, built from GetComponentName.
        _progress.Report((84, LanguageService.T("Встановлення моду: " + displayName + "...", "Installing mod: " + displayName + "...")));
        try
        {
            // The list length is captured before the install runs. Skip(countBefore) then isolates
            // this component's entries: with 10 entries before and 3 added, it yields just those
            // 3.
            var countBefore = installedPaths.Count;
            install();
            // Each new entry is combined with client.Path. Path.Combine returns the second
            // argument unchanged when it is rooted, so both relative and absolute entries resolve.
            // Only entries that currently exist as files are counted, so a recorded directory or a
            // file that was later removed does not count.
            var installedFiles = installedPaths
                .Skip(countBefore)
                .Select(path => Path.Combine(client.Path, path))
                .Where(File.Exists)
                .ToArray();
            // An install action that finishes without error but produced no existing file is still
            // treated as a failure.
            if (installedFiles.Length == 0)
                throw new InvalidDataException("Selected component was not installed: " + id);
        }
        catch (Exception ex)
        {
            // Every exception, including the InvalidDataException thrown just above, is wrapped by
            // CreateComponentException with the component id and the "Installing" stage, then
            // rethrown.
            throw CreateComponentException(id, LanguageService.T("Встановлення", "Installing"), null, ex);
        }
    }

    /// <summary>
    /// Extracts a downloaded .rar for the legacy hangar interface and copies three .wotmod files
    /// with fixed names into the mods folder. The selection check is repeated here, so a call for
    /// an unselected id does nothing.
    /// </summary>
    private static void InstallOldHangarInterfaceDownloaded(HashSet<string> ids, string tempDir, WotClient client, List<string> installedPaths)
    {
        if (!ids.Contains("MAIN\\garage\\oldHangarInterface"))
            return;

        // Concat puts files matching the specific archive name first, and any other .rar in
        // tempDir serves as a fallback. FirstOrDefault takes the first element, so a named match
        // wins whenever one exists. The named archive also matches "*.rar", so it can appear
        // twice, but only the first element is used.
        var archive = Directory.GetFiles(tempDir, "LegacyHangarUI_Navbar*.rar", SearchOption.TopDirectoryOnly)
            .Concat(Directory.GetFiles(tempDir, "*.rar", SearchOption.TopDirectoryOnly))
            .FirstOrDefault();
        // An empty result means no .rar is present at all, which is reported as a missing
        // download.
        if (string.IsNullOrWhiteSpace(archive))
            throw new FileNotFoundException("Не знайдено завантажений архів старого ангару.");

        var extractDir = Path.Combine(tempDir, "LegacyHangarUI_Navbar");
        // The extraction folder is deleted and recreated so leftovers from an earlier run cannot
        // be copied. Unlike the sixth-sense installer, this folder is left in place afterwards.
        SafeDeleteDir(extractDir);
        Directory.CreateDirectory(extractDir);
        ExtractArchiveWithTarSafe(archive, extractDir);

        // The source and target names include version text, so the archive must contain exactly
        // these names for each copy to have a file to work with.
        CopyFileIfExists(Path.Combine(extractDir, "net.openwg.gameface_1.1.5.wotmod"), Path.Combine(client.ModsFolder, "net.openwg.gameface_1.1.5.wotmod"), client, installedPaths);
        CopyFileIfExists(Path.Combine(extractDir, "renovo.legacyhangar_1.0.1.wotmod"), Path.Combine(client.ModsFolder, "renovo.legacyhangar_1.0.1.wotmod"), client, installedPaths);
        CopyFileIfExists(Path.Combine(extractDir, "renovo.legacyhangarnav_1.0.0.wotmod"), Path.Combine(client.ModsFolder, "renovo.legacyhangarnav_1.0.0.wotmod"), client, installedPaths);
    }

    /// <summary>
    /// Extracts the newest CustomSixthSense 7z pack and copies its lamp config files, keeping their
    /// subfolder layout, into configs under client.ModsRoot rather than client.ModsFolder.
    /// </summary>
    private static void InstallCustomSixthSenseAssets(HashSet<string> ids, string tempDir, WotClient client, List<string> installedPaths)
    {
        if (!ids.Contains("MAIN\\sense\\wotboosters"))
            return;

        // When several packs were downloaded, the one with the latest last-write time in UTC is
        // used.
        var archive = Directory.GetFiles(tempDir, "CustomSixthSense*.7z", SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
        if (string.IsNullOrWhiteSpace(archive))
            throw new FileNotFoundException("Не знайдено завантажений пакет Custom Sixth Sense від Aslain.");

        var extractDir = Path.Combine(tempDir, "CustomSixthSense_Extracted");
        SafeDeleteDir(extractDir);
        Directory.CreateDirectory(extractDir);
        // The try/finally removes the temporary extraction folder whether the copy succeeds or
        // throws.
        try
        {
            ExtractArchiveWithTarSafe(archive, extractDir);

            // The archive must contain this exact folder chain. Its absence is an error rather
            // than an empty install.
            var sourceDir = Path.Combine(extractDir, "mods", "configs", "Aslain", "customsixthsense");
            if (!Directory.Exists(sourceDir))
                throw new DirectoryNotFoundException("В архіві Aslain не знайдено папку mods\\configs\\Aslain\\customsixthsense.");

            // Files are gathered recursively, so nested subfolders are included. An empty folder
            // is rejected because no lamp files could be installed.
            var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
            if (files.Length == 0)
                throw new InvalidDataException("Пакет Custom Sixth Sense від Aslain не містить файлів ламп.");

            var targetDir = Path.Combine(client.ModsRoot, "configs", "Aslain", "customsixthsense");
            foreach (var file in files)
            {
                // The path relative to the source folder is reused under the target folder. For
                // example, a source file at customsixthsense\lamps\a.png lands at
                // configs\Aslain\customsixthsense\lamps\a.png.
                var relative = Path.GetRelativePath(sourceDir, file);
                // GetFullPath normalises the combined path before the IsWithinRoot check. Any file
                // whose resolved target falls outside targetDir stops the install with an
                // exception.
                var target = Path.GetFullPath(Path.Combine(targetDir, relative));
                if (!IsWithinRoot(targetDir, target))
                    throw new InvalidDataException("Файл Custom Sixth Sense виходить за межі цільової папки.");
                CopyFileIfExists(file, target, client, installedPaths);
            }
        }
        finally
        {
            SafeDeleteDir(extractDir);
        }
    }

    /// <summary>
    /// Extracts the first Waffentrager_Genesis .rar found in tempDir and copies the first matching
    /// .wotmod from anywhere inside it into the mods folder, keeping that file's name.
    /// </summary>
    private static void InstallWafentragerGenesisDownloaded(HashSet<string> ids, string tempDir, WotClient client, List<string> installedPaths)
    {
        if (!ids.Contains("MAIN\\gfx\\skyDome\\wafentragerGenesis"))
            return;

        // No ordering is applied, so if several archives match, the one GetFiles returns first is
        // used.
        var archive = Directory.GetFiles(tempDir, "Waffentrager_Genesis*.rar", SearchOption.TopDirectoryOnly).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(archive))
            throw new FileNotFoundException("Не знайдено архів Waffentrager Genesis.");

        var extractDir = Path.Combine(tempDir, "Waffentrager_Genesis");
        // The extraction folder is cleared before use so an older extracted .wotmod cannot be
        // picked up. It is not removed after copying.
        SafeDeleteDir(extractDir);
        Directory.CreateDirectory(extractDir);
        ExtractArchiveWithTarSafe(archive, extractDir);

        // The search is recursive because the .wotmod may sit in a subfolder of the archive. A
        // missing file is reported as an error.
        var wotmod = Directory.GetFiles(extractDir, "Waffentrager_Genesis*.wotmod", SearchOption.AllDirectories).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(wotmod))
            throw new FileNotFoundException("В архіві не знайдено Waffentrager_Genesis.wotmod.");

        CopyFileIfExists(wotmod, Path.Combine(client.ModsFolder, Path.GetFileName(wotmod)), client, installedPaths);
    }
}
