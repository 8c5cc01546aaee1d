using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Buffers.Text;
using System.Net.Http.Headers;
using Microsoft.Win32;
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
                WgModsPage = "https://protanki.eu/en/mods/wot-tweaker/download",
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
        // The trailing false, passed after three nulls, is the last optional argument to AddIf. It
        // is used for the protanki pages and for several direct links that have no mod page.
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
            requests.Add(new DownloadRequest { Id = "MAIN\\garage\\oldHangarInterface", Url = "https://modp.wgcdn.co/media/mod_files/LegacyHangarUI_Navbar_tDNeABa.rar", FileName = "LegacyHangarUI_Navbar.rar", WgModsPage = "https://wgmods.net/7692/", LinkHint = "LegacyHangarUI_Navbar", PreserveResolvedFileName = true });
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
            requests.Add(new DownloadRequest { Id = "MAIN\\gfx\\skyDome\\dynamicWeather", Url = "https://pack-releases.example/MODSINQ/releases/download/weather/WeatherMod.wotmod", FileName = "WeatherMod.wotmod", WgModsPage = "https://pack-releases.example/MODSINQ/releases/tag/weather", LinkHint = "WeatherMod.wotmod" });
            requests.Add(new DownloadRequest { Id = "MAIN\\gfx\\skyDome\\dynamicWeather", Url = "https://pack-releases.example/MODSINQ/releases/download/weather/weather_packs.zip", FileName = "weather_packs.zip", WgModsPage = "https://pack-releases.example/MODSINQ/releases/tag/weather", LinkHint = "weather_packs.zip" });
        }
        // Clean camo HD ships as three separate parts, each with its own mod page. They share one
        // Id, so a failure on any part offers to skip the whole add-on.
        if (ids.Contains("MAIN\\gfx\\cleanCamo"))
        {
            requests.Add(new DownloadRequest { Id = "MAIN\\gfx\\cleanCamo", Url = "https://modp.wgcdn.co/media/mod_files/cleantanks.hd.part.1.910.zip", FileName = "cleantanks.hd.part.1.910.zip", WgModsPage = "https://wgmods.net/6997/", LinkHint = "cleantanks.hd.part.1" });
            requests.Add(new DownloadRequest { Id = "MAIN\\gfx\\cleanCamo", Url = "https://modp.wgcdn.co/media/mod_files/cleantanks.hd.part.2.910.zip", FileName = "cleantanks.hd.part.2.910.zip", WgModsPage = "https://wgmods.net/6996/", LinkHint = "cleantanks.hd.part.2" });
            requests.Add(new DownloadRequest { Id = "MAIN\\gfx\\cleanCamo", Url = "https://modp.wgcdn.co/media/mod_files/cleantanks.hd.part.3.910.zip", FileName = "cleantanks.hd.part.3.910.zip", WgModsPage = "https://wgmods.net/7687/", LinkHint = "cleantanks.hd.part.3" });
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
}
