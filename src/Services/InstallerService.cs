using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Buffers.Text;
using System.Net.Http.Headers;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ZalvaVel.Models;

namespace ZalvaVel.Services;

public partial class InstallerService
{
    /// <summary>
    /// Builds one download request per selected add-on id, then fetches them into tempDir with at
    /// most three transfers running at once. A failed download either drops the add-on, when the
    /// user agrees to skip it, or ends the whole batch with a component exception. The ids set is
    /// changed in place: skipped add-ons are removed from it, so later install steps see only what
    /// was actually downloaded.
    /// </summary>
    private async Task DownloadSelectedFiles(
        HashSet<string> ids,
        Dictionary<string, ModComponent> selectedById,
        string tempDir,
        CancellationToken ct)
    {
        var requests = new List<DownloadRequest>();

        AddIf(ids, requests, "MAIN", "https://author-one.example/modmenu/releases/download/v2.1.06/aslain.modmenu_2.1.06.wotmod", "aslain.modmenu_2.1.06.wotmod", "https://author-one.example/modmenu/releases", "aslain.modmenu", fallbackPath: "AppFiles\\_FIX\\aslain.modmenu_2.1.06.wotmod");
        // Every selected tweaker module comes from one shared archive. The selected modules are
        // therefore folded into a single request instead of one per module, so the archive is
        // fetched once even when several modules are picked.
        var protankiTweakerModuleIds = ProTankiTweakerModules.Keys.Where(ids.Contains).ToArray();
        if (protankiTweakerModuleIds.Length > 0)
        {
            // The request takes the first selected module's id, and GroupIds carries all of them.
            // If this download is skipped, every module in the group is removed together, because
            // none can be installed without the archive.
            requests.Add(new DownloadRequest
            {
                Id = protankiTweakerModuleIds[0],
                Url = "https://protanki.eu/en/mods/wot-tweaker/download",
                FileName = ProTankiTweakerArchive,
                ModPage = "https://protanki.eu/en/mods/wot-tweaker/download",
                LinkHint = "tweaker",
                GroupIds = protankiTweakerModuleIds
            });
        }
        AddIf(ids, requests, "MAIN\\garage\\PetGiftAutoClaim", "https://modp.wgcdn.co/media/mod_files/gravity.pet_gift_auto_claim.2.4.0.0.2.0.4.wotmod", "gravity.pet_gift_auto_claim.2.4.0.0.2.0.4.wotmod", "https://wgmods.net/7438/", "pet_gift_auto_claim");
        AddIf(ids, requests, "MAIN\\garage\\crewBookAutoClaim", "https://modp.wgcdn.co/media/mod_files/gravity.crew_book_auto_claim.2.4.1.0.1.1.zip", "gravity.crew_book_auto_claim.2.4.1.0.1.1.zip", "https://wgmods.net/7718/", "crew_book_auto_claim");
        AddIf(ids, requests, "MAIN\\garage\\autoVoucherScratcher", "https://modp.wgcdn.co/media/mod_files/gravity.elite_circuit_autoclaim.2.4.1.0.1.0.2.zip", "gravity.elite_circuit_autoclaim.2.4.1.0.1.0.2.zip", "https://wgmods.net/7571/", "elite_circuit_autoclaim");
        AddIf(ids, requests, "MAIN\\garage\\exteriorStudio", "https://modp.wgcdn.co/media/mod_files/gravity.exterior_studio.2.4.1.0.1.1.2.zip", "gravity.exterior_studio.2.4.1.0.1.1.2.zip", "https://wgmods.net/8014/", "exterior_studio");
        AddIf(ids, requests, "MAIN\\sense\\wotboosters", "https://author-one.example/WoT/CustomSixthSense_2.3.1.1.7z", "CustomSixthSense_2.3.1.1.7z");
        AddIf(ids, requests, "MAIN\\info\\battleEquipment", "https://author-two.example/raw/wotmods-public/master/battleequipment/me.kurzdor.battleequipment_3.12.02.zip", "me.kurzdor.battleequipment.zip", "https://author-two.example/wotmods-public/tree/master/battleequipment", "me.kurzdor.battleequipment", fallbackPath: "AppFiles\\BattleEquipment\\mods\\me.kurzdor.battleequipment_3.12.02.wotmod");
        AddIf(ids, requests, "MAIN\\garage\\hangarClock", "https://author-three.example/Watch/releases/download/v0.2.8/me.under_pressure.watch_0.2.8.wotmod", "me.under_pressure.watch.wotmod", "https://author-three.example/Watch/releases", "me.under_pressure.watch", fallbackPath: "AppFiles\\Hangar_Clock\\me.under_pressure.watch_0.2.8.wotmod");
        AddIf(ids, requests, "MAIN\\sights\\reductionTimer", "https://pack-releases.example/MODSINQ/releases/download/Reduction/me.under_pressure.reductiontimer_0.0.2.wotmod", "me.under_pressure.reductiontimer_0.0.2.wotmod", "https://pack-releases.example/MODSINQ/releases/tag/Reduction", "me.under_pressure.reductiontimer", fallbackPath: "AppFiles\\ReductionTimer\\me.under_pressure.reductiontimer_0.0.3.wotmod");
        AddIf(ids, requests, "MAIN\\stats\\calculationElo", "https://author-three.example/CalculationElo/releases/download/v2.0.5/me.under_pressure.calculationelo_2.0.5.wotmod", "me.under_pressure.calculationelo.wotmod", "https://author-three.example/CalculationElo/releases", "me.under_pressure.calculationelo", fallbackPath: "AppFiles\\CalculationElo\\me.under_pressure.calculationelo_2.0.5.wotmod");
        AddIf(ids, requests, "MAIN\\stats\\WN8", "https://pack-releases.example/MODSINQ/releases/download/WN8/me.under_pressure.welnevex.wnxstat_1.2.4.wotmod", "me.under_pressure.welnevex.wnxstat_1.2.4.wotmod", "https://pack-releases.example/MODSINQ/releases/tag/WN8", "wnxstat", fallbackPath: "AppFiles\\WN8\\me.under_pressure.welnevex.wnxstat_1.2.4.wotmod");
        AddIf(ids, requests, "MAIN\\garage\\masters\\showMastery", "https://pack-releases.example/MODSINQ/releases/download/MASTERS/me.welnevex_under.masters_0.2.5.wotmod", "me.welnevex_under.masters_0.2.5.wotmod", "https://pack-releases.example/MODSINQ/releases/tag/MASTERS", "masters", fallbackPath: "AppFiles\\Masters\\me.welnevex_under.masters_0.2.5.wotmod");
        AddIf(ids, requests, "MAIN\\garage\\masters\\style", "https://pack-releases.example/MODSINQ/releases/download/MARKS/me.welnevex.marks_0.4.4.wotmod", "me.welnevex.marks_0.4.4.wotmod", "https://pack-releases.example/MODSINQ/releases/tag/MARKS", "marks", fallbackPath: "AppFiles\\Marks\\me.welnevex.marks_0.4.4.wotmod");
        AddIf(ids, requests, "MAIN\\sights\\ballisticCalculator", "https://pack-releases.example/ArmorCalculator/releases", "me.welnevex.calculator.wotmod", "https://pack-releases.example/ArmorCalculator/releases", "calculator", fallbackPath: "AppFiles\\ArmorCalculator\\unicorn.ares-armor-calculator-2.0.0.wotmod");
        AddIf(ids, requests, "MAIN\\info\\vehicleMarkersV2", "https://pack-releases.example/MODSINQ/releases/download/depdamage/me.welnevex.depdamage.2.5.wotmod", "me.welnevex.depdamage.2.5.wotmod", "https://pack-releases.example/MODSINQ/releases/tag/depdamage", "depdamage", fallbackPath: "AppFiles\\VehicleMarkersV2\\me.welnevex.depdamage.2.5.wotmod");
        AddIf(ids, requests, "MAIN\\stats\\highCaliber", "https://pack-releases.example/highcaliber/releases/download/v0.2.1/me.welnevex.highcaliber.wotmod", "me.welnevex.highcaliber.wotmod", "https://pack-releases.example/highcaliber/releases", "highcaliber", fallbackPath: "AppFiles\\HighCaliber\\me.welnevex.highcaliber.wotmod");
        AddIf(ids, requests, "MAIN\\stats\\hpe", "https://pack-releases.example/HpE/releases/download/v2.3/me.welnevex.hpe_2.3.wotmod", "me.welnevex.hpe_2.3.wotmod", "https://pack-releases.example/HpE/releases", "me.welnevex.hpe", fallbackPath: "AppFiles\\HpE\\me.welnevex.hpe_2.3.wotmod");
        AddIf(ids, requests, "MAIN\\stats\\panelHP", "https://pack-releases.example/Hpold/releases/download/v0.2.0/welnevex_hpold_0.2.0.wotmod", "welnevex_hpold_0.2.0.wotmod", "https://pack-releases.example/Hpold/releases", "welnevex_hpold", fallbackPath: "AppFiles\\PanelHP\\welnevex_hpold_0.2.0.wotmod");
        AddIf(ids, requests, "MAIN\\stats\\spottedStatus", "https://pack-releases.example/Spotold/releases/download/v1.0.0/WELNEVEX_SPOT_1.0.0.wotmod", "WELNEVEX_SPOT_1.0.0.wotmod", "https://pack-releases.example/Spotold/releases", "WELNEVEX_SPOT", fallbackPath: "AppFiles\\SpottedStatus\\WELNEVEX_SPOT_1.0.0.wotmod");
        AddIf(ids, requests, "MAIN\\sights\\welnevexCrosshaire", "https://pack-releases.example/MODSINQ/releases/download/WELNEVEX_Croshaire/welnevex_crosshaire_0.0.1.wotmod", "welnevex_crosshaire_0.0.1.wotmod", "https://pack-releases.example/MODSINQ/releases/tag/WELNEVEX_Croshaire", "welnevex_crosshaire");
        AddIf(ids, requests, "MAIN\\PMOD", "https://modp.wgcdn.co/media/mod_files/PMOD_ver_81-15_fS1hbVh.zip", "PMOD_ver_81-15_fS1hbVh.zip", "https://wgmods.net/50/", "PMOD_ver");
        AddIf(ids, requests, "MAIN\\PMOD\\teamHealth\\variant6", "https://pack-releases.example/MODSINQ/releases/download/HPBAR/me.welnevex.custom_hpbar.wotmod", "me.welnevex.custom_hpbar.wotmod", "https://pack-releases.example/MODSINQ/releases/tag/HPBAR", "custom_hpbar", fallbackPath: "AppFiles\\CustomHPBar\\me.welnevex.custom_hpbar.wotmod");
        AddIf(ids, requests, "MAIN\\PMOD\\cinematicFreecam", "https://modp.wgcdn.co/media/mod_files/gravity.cinematic_freecam.2.4.0.0.0.3.0.wotmod", "gravity.cinematic_freecam.2.4.0.0.0.3.0.wotmod", "https://wgmods.net/7898/", "cinematic_freecam");
        AddIf(ids, requests, "MAIN\\sights\\reticleSize", "https://modp.wgcdn.co/media/mod_files/pruszko.dispersion_reticle_3.1.11.zip", "pruszko.dispersion_reticle_3.1.11.zip", "https://wgmods.net/5251/", "pruszko.dispersion_reticle");
        AddIf(ids, requests, "MAIN\\sights\\betterReticleSize", "https://modp.wgcdn.co/media/mod_files/Jak_Atackka.betterReticleSize_1.3.zip", "Jak_Atackka.betterReticleSize_1.3.zip", "https://wgmods.net/6349/", "betterReticleSize", fallbackPath: "AppFiles\\BetterReticleSize\\Jak_Atackka.betterReticleSize_1.3.wotmod");
        AddIf(ids, requests, "MAIN\\sights\\distanceMarker", "https://modp.wgcdn.co/media/mod_files/pruszko.distance_marker_2.2.4.zip", "pruszko.distance_marker_2.2.4.zip", "https://wgmods.net/6662/", "pruszko.distance_marker");
        AddIf(ids, requests, "MAIN\\info\\achievementNotification", "https://modp.wgcdn.co/media/mod_files/pruszko.achievement_notification_1.2.6.zip", "pruszko.achievement_notification_1.2.6.zip", "https://wgmods.net/7081/", "pruszko.achievement_notification");
        AddIf(ids, requests, "MAIN\\garage\\replayManager", "https://modp.wgcdn.co/media/mod_files/2.4.0.0_ReplaysManager_3.8.9.zip", "2.4.0.0_ReplaysManager_3.8.9.zip", "https://wgmods.net/22/", "ReplaysManager");
        AddIf(ids, requests, "MAIN\\garage\\battleResultUnanonymizer", "https://modp.wgcdn.co/media/mod_files/gravity.unanonymizer.2.4.1.0.1.5.zip", "gravity.unanonymizer.zip", "https://wgmods.net/7507/", "gravity.unanonymizer", fallbackPath: "AppFiles\\BattleResultUnanonymizer\\gravity.battle_result_unanonymizer.2.4.1.0.1.5.wotmod");
        AddIf(ids, requests, "MAIN\\sights\\responsiveReticle", "https://modp.wgcdn.co/media/mod_files/pruszko.responsive_reticle_1.0.11.wotmod", "pruszko.responsive_reticle_1.0.11.wotmod", "https://wgmods.net/7413/", "pruszko.responsive_reticle");
        // The trailing false, passed after three nulls, says that the mod page may not be used to
        // find the current link when the direct link fails. It is passed for the protanki pages
        // and for the direct links that have no mod page.
        AddIf(ids, requests, "MAIN\\sights\\overCross", "https://protanki.tv/ru/mods/pritsel-overcross-zayaz/download", "protanki_overcross.zip", "https://protanki.tv/ru/mods/pritsel-overcross-zayaz", "overcross", null, null, null, false);
        AddIf(ids, requests, "MAIN\\sights\\taipan", "https://protanki.tv/ru/mods/pritsel-taipan-2/download", "protanki_taipan_var1.zip", "https://protanki.tv/ru/mods/pritsel-taipan-2", "taipan", null, null, null, false);
        AddIf(ids, requests, "MAIN\\sights\\whiteSight", "https://protanki.tv/ru/mods/belyi-pritsel-wg-fest/download", "protanki_white_sight.zip", "https://protanki.tv/ru/mods/belyi-pritsel-wg-fest", "white_sight", null, null, null, false);
        AddIf(ids, requests, "MAIN\\sights\\gunmarksReticle", "https://modp.wgcdn.co/media/mod_files/gunmarks_reticle_0.2.2.5_wot2.4.1.0.zip", "gunmarks_reticle_0.2.2.5_wot2.4.1.0.zip", "https://wgmods.net/7980/", "gunmarks_reticle");
        AddIf(ids, requests, "MAIN\\info\\destroyedPosition", "https://author-two.example/raw/wotmods-public/master/permanentlydestroyed/me.kurzdor.permanentlydestroyed_1.2.8.zip", "me.kurzdor.permanentlydestroyed_1.2.8.zip", "https://author-two.example/wotmods-public/tree/master/permanentlydestroyed", "permanentlydestroyed");
        AddIf(ids, requests, "MAIN\\gfx\\outliningColors", "https://author-two.example/raw/wotmods-public/master/outliningcolors/me.kurzdor.outliningcolors_1.6.0.zip", "me.kurzdor.outliningcolors_1.6.0.zip", "https://author-two.example/wotmods-public/tree/master/outliningcolors", "outliningcolors");
        AddIf(ids, requests, "MAIN\\system\\discordPresence", "https://author-two.example/raw/wotmods-public/master/presence/me.kurzdor.presence_4.0.0.zip", "me.kurzdor.presence_4.0.0.zip", "https://author-two.example/wotmods-public/tree/master/presence", "presence");
        AddIf(ids, requests, "MAIN\\garage\\battleHits", "https://modp.wgcdn.co/media/mod_files/2.4.0.0_BattleHits_2.4.00.zip", "2.4.0.0_BattleHits_2.4.00.zip", "https://wgmods.net/5912/", "BattleHits");
        AddIf(ids, requests, "MAIN\\garage\\vehicleStatInspector", "https://modp.wgcdn.co/media/mod_files/gravity.vehicle_stat_inspector.2.4.0.1.2.0.4.zip", "gravity.vehicle_stat_inspector.2.4.0.1.2.0.4.zip", "https://wgmods.net/7875/", "gravity.vehicle_stat_inspector");
        AddIf(ids, requests, "MAIN\\garage\\oldBattleResults", "https://modp.wgcdn.co/media/mod_files/cilda.oldBattleResults_1.0.7_2FzEngc.wotmod", "cilda.oldBattleResults_1.0.7.wotmod", "https://wgmods.net/7450/", "oldBattleResults");
        AddIf(ids, requests, "MAIN\\garage\\mapHangarStudio", "https://modp.wgcdn.co/media/mod_files/gravity.map_hangar_studio.2.3.1.3.1.0.2.wotmod", "gravity.map_hangar_studio.2.3.1.3.1.0.2.wotmod", "https://wgmods.net/7863/", "map_hangar_studio");
        AddIf(ids, requests, "MAIN\\garage\\sector3Hangar", "https://modp.wgcdn.co/media/mod_files/gravity.sector3_hangar.2.4.0.0.0.1.1.wotmod", "gravity.sector3_hangar.2.4.0.0.0.1.1.wotmod", "https://wgmods.net/7821/", "sector3_hangar");
        // This entry is built by hand rather than through AddIf so that PreserveResolvedFileName
        // can be set on it.
        if (ids.Contains("MAIN\\garage\\oldHangarInterface"))
        {
            requests.Add(new DownloadRequest { Id = "MAIN\\garage\\oldHangarInterface", Url = "https://modp.wgcdn.co/media/mod_files/LegacyHangarUI_Navbar_tDNeABa.rar", FileName = "LegacyHangarUI_Navbar.rar", ModPage = "https://wgmods.net/7692/", LinkHint = "LegacyHangarUI_Navbar", PreserveResolvedFileName = true });
        }
        AddIf(ids, requests, "MAIN\\system\\spotMeter", "https://modp.wgcdn.co/media/mod_files/spotmeter-v7.0.0.wotmod", "spotmeter-v7.0.0.wotmod", "https://wgmods.net/7661/", "spotmeter");
        AddIf(ids, requests, "MAIN\\sense\\lazerok07", "https://pack-releases.example/MODSINQ/releases/download/Sense/lazerok07_new.zip", "lazerok07_new.zip", "https://pack-releases.example/MODSINQ/releases/tag/Sense", "lazerok07");
        AddIf(ids, requests, "MAIN\\gfx\\pinkSheep", "https://modp.wgcdn.co/media/mod_files/pink_sheep_KU7e2QU.wotmod", "pink_sheep.wotmod", "https://wgmods.net/7244/", "pink_sheep");
        AddIf(ids, requests, "MAIN\\gfx\\purpleTrees", "https://modp.wgcdn.co/media/mod_files/PurpleTrees_7w3dB0e.wotmod", "PurpleTrees_7w3dB0e.wotmod", "https://wgmods.net/7361/", "PurpleTrees");
        AddIf(ids, requests, "MAIN\\gfx\\skyDome\\pinkSky", "https://pack-releases.example/PINKSKY/releases/download/1/PINKSKY.wotmod", "PINKSKY.wotmod", null, null, null, null, null, false);
        AddIf(ids, requests, "MAIN\\gfx\\skyDome\\rozlom", "https://pack-releases.example/ROZLOM/releases/download/1/laststand_exact_SKY.wotmod", "laststand_exact_SKY.wotmod", null, null, null, null, null, false);
        AddIf(ids, requests, "MAIN\\gfx\\whiteTracks", "https://author-three.example/G_UA-mods/releases/download/mods_D1_17/white_tracks_wg.wotmod", "white_tracks_wg.wotmod", null, null, null, null, null, false);
        AddIf(ids, requests, "MAIN\\gfx\\whiteCorpses", "https://author-three.example/G_UA-mods/releases/download/mods_D1_18/white_corpses_wg.wotmod", "white_corpses_wg.wotmod", null, null, null, null, null, false);
        AddIf(ids, requests, "MAIN\\gfx\\skyDome\\starsSky", "https://author-three.example/G_UA-mods/releases/download/mods_I2_05/tweakerSkyStarry.wotmod", "tweakerSkyStarry.wotmod", null, null, null, null, null, false);
        AddIf(ids, requests, "MAIN\\gfx\\skyDome\\skyRain", "https://pack-releases.example/MODSINQ/releases/download/RAinyWeather/RainyWeather_no_rain.wotmod", "RainyWeather_no_rain.wotmod", "https://pack-releases.example/MODSINQ/releases/tag/RAinyWeather", "RainyWeather_no_rain", null, null, null, false);
        AddIf(ids, requests, "MAIN\\gfx\\skyDome\\wafentragerGenesis", "https://pack-releases.example/MODSINQ/releases/download/WAFENTRAGER/Waffentrager_Genesis.rar", "Waffentrager_Genesis.rar", "https://pack-releases.example/MODSINQ/releases/tag/WAFENTRAGER", "Waffentrager_Genesis");
        AddIf(ids, requests, "MAIN\\gfx\\skyDome\\nightSkyEdit", "https://modp.wgcdn.co/media/mod_files/Aslains_Night_Sky_Edit_v1.5_mLQ05Oo.rar", "Aslains_Night_Sky_Edit_v1.5.rar", "https://wgmods.net/7338/", "Aslains_Night_Sky_Edit");
        AddIf(ids, requests, "MAIN\\sights\\balCalcMod", "https://drive.google.com/uc?export=download&id=1Q4qIRFZTpeylYqmAD75QbfmKJaC0Kida", "BalCalcMod_2.3.2.zip", null, null, null, null, null, false);
        AddIf(ids, requests, "MAIN\\sights\\autoAimIndicationPlus", "https://modp.wgcdn.co/media/mod_files/Autoaim_indicator_Plus_2.0.9_2.3.1.0.zip", "Autoaim_indicator_Plus_2.0.9_2.3.1.0.zip", "https://wgmods.net/7706/", "Autoaim_indicator_Plus", null, null, null, false);
        AddIf(ids, requests, "MAIN\\sights\\dynamicFlashlight", "https://modp.wgcdn.co/media/mod_files/gravity.dynamic_flashlight.2.3.1.2.1.3.zip", "gravity.dynamic_flashlight.2.3.1.2.1.3.zip", "https://wgmods.net/7565/", "gravity.dynamic_flashlight");
        AddIf(ids, requests, "MAIN\\stats\\tomatoGG", "https://modp.wgcdn.co/media/mod_files/tomatogg_2026.08.05.1.zip", "tomatogg.zip", "https://wgmods.net/6391/", "tomatogg");
        AddIf(ids, requests, "MAIN\\info\\crucibleProgressTracker", "https://modp.wgcdn.co/media/mod_files/crusable_progress_tracker_1.0.2.wotmod", "crusable_progress_tracker_1.0.2.wotmod", "https://wgmods.net/7760/", "crusable_progress_tracker");
        AddIf(ids, requests, "MAIN\\garage\\garageProgressBar", "https://modp.wgcdn.co/media/mod_files/GarageProgressBar-Bundle_2.0.0.zip", "GarageProgressBar-Bundle_2.0.0.zip", "https://wgmods.net/7740/", "GarageProgressBar", null, null, null, false);
        AddIf(ids, requests, "MAIN\\garage\\crewSkillsPanel", "https://modp.wgcdn.co/media/mod_files/Z4imon.tank_info_in_hangar_1.4_y3oRhFN_s0oU6gf.zip", "Z4imon.tank_info_in_hangar_1.4.zip", "https://wgmods.net/7722/", "tank_info_in_hangar");
        AddIf(ids, requests, "MAIN\\sound\\voiceovers\\maklukha", "https://author-three.example/G_UA-mods/releases/download/mods_S2_01/voiceover.bnk", "voiceover.bnk", "https://author-three.example/G_UA-mods/releases/tag/mods_S2_01", "voiceover", null, null, null, false);
        AddIf(ids, requests, "MAIN\\sound\\pre24Sounds", "https://modp.wgcdn.co/media/mod_files/gravity.pre24_sounds.full.2.4.0.0.1.0.0.zip", "gravity.pre24_sounds.full.2.4.0.0.1.0.0.zip", "https://wgmods.net/7887/", "gravity.pre24_sounds.full");
        // Dynamic weather needs two files. Both requests share the same Id, so the add-on's name
        // shows for each, and skipping either one removes the id from ids and adds it to the
        // skipped set.
        if (ids.Contains("MAIN\\gfx\\skyDome\\dynamicWeather"))
        {
            requests.Add(new DownloadRequest { Id = "MAIN\\gfx\\skyDome\\dynamicWeather", Url = "https://pack-releases.example/MODSINQ/releases/download/weather/WeatherMod.wotmod", FileName = "WeatherMod.wotmod", ModPage = "https://pack-releases.example/MODSINQ/releases/tag/weather", LinkHint = "WeatherMod.wotmod" });
            requests.Add(new DownloadRequest { Id = "MAIN\\gfx\\skyDome\\dynamicWeather", Url = "https://pack-releases.example/MODSINQ/releases/download/weather/weather_packs.zip", FileName = "weather_packs.zip", ModPage = "https://pack-releases.example/MODSINQ/releases/tag/weather", LinkHint = "weather_packs.zip" });
        }
        // Clean camo HD ships as three separate parts, each with its own mod page. They share one
        // Id, so a failure on any part offers to skip the whole add-on.
        if (ids.Contains("MAIN\\gfx\\cleanCamo"))
        {
            requests.Add(new DownloadRequest { Id = "MAIN\\gfx\\cleanCamo", Url = "https://modp.wgcdn.co/media/mod_files/cleantanks.hd.part.1.910.zip", FileName = "cleantanks.hd.part.1.910.zip", ModPage = "https://wgmods.net/6997/", LinkHint = "cleantanks.hd.part.1" });
            requests.Add(new DownloadRequest { Id = "MAIN\\gfx\\cleanCamo", Url = "https://modp.wgcdn.co/media/mod_files/cleantanks.hd.part.2.910.zip", FileName = "cleantanks.hd.part.2.910.zip", ModPage = "https://wgmods.net/6996/", LinkHint = "cleantanks.hd.part.2" });
            requests.Add(new DownloadRequest { Id = "MAIN\\gfx\\cleanCamo", Url = "https://modp.wgcdn.co/media/mod_files/cleantanks.hd.part.3.910.zip", FileName = "cleantanks.hd.part.3.910.zip", ModPage = "https://wgmods.net/7687/", LinkHint = "cleantanks.hd.part.3" });
        }
        AddIf(ids, requests, "MAIN\\gfx\\cleanCamoSd", "https://modp.wgcdn.co/media/mod_files/cleantanks.sd.910.zip", "cleantanks.sd.910.zip", "https://wgmods.net/6998/", "cleantanks.sd", null, null, null, false);
        AddIf(ids, requests, "MAIN\\garage\\camoSelector", "https://modp.wgcdn.co/media/mod_files/gravity.camo_selector.2.4.1.0.3.2.2.zip", "gravity.camo_selector.2.4.1.0.3.2.2.zip", "https://wgmods.net/7711/", "gravity.camo_selector");

        // With nothing selected, the method returns before an HTTP client or any gate is created.
        if (requests.Count == 0) return;

        // The progress name is resolved once, up front. It is only set for requests whose id is in
        // selectedById, which is why requests for ids missing from that map keep no ComponentName.
        foreach (var request in requests)
        {
            if (selectedById.TryGetValue(request.Id, out var component))
            {
                // The clean name is used when it is present; otherwise the name comes from
                // GetProgressName. AskToSkipAsync follows the same rule, so the prompt and the
                // progress line show the same name.
                request.ComponentName = string.IsNullOrWhiteSpace(component.CleanName)
                    ? GetProgressName(component)
                    : component.CleanName;
            }
        }

        // One client is shared by every parallel download and disposed only after Task.WhenAll
        // finishes, so no transfer can outlive it.
        using var http = CreateDownloadHttpClient();
        // This gate caps concurrent transfers at three. Every request's task is started at once by
        // Select, but each waits here before doing any work.
        using var downloadGate = new SemaphoreSlim(3);
        // This gate allows one prompt at a time. When several downloads fail together, the user is
        // asked about them one after another rather than in overlapping dialogs.
        using var promptGate = new SemaphoreSlim(1);
        await Task.WhenAll(requests.Select(async request =>
        {
            // If ct is cancelled while a task is waiting here, WaitAsync throws before the try
            // block is entered. The finally that releases the gate is then never reached, which is
            // correct because the gate was never taken.
            await downloadGate.WaitAsync(ct);
            try
            {
                // A request is dropped here if its id was skipped earlier, for example by an
                // answer to a previous failure that shared the id, such as another part of the
                // same multi-file add-on. Reading the set under the lock keeps this check
                // consistent with writes made from other failing tasks.
                lock (_skippedIds)
                {
                    // Returning from inside try still runs the finally, so the download slot is
                    // always given back.
                    if (_skippedIds.Contains(request.Id)) return;
                }
                _progress.Report((15, LanguageService.T($"Завантаження моду: {GetRequestDisplayName(request)} · {request.FileName}...", $"Downloading mod: {GetRequestDisplayName(request)} · {request.FileName}...")));
                // Progress runs from 15 to 33 during this phase. The file is saved in tempDir
                // under request.FileName; requests with the same FileName would write to the same
                // path.
                await DownloadFileWithRetriesAsync(http, request, Path.Combine(tempDir, request.FileName), 15, 33, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The download slot is still held while the user answers, so at most two other
                // transfers keep running while a prompt is open.
                await promptGate.WaitAsync(ct);
                try
                {
                    // Another part of the same add-on may have been skipped while this one waited
                    // for the prompt; that answer stands for this part too.
                    lock (_skippedIds)
                    {
                        if (_skippedIds.Contains(request.Id)) return;
                    }
                    // An id with no entry in selectedById is never offered as a skip, so its
                    // failure always ends up in the throw below.
                    bool shouldSkip = selectedById.TryGetValue(request.Id, out var component)
                        && await AskToSkipAsync(component, LanguageService.T("Завантаження", "Downloading"), ex, request.FileName, ct);
                    if (shouldSkip)
                    {
                        // A grouped request, the tweaker archive, removes every module it covers.
                        // Any other request removes only its own id.
                        IReadOnlyCollection<string> groupIds = request.GroupIds ?? new[] { request.Id };
                        // ids is a plain HashSet shared by every task, and other failure handlers
                        // may change it at the same moment, so each change is made under a lock.
                        lock (ids)
                        {
                            foreach (var groupId in groupIds) ids.Remove(groupId);
                        }
                        lock (_skippedIds)
                        {
                            foreach (var groupId in groupIds) _skippedIds.Add(groupId);
                        }
                        // A skipped add-on ends its task normally, so Task.WhenAll does not fault
                        // because of it.
                        return;
                    }
                }
                finally
                {
                    // The prompt gate is released before the throw below, so another failing task
                    // can ask its own question while this exception spreads.
                    promptGate.Release();
                }
                // The error is rethrown as a component error tagged with the add-on id and file
                // name. Task.WhenAll then faults, but only after every other task has finished or
                // failed.
                throw CreateComponentException(request.Id, LanguageService.T("Завантаження", "Downloading"), request.FileName, ex);
            }
            finally
            {
                downloadGate.Release();
            }
        }));
    }

    /// <summary>
    /// Asks the user whether a failing add-on should be skipped. It returns false, meaning do not
    /// skip, when no prompt handler is set.
    /// </summary>
    private async Task<bool> AskToSkipAsync(ModComponent component, string step, Exception error, string fileName, CancellationToken ct)
    {
        if (ConfirmSkipModAsync is null) return false;
        // Cancellation is checked before any dialog is shown, so a cancelled install never asks
        // the question. ct is not passed to the handler itself.
        ct.ThrowIfCancellationRequested();
        string name = string.IsNullOrWhiteSpace(component.CleanName) ? GetProgressName(component) : component.CleanName;
        var shouldSkip = await ConfirmSkipModAsync(new InstallErrorContext
        {
            ComponentId = component.Id,
            ComponentName = name,
            Step = step,
            FileName = fileName,
            ErrorMessage = error.Message
        });
        // The component's own id is recorded here. In DownloadSelectedFiles the caller also
        // records the ids of the whole group; adding the same id twice to the set does nothing.
        if (shouldSkip)
        {
            lock (_skippedIds) _skippedIds.Add(component.Id);
            // Progress is reported at 50 rather than the download range of 15 to 33. This may make
            // the progress bar jump forward for a moment.
            _progress.Report((50, LanguageService.T(
                "Пропущено мод: " + name + ". Продовжую встановлення...",
                "Skipped mod: " + name + ". Continuing installation...")));
        }
        return shouldSkip;
    }

    /// <summary>
    /// When this environment variable holds a base URL, every download (direct link, mod page and
    /// the link found on it) is fetched from that base followed by the original host, path and
    /// query, for example "http://127.0.0.1:5000/" + "wgmods.net/50/". Nothing else changes.
    /// </summary>
    public const string DownloadBaseVariable = "ZALVAVEL_DOWNLOAD_BASE";

    // App.OnStartup starts in uninstall or log-collection mode under these executable names, so
    // the running executable is copied into the pack folder under both.
    private const string UninstallerFileName = "Uninstall_DalreNix.exe";
    private const string LogCollectorFileName = "Create WELNEVEX Logs.exe";

    private const int DownloadAttempts = 3;

    /// <summary>
    /// Tweaker component id -> module file name under WG/mods/ in the shared archive, one entry
    /// per id that InstallingPage.CreateSelectedTweakerComponents creates. The real module file
    /// names are not in the code, so each name is derived from the last segment of its id.
    /// </summary>
    private static readonly Dictionary<string, string> ProTankiTweakerModules = new[]
    {
        "exhaustSmoke", "deadTankSmoke", "shellExplosion", "armorHit", "tankDestruction",
        "reducedGraphics", "objectHit", "clouds", "skyFog"
    }.ToDictionary(name => "MAIN\\gfx\\tweaker\\" + name, name => name + ".wotmod", StringComparer.OrdinalIgnoreCase);

    private const string ProTankiTweakerArchive = "protanki_wot_tweaker.zip";

    private readonly string _extractedDir;
    private readonly IProgress<(int percent, string status)> _progress;
    private readonly HashSet<string> _skippedIds = new(StringComparer.OrdinalIgnoreCase);
    // Ids whose download failed while their bundled copy exists: their FallbackOnly rules supply
    // the file instead of the download step.
    private readonly HashSet<string> _fallbackIds = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, ModComponent> _selectedById = new(StringComparer.OrdinalIgnoreCase);

    public InstallerService(string extractedDir, IProgress<(int percent, string status)> progress)
    {
        _extractedDir = extractedDir;
        _progress = progress;
    }

    /// <summary>
    /// Asked when a download fails and no bundled copy exists; true skips the add-on, false stops
    /// the install.
    /// </summary>
    public Func<InstallErrorContext, Task<bool>>? ConfirmSkipModAsync { get; init; }

    public InstallSummary? LastInstallSummary { get; private set; }

    public sealed class InstallSummary
    {
        public List<string> InstalledModNames { get; } = new();
        public List<string> UpdatedModNames { get; } = new();
        public List<string> SkippedModNames { get; } = new();
    }

    public sealed class InstallErrorContext
    {
        public string ComponentId { get; init; } = "";
        public string ComponentName { get; init; } = "";
        public string Step { get; init; } = "";
        public string? FileName { get; init; }
        public string ErrorMessage { get; init; } = "";
    }

    /// <summary>
    /// An add-on failed; the inner exception is kept and its message is OriginalErrorMessage.
    /// </summary>
    public sealed class ComponentInstallException : Exception
    {
        public ComponentInstallException(string componentName, string message, Exception inner)
            : base(message, inner)
        {
            ComponentName = componentName;
            OriginalErrorMessage = inner.Message;
        }

        public string ComponentName { get; }
        public string OriginalErrorMessage { get; }
    }

    private sealed class DownloadRequest
    {
        public string Id { get; set; } = "";
        public string Url { get; set; } = "";
        public string FileName { get; set; } = "";
        public string? ModPage { get; set; }
        // A part of the current file's link on the mod page, used to pick that link.
        public string? LinkHint { get; set; }
        // A second direct link, tried after the first one's retries fail.
        public string? MirrorUrl { get; set; }
        // Every add-on id this one file serves; a skip removes all of them.
        public IReadOnlyCollection<string>? GroupIds { get; set; }
        // The bundled copy under the extracted folder used when the download fails.
        public string? FallbackPath { get; set; }
        public bool UseModPageLookup { get; set; } = true;
        // Saves the file under the name the server gives (or the last link segment) instead of
        // FileName.
        public bool PreserveResolvedFileName { get; set; }
        public string? ComponentName { get; set; }
    }

    /// <summary>
    /// Adds a request only when id is selected. useModPageLookup says whether the mod page may be
    /// used to find the current link when the direct link fails.
    /// </summary>
    private static void AddIf(
        HashSet<string> ids, List<DownloadRequest> requests, string id, string url, string fileName,
        string? modPage = null, string? linkHint = null, string? mirrorUrl = null,
        IReadOnlyCollection<string>? groupIds = null, string? fallbackPath = null, bool useModPageLookup = true)
    {
        if (!ids.Contains(id)) return;
        requests.Add(new DownloadRequest
        {
            Id = id, Url = url, FileName = fileName, ModPage = modPage, LinkHint = linkHint,
            MirrorUrl = mirrorUrl, GroupIds = groupIds, FallbackPath = fallbackPath, UseModPageLookup = useModPageLookup
        });
    }

    /// <summary>
    /// Runs the whole install off the calling thread: clean-ups, downloads, bundled files,
    /// downloaded add-ons, config edits, saved state and summary. Cancellation stops between steps.
    /// </summary>
    public async Task InstallAsync(
        WotClient client, List<ModComponent> selected, IReadOnlyCollection<PmodFunctionOption> pmodFunctions,
        bool cleanMods, bool cleanCache, bool deleteReplays, bool deleteUpdates, bool deleteOldModVersions,
        bool resetSettings, bool rememberSelectedMods, string? presetName, CancellationToken ct)
    {
        await Task.Run(async () =>
        {
            lock (_skippedIds) _skippedIds.Clear();
            lock (_fallbackIds) _fallbackIds.Clear();
            _selectedById = selected.GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var ids = new HashSet<string>(_selectedById.Keys, StringComparer.OrdinalIgnoreCase);
            var installedPaths = new List<string>();
            var summary = new InstallSummary();

            _progress.Report((2, LanguageService.T("Підготовка папок гри...", "Preparing game folders...")));
            CleanBeforeInstall(client, cleanMods, cleanCache, deleteReplays, deleteUpdates, deleteOldModVersions, resetSettings);
            Directory.CreateDirectory(client.ModsFolder);
            Directory.CreateDirectory(client.ResModsFolder);
            ct.ThrowIfCancellationRequested();

            var tempDir = Path.Combine(Path.GetTempPath(), "DALRENIX_DL_" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(tempDir);
            List<ModComponent> installed;
            try
            {
                await DownloadSelectedFiles(ids, _selectedById, tempDir, ct);
                ct.ThrowIfCancellationRequested();

                installed = selected.Where(c => !_skippedIds.Contains(c.Id)).ToList();
                CopyBundledFiles(installed, client, installedPaths, summary, ct);
                ct.ThrowIfCancellationRequested();

                // Add-ons that fell back to their bundled copy got their file in the step above,
                // so their download step is left out.
                InstallDownloadedFiles(new HashSet<string>(ids.Except(_fallbackIds), StringComparer.OrdinalIgnoreCase), tempDir, client, installedPaths);
                ct.ThrowIfCancellationRequested();

                _progress.Report((90, LanguageService.T("Налаштування PMOD...", "Configuring PMOD...")));
                ApplyPostInstallLogic(ids, client, installedPaths);
                ApplySelectedPmodFunctions(pmodFunctions, client);
            }
            finally
            {
                SafeDeleteDir(tempDir);
            }
            ct.ThrowIfCancellationRequested();

            _progress.Report((95, LanguageService.T("Збереження стану встановлення...", "Saving installation state...")));
            InstallerMemoryService.SaveState(client, installed, presetName ?? "", cleanMods, cleanCache, deleteReplays,
                deleteUpdates, deleteOldModVersions, installedPaths, pmodFunctions.Select(option => option.Id));
            if (rememberSelectedMods)
                InstallerMemoryService.SaveRememberedComponents(selected);
            else
                InstallerMemoryService.ClearRememberedComponents();
            InstallerMemoryService.AppendInstallLog(client, installed, presetName ?? "");
            CopyPackTools(client);

            summary.InstalledModNames.AddRange(installed.Select(c => GetComponentName(c.Id)));
            summary.SkippedModNames.AddRange(_skippedIds.Select(GetComponentName));
            LastInstallSummary = summary;
            _progress.Report((100, LanguageService.T("Встановлення завершено.", "Installation complete.")));
        }, ct);
    }

    /// <summary>
    /// The pre-install clean-ups of SelectDirPage, each only when its flag is set. Files that are
    /// in use are left where they are.
    /// </summary>
    private static void CleanBeforeInstall(WotClient client, bool cleanMods, bool cleanCache, bool deleteReplays,
        bool deleteUpdates, bool deleteOldModVersions, bool resetSettings)
    {
        if (cleanMods)
        {
            foreach (var folder in new[] { client.ModsFolder, client.ResModsFolder }.Where(Directory.Exists))
            {
                foreach (var dir in Directory.GetDirectories(folder)) SafeDeleteDir(dir);
                foreach (var file in Directory.GetFiles(folder)) SafeDeleteFile(file);
            }
        }

        // The game keeps its settings and caches in the user's roaming AppData.
        var settingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Wargaming.net", "WorldOfTanks");
        if (cleanCache)
        {
            // The caches are the folders there; preferences.xml and the other files stay.
            if (Directory.Exists(settingsFolder))
                foreach (var cacheFolder in Directory.GetDirectories(settingsFolder)) SafeDeleteDir(cacheFolder);
            SafeDeleteFile(Path.Combine(client.Path, "game.log"));
        }

        if (resetSettings)
            SafeDeleteFile(Path.Combine(settingsFolder, "preferences.xml"));

        if (deleteUpdates)
        {
            var updates = Path.Combine(client.Path, "updates");
            SafeDeleteDir(updates);
            Directory.CreateDirectory(updates);
        }

        if (deleteOldModVersions && Version.TryParse(client.Version, out var current))
        {
            foreach (var root in new[] { client.ModsRoot, client.ResModsRoot }.Where(Directory.Exists))
                foreach (var dir in Directory.GetDirectories(root))
                    if (Version.TryParse(Path.GetFileName(dir), out var version) && version < current)
                        SafeDeleteDir(dir);
        }

        if (deleteReplays)
        {
            var replays = Path.Combine(client.Path, "replays");
            if (Directory.Exists(replays))
                foreach (var file in Directory.GetFiles(replays, "*", SearchOption.AllDirectories)) SafeDeleteFile(file);
        }
    }

    /// <summary>
    /// Copies each component's FilesToCopy from the extracted folder. The entry names are the files'
    /// paths relative to that folder, so ResourceExtractor.MatchesRule picks the same files here as
    /// during extraction. A FallbackOnly rule is used only when the component's download fell back
    /// to its bundled copy.
    /// </summary>
    private void CopyBundledFiles(List<ModComponent> components, WotClient client, List<string> installedPaths,
        InstallSummary summary, CancellationToken ct)
    {
        var entries = Directory.Exists(_extractedDir)
            ? Directory.GetFiles(_extractedDir, "*", SearchOption.AllDirectories)
                .Select(path => (Name: Path.GetRelativePath(_extractedDir, path).Replace('\\', '/'), Path: path))
                .ToList()
            : new List<(string Name, string Path)>();
        var withFiles = components.Where(c => c.FilesToCopy.Count > 0).ToList();
        for (int i = 0; i < withFiles.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var component = withFiles[i];
            var name = GetComponentName(component.Id);
            _progress.Report((34 + i * 48 / withFiles.Count, LanguageService.T("Копіювання моду: " + name + "...", "Copying mod: " + name + "...")));
            try
            {
                bool updated = false;
                foreach (var rule in component.FilesToCopy.Where(r => !r.FallbackOnly || _fallbackIds.Contains(component.Id)))
                {
                    var source = rule.SourceFolder.Replace('\\', '/').Trim('/');
                    var destinationRoot = GetRuleDestination(client, rule.DestSubfolder);
                    foreach (var entry in entries.Where(e => ResourceExtractor.MatchesRule(e.Name, rule)))
                    {
                        // A wildcard keeps the path below the mask's folder, a plain file keeps its
                        // name, and a plain folder keeps the path below itself.
                        var baseDir = source.Contains('*') || entry.Name.Equals(source, StringComparison.OrdinalIgnoreCase)
                            ? (Path.GetDirectoryName(source) ?? "").Replace('\\', '/')
                            : source;
                        var relative = baseDir.Length == 0 ? entry.Name : entry.Name[(baseDir.Length + 1)..];
                        var destination = Path.GetFullPath(Path.Combine(destinationRoot, relative));
                        if (!IsWithinRoot(client.Path, destination))
                            throw new InvalidDataException("Bundled file points outside the game folder: " + entry.Name);
                        updated |= File.Exists(destination) && !File.ReadAllBytes(destination).AsSpan().SequenceEqual(File.ReadAllBytes(entry.Path));
                        CopyFileIfExists(entry.Path, destination, client, installedPaths);
                    }
                }
                if (updated) summary.UpdatedModNames.Add(name);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw CreateComponentException(component.Id, LanguageService.T("Копіювання", "Copying"), null, ex);
            }
        }
    }

    /// <summary>
    /// "MODS\..." lands in the versioned mods folder, "RESMODS\..." in the versioned res_mods
    /// folder, anything else (such as "mods\configs\pmod") under the client root. The prefixes are
    /// matched in capitals only, which keeps "mods\configs" at the root.
    /// </summary>
    private static string GetRuleDestination(WotClient client, string destSubfolder)
    {
        foreach (var (prefix, root) in new[] { ("MODS\\", client.ModsFolder), ("RESMODS\\", client.ResModsFolder) })
            if (destSubfolder.StartsWith(prefix, StringComparison.Ordinal))
                return Path.Combine(root, destSubfolder[prefix.Length..].Replace('\\', Path.DirectorySeparatorChar));
        return Path.Combine(client.Path, destSubfolder.Replace('\\', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// PMOD functions without the MAIN\ prefix: each switches "enable" on in its own config, and
    /// noFlashBang and noShockWave also set their key in cameraOptions.json.
    /// </summary>
    private static void ApplySelectedPmodFunctions(IEnumerable<PmodFunctionOption> options, WotClient client)
    {
        var pmodDirectory = Path.Combine(client.Path, "mods", "configs", "pmod");
        foreach (var option in options.Where(o => !o.Id.StartsWith("MAIN\\", StringComparison.OrdinalIgnoreCase)))
        {
            bool cameraKey = option.Id is "noFlashBang" or "noShockWave";
            var file = Path.Combine(pmodDirectory, (cameraKey ? "cameraOptions" : option.Id) + ".json");
            SetTopLevelBoolean(file, "enable", true);
            if (cameraKey) SetTopLevelBoolean(file, option.Id, true);
        }
    }

    /// <summary>
    /// Copies the running executable into the pack folder as the uninstaller and the log collector.
    /// </summary>
    private static void CopyPackTools(WotClient client)
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) return;
        var packFolder = InstallerMemoryService.GetMemoryFolder(client);
        Directory.CreateDirectory(packFolder);
        foreach (var name in new[] { UninstallerFileName, LogCollectorFileName })
        {
            var target = Path.Combine(packFolder, name);
            // An installer started from the pack folder itself cannot overwrite its own file.
            if (!string.Equals(Path.GetFullPath(executable), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Copy(executable, target, true);
        }
    }

    private static HttpClient CreateDownloadHttpClient()
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(20)
        })
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("WELNEVEX-Pack-Installer/7.3");
        return http;
    }

    /// <summary>
    /// Tries the direct link, then the mirror, each up to three times; then, where allowed, the
    /// current link found on the mod page. When all fail and the request's bundled copy exists,
    /// the add-on falls back to it without an error; otherwise the last error is thrown.
    /// </summary>
    private async Task DownloadFileWithRetriesAsync(HttpClient http, DownloadRequest request, string destination,
        int progressFrom, int progressTo, CancellationToken ct)
    {
        Exception? lastError = null;

        async Task<bool> TryWithRetriesAsync(string url)
        {
            for (int attempt = 1; attempt <= DownloadAttempts; attempt++)
            {
                try
                {
                    await DownloadOnceAsync(http, request, url, destination, progressFrom, progressTo, ct);
                    return true;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    lastError = ex;
                    if (attempt < DownloadAttempts) await Task.Delay(500 * attempt, ct);
                }
            }
            return false;
        }

        foreach (var url in new[] { request.Url, request.MirrorUrl })
            if (!string.IsNullOrWhiteSpace(url) && await TryWithRetriesAsync(url)) return;

        if (request.UseModPageLookup && !string.IsNullOrWhiteSpace(request.ModPage) && !string.IsNullOrWhiteSpace(request.LinkHint))
        {
            string? link = null;
            try
            {
                link = await FindLinkOnModPageAsync(http, request.ModPage, request.LinkHint, Path.GetExtension(request.FileName), ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                lastError = ex;
            }
            if (link != null && await TryWithRetriesAsync(link)) return;
        }

        if (!string.IsNullOrWhiteSpace(request.FallbackPath)
            && File.Exists(Path.Combine(_extractedDir, request.FallbackPath.Replace('\\', Path.DirectorySeparatorChar))))
        {
            lock (_fallbackIds) _fallbackIds.Add(request.Id);
            _progress.Report((progressTo, LanguageService.T(
                $"Завантаження моду: {GetRequestDisplayName(request)} · використано копію з інсталятора",
                $"Downloading mod: {GetRequestDisplayName(request)} · using the bundled copy")));
            return;
        }

        throw lastError ?? new HttpRequestException("Download failed: " + request.FileName);
    }

    private async Task DownloadOnceAsync(HttpClient http, DownloadRequest request, string url, string destination,
        int progressFrom, int progressTo, CancellationToken ct)
    {
        using var response = await http.GetAsync(MapDownloadUrl(url), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        if (request.PreserveResolvedFileName)
        {
            var disposition = response.Content.Headers.ContentDisposition;
            // The server's file name, else the last segment of the address the redirects ended at.
            var finalUri = response.RequestMessage?.RequestUri ?? new Uri(url);
            var resolved = (disposition?.FileNameStar ?? disposition?.FileName
                ?? Uri.UnescapeDataString(Path.GetFileName(finalUri.AbsolutePath))).Trim('"', ' ');
            if (!string.IsNullOrWhiteSpace(resolved) && resolved.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                destination = Path.Combine(Path.GetDirectoryName(destination)!, resolved);
        }

        var partPath = destination + ".part";
        var total = response.Content.Headers.ContentLength ?? 0;
        var status = LanguageService.T(
            $"Завантаження моду: {GetRequestDisplayName(request)} · {Path.GetFileName(destination)}...",
            $"Downloading mod: {GetRequestDisplayName(request)} · {Path.GetFileName(destination)}...");
        await using (var input = await response.Content.ReadAsStreamAsync(ct))
        await using (var output = File.Create(partPath))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read, lastPercent = progressFrom;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                int percent = total > 0 ? progressFrom + (int)((progressTo - progressFrom) * Math.Min(received, total) / total) : progressFrom;
                if (percent == lastPercent) continue;
                lastPercent = percent;
                _progress.Report((percent, status));
            }
        }

        // A .zip or .wotmod that does not open as an archive (an error page, a cut transfer)
        // counts as a failed attempt.
        var extension = Path.GetExtension(destination);
        if ((extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) || extension.Equals(".wotmod", StringComparison.OrdinalIgnoreCase))
            && !IsValidZipFile(partPath))
        {
            SafeDeleteFile(partPath);
            throw new InvalidDataException(LanguageService.T(
                "Завантажений файл пошкоджений: " + Path.GetFileName(destination),
                "The downloaded file is damaged: " + Path.GetFileName(destination)));
        }
        File.Move(partPath, destination, true);
    }

    /// <summary>
    /// Reads the mod page and returns the first link that contains linkHint and ends with the
    /// file's extension, resolved against the page address; null when none does.
    /// </summary>
    private static async Task<string?> FindLinkOnModPageAsync(HttpClient http, string pageUrl, string linkHint, string extension, CancellationToken ct)
    {
        var html = await http.GetStringAsync(MapDownloadUrl(pageUrl), ct);
        foreach (Match match in Regex.Matches(html, "href\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase))
        {
            if (Uri.TryCreate(new Uri(pageUrl), WebUtility.HtmlDecode(match.Groups[1].Value), out var link)
                && link.AbsolutePath.Contains(linkHint, StringComparison.OrdinalIgnoreCase)
                && link.AbsolutePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                return link.ToString();
        }
        return null;
    }

    private static string MapDownloadUrl(string url)
    {
        var baseUrl = Environment.GetEnvironmentVariable(DownloadBaseVariable);
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
        return baseUrl.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
    }

    private string GetRequestDisplayName(DownloadRequest request)
        => string.IsNullOrWhiteSpace(request.ComponentName) ? GetComponentName(request.Id) : request.ComponentName;

    /// <summary>
    /// The name shown for a component whose clean name is empty: the last segment of its id.
    /// </summary>
    private static string GetProgressName(ModComponent component)
    {
        var segment = component.Id[(component.Id.LastIndexOf('\\') + 1)..];
        return segment.Length > 0 ? segment : component.Id;
    }

    private string GetComponentName(string id)
    {
        var component = _selectedById.GetValueOrDefault(id) ?? new ModComponent { Id = id };
        return string.IsNullOrWhiteSpace(component.CleanName) ? GetProgressName(component) : component.CleanName;
    }

    private ComponentInstallException CreateComponentException(string id, string step, string? fileName, Exception error)
    {
        var name = GetComponentName(id);
        var detail = string.IsNullOrWhiteSpace(fileName) ? "" : " · " + fileName;
        return new ComponentInstallException(name, $"{step} · {name}{detail}: {error.Message}", error);
    }

    /// <summary>
    /// The first dotted number in the file name, e.g. 2.1.6 for "aslain.modmenu_2.1.06.wotmod";
    /// 0.0 when there is none.
    /// </summary>
    private static Version GetDownloadVersion(string path)
    {
        var match = Regex.Match(Path.GetFileNameWithoutExtension(path), @"\d+(?:\.\d+)+");
        return match.Success && Version.TryParse(string.Join('.', match.Value.Split('.').Take(4)), out var version)
            ? version
            : new Version(0, 0);
    }

    private static void CopyFileIfExists(string source, string destination, WotClient client, List<string> installedPaths)
    {
        if (!File.Exists(source)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, true);
        RecordInstalledPath(client, destination, installedPaths);
    }

    /// <summary>
    /// Every entry is checked before anything is written, so an archive with an entry pointing
    /// outside targetDir is refused whole.
    /// </summary>
    private static void ExtractZipSafe(string zipPath, string targetDir, WotClient client, List<string> installedPaths)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var files = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name))
            .Select(e => (Entry: e, Path: Path.GetFullPath(Path.Combine(targetDir, e.FullName))))
            .ToList();
        if (files.Any(file => !IsWithinRoot(targetDir, file.Path)))
            throw new InvalidDataException("Archive entry points outside the target folder: " + Path.GetFileName(zipPath));
        foreach (var (entry, destination) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, true);
            RecordInstalledPath(client, destination, installedPaths);
        }
    }

    /// <summary>
    /// Unpacks with the system tar (bsdtar on Windows, which reads zip, 7z and rar). The listing is
    /// checked first, so an archive with an entry pointing outside targetDir is refused whole; a
    /// non-zero exit fails.
    /// </summary>
    private static void ExtractArchiveWithTarSafe(string archivePath, string targetDir)
    {
        var entries = RunTar("-tf", archivePath).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (entries.Any(entry => !IsWithinRoot(targetDir, Path.GetFullPath(Path.Combine(targetDir, entry)))))
            throw new InvalidDataException("Archive entry points outside the target folder: " + Path.GetFileName(archivePath));
        RunTar("-xf", archivePath, "-C", targetDir);
    }

    private static string RunTar(params string[] arguments)
    {
        var info = new ProcessStartInfo("tar")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("tar could not be started.");
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidDataException($"tar exited with code {process.ExitCode}: {error.Result.Trim()}");
        return output;
    }

    private static void SafeDeleteDir(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch
        {
            // A folder in use stays; the step goes on.
        }
    }

    private static void SafeDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // A file in use stays; the step goes on.
        }
    }

    /// <summary>
    /// True when path is root itself or lies below it. The separator added to root keeps a sibling
    /// folder that shares its name as a prefix outside.
    /// </summary>
    private static bool IsWithinRoot(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
            || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsValidZipFile(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            // Reading the entry list makes a damaged central directory throw here.
            return zip.Entries.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Records a written file relative to the client root, as InstallAndVerify and the uninstall
    /// read it.
    /// </summary>
    private static void RecordInstalledPath(WotClient client, string path, List<string> installedPaths)
        => installedPaths.Add(Path.GetRelativePath(client.Path, Path.GetFullPath(path)));

    /// <summary>
    /// Sets a key of the config's outer object to true or false; the rest of the file stays as it
    /// is. A missing file is left alone.
    /// </summary>
    private static void SetTopLevelBoolean(string file, string key, bool value)
        => EditJsonProperty(file, text => text.IndexOf('{'), key, value ? "true" : "false");

    /// <summary>
    /// Sets a key of the object that follows the quoted section key (e.g. "\"teamHealth\""), so
    /// the section's "enable" is not the outer one. A missing file or section is left alone.
    /// </summary>
    private static void SetPropertyAfter(string file, string sectionKey, string key, string valueLiteral)
        => EditJsonProperty(file, text =>
        {
            var at = text.IndexOf(sectionKey, StringComparison.Ordinal);
            if (at < 0) return -1;
            var next = at + sectionKey.Length;
            while (next < text.Length && (char.IsWhiteSpace(text[next]) || text[next] == ':')) next++;
            return next < text.Length && text[next] == '{' ? next : -1;
        }, key, valueLiteral);

    /// <summary>
    /// Replaces the value of key among the direct members of the object opening at the index
    /// findObject returns, or adds the member at the object's start when it is missing.
    /// </summary>
    private static void EditJsonProperty(string file, Func<string, int> findObject, string key, string valueLiteral)
    {
        if (!File.Exists(file)) return;
        var text = File.ReadAllText(file);
        var objectStart = findObject(text);
        if (objectStart < 0) return;

        var (valueStart, valueEnd) = FindJsonValue(text, objectStart, key);
        string edited;
        if (valueStart >= 0)
        {
            edited = text[..valueStart] + valueLiteral + text[valueEnd..];
        }
        else
        {
            var next = objectStart + 1;
            while (next < text.Length && char.IsWhiteSpace(text[next])) next++;
            var separator = next < text.Length && text[next] == '}' ? "" : ",";
            edited = text[..(objectStart + 1)] + $"\n    \"{key}\": {valueLiteral}{separator}" + text[(objectStart + 1)..];
        }
        if (edited != text)
            File.WriteAllText(file, edited, new UTF8Encoding(false));
    }

    /// <summary>
    /// Scans the object opening at objectStart (strings and // or /* */ comments skipped) for key
    /// at its own level and returns where its value starts and ends; (-1, -1) when it is absent.
    /// </summary>
    private static (int Start, int End) FindJsonValue(string text, int objectStart, string key)
    {
        int SkipString(int quote)
        {
            int i = quote + 1;
            while (i < text.Length && text[i] != '"') i += text[i] == '\\' ? 2 : 1;
            return Math.Min(i, text.Length - 1);
        }

        int SkipSpace(int i)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            return i;
        }

        int depth = 0;
        for (int i = objectStart + 1; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '/' && i + 1 < text.Length && text[i + 1] is '/' or '*')
            {
                var end = text[i + 1] == '/' ? text.IndexOf('\n', i) : text.IndexOf("*/", i + 2, StringComparison.Ordinal) + 1;
                i = end <= 0 ? text.Length : end;
            }
            else if (ch == '"')
            {
                int close = SkipString(i);
                int colon = SkipSpace(close + 1);
                if (depth == 0 && colon < text.Length && text[colon] == ':' && text[(i + 1)..close] == key)
                {
                    int start = SkipSpace(colon + 1);
                    int end = start < text.Length && text[start] == '"' ? SkipString(start) + 1 : start;
                    while (end < text.Length && !",}]/".Contains(text[end]) && !char.IsWhiteSpace(text[end])) end++;
                    return (start, end);
                }
                i = close;
            }
            else if (ch is '{' or '[')
            {
                depth++;
            }
            else if (ch is '}' or ']')
            {
                if (depth == 0) return (-1, -1);
                depth--;
            }
        }
        return (-1, -1);
    }

    /// <summary>
    /// The PMOD skin of the selected choose-one variant under MAIN\PMOD\teamHealth. The real skin
    /// names are not in the code, so the name is the variant's last id segment (e.g. "locastan").
    /// variant6 is drawn by its own add-on (the custom HP bar), so it picks no PMOD skin and PMOD's
    /// team health stays off.
    /// </summary>
    private static string? GetSelectedTeamHealthSkin(HashSet<string> ids)
    {
        const string prefix = "MAIN\\PMOD\\teamHealth\\";
        var variant = ids.FirstOrDefault(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !id.Equals(prefix + "variant6", StringComparison.OrdinalIgnoreCase));
        return variant?[prefix.Length..];
    }

    /// <summary>
    /// The players' health variants (panelHP, hpe) draw their own HP bars beside the names, so
    /// PMOD's players' health is switched off when one of them is selected.
    /// </summary>
    private static void DisablePmodPlayersHealthForExternalMods(HashSet<string> ids, WotClient client)
    {
        if (!ids.Contains("MAIN\\stats\\panelHP") && !ids.Contains("MAIN\\stats\\hpe")) return;
        SetPropertyAfter(Path.Combine(client.Path, "mods", "configs", "pmod", "battleGui.json"), "\"playersHealth\"", "enable", "false");
    }

    /// <summary>
    /// Removes the files the last install at that client recorded, then the folders this left
    /// empty (never the client root, mods or res_mods themselves), the saved state and the
    /// remembered selection. False when there is no saved install there.
    /// </summary>
    public static bool UninstallByPath(string clientPath, IProgress<(int Percent, string Status)> progress)
    {
        var client = WotFinder.DetectClient(clientPath);
        if (client == null) return false;
        var files = InstallerMemoryService.GetInstalledFilePaths(client);
        if (files.Count == 0) return false;

        var root = Path.GetFullPath(client.Path);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < files.Count; i++)
        {
            var path = Path.GetFullPath(Path.Combine(root, files[i]));
            if (!IsWithinRoot(root, path)) continue;
            progress.Report((i * 90 / files.Count, LanguageService.T("Видалення: " + files[i], "Removing: " + files[i])));
            SafeDeleteFile(path);
            folders.Add(Path.GetDirectoryName(path)!);
        }

        var kept = new[] { root, client.ModsRoot, client.ResModsRoot }
            .Select(path => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Deepest folders first, each walked upwards while it is empty.
        foreach (var folder in folders.OrderByDescending(folder => folder.Length))
        {
            for (var dir = folder;
                 IsWithinRoot(root, dir) && !kept.Contains(dir) && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any();
                 dir = Path.GetDirectoryName(dir)!)
                SafeDeleteDir(dir);
        }

        InstallerMemoryService.DeleteState(client);
        InstallerMemoryService.ClearRememberedComponents();
        progress.Report((100, LanguageService.T("Видалення завершено.", "Uninstall complete.")));
        return true;
    }

    /// <summary>
    /// After this process exits, removes the client's pack folder, which holds the running
    /// uninstaller: a detached Windows shell waits a few seconds, then deletes it.
    /// </summary>
    public static void ScheduleUninstallerCleanup(string clientPath)
    {
        if (!OperatingSystem.IsWindows()) return;
        var packFolder = Path.GetFullPath(InstallerMemoryService.GetMemoryFolder(new WotClient { Path = clientPath }));
        if (!Directory.Exists(packFolder)) return;
        try
        {
            Process.Start(new ProcessStartInfo("cmd.exe")
            {
                Arguments = $"/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"{packFolder}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                // The shell must not sit in the folder it deletes.
                WorkingDirectory = Path.GetTempPath()
            });
        }
        catch
        {
            // The pack folder then stays; the uninstall itself is done.
        }
    }
}
