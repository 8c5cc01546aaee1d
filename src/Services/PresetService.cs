/*
 * Defines the named presets offered to the user and applies one to a component tree and a flat
 * list of PMOD function options. A preset is either a clear-all entry or a list of
 * backslash-separated component IDs rooted at MAIN, and IDs match without regard to case. Applying
 * a list preset first clears every non-fixed component and then selects the listed ones. The
 * function options are set from the same ID list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalvaVel.Models;

namespace ZalvaVel.Services;

/// <summary>
/// One selectable preset; ToString returns Name so list controls can show it directly. When
/// ClearAll is set, SelectedIds is ignored on apply.
/// </summary>
public sealed class ModPreset
{
    public string Name { get; init; } = "";
    /// <summary>
    /// The component and function IDs to select. It is empty by default, which ApplyPreset treats
    /// as nothing to select.
    /// </summary>
    public string[] SelectedIds { get; init; } = Array.Empty<string>();
    public bool ClearAll { get; init; }

    public override string ToString() => Name;
}

public static class PresetService
{
    /// <summary>
    /// Builds a new list on each call, so the localized names follow the language in effect at call
    /// time. The first and last entries are both clear-all presets under different labels. In the
    /// others, a child ID may appear with or without its parent, and IDs not found in the tree are
    /// silently ignored on apply.
    /// </summary>
    public static List<ModPreset> BuildPresets()
    {
        return new List<ModPreset>
        {
            new() { Name = LanguageService.T("Без пресета", "No preset"), ClearAll = true },
            new() {
                Name = "WELNEVEX",
                SelectedIds = new[] {
                    "MAIN", "MAIN\\sights\\responsiveReticle", "MAIN\\sights\\reticleSize",
                    "MAIN\\sights\\distanceMarker", "MAIN\\sights\\ballisticCalculator",
                    "MAIN\\PMOD\\sessionStatistic\\lebwa", "MAIN\\garage\\masters\\style",
                    "MAIN\\stats\\WN8", "MAIN\\stats\\highCaliber", "MAIN\\stats\\panelHP",
                    "MAIN\\stats\\spottedStatus", "MAIN\\info\\battleEquipment", "MAIN\\info\\vehicleMarkersV2",
                    "MAIN\\info\\destroyedPosition", "MAIN\\garage\\masters\\showMastery",
                    "MAIN\\garage\\cllaimClan", "MAIN\\garage\\PetGiftAutoClaim", "MAIN\\garage\\Equipment\\quickDemount",
                    "MAIN\\garage\\extraStyleFilters", "MAIN\\garage\\blackList", "MAIN\\gfx\\damageStickers",
                    "MAIN\\gfx\\cleanCamo", "MAIN\\sound\\hitmarker", "MAIN\\gfx\\tweaker\\exhaustSmoke",
                    "MAIN\\gfx\\tweaker\\deadTankSmoke", "MAIN\\gfx\\tweaker\\shellExplosion",
                    "MAIN\\gfx\\tweaker\\tankDestruction"
                }
            },
            new() {
                Name = "ALPHASTREAM",
                SelectedIds = new[] {
                    "MAIN", "MAIN\\sights\\distanceMarker", "MAIN\\PMOD\\cinematicFreecam", "MAIN\\PMOD\\zoomDistance",
                    "MAIN\\PMOD\\sessionStatistic\\lebwa", "MAIN\\PMOD\\sessionStatistic\\keepStatistics", "MAIN\\PMOD\\sessionStatistic\\allBattleTypes",
                    "MAIN\\sense\\dynamic", "MAIN\\garage\\masters\\style", "MAIN\\stats\\calculationElo", "MAIN\\stats\\WN8",
                    "MAIN\\stats\\dynamicBattleStatistics", "MAIN\\stats\\highCaliber", "MAIN\\info\\crucibleProgressTracker", "MAIN\\stats\\panelHP",
                    "MAIN\\garage\\masters\\showMastery", "MAIN\\garage\\hangarClock", "MAIN\\garage\\crewSkillsPanel", "MAIN\\garage\\battleHits", "MAIN\\garage\\cllaimClan", "MAIN\\garage\\PetGiftAutoClaim",
                    "MAIN\\garage\\crewBookAutoClaim", "MAIN\\garage\\Equipment\\quickDemount", "MAIN\\garage\\extraStyleFilters", "MAIN\\garage\\blackList", "MAIN\\gfx\\skyDome\\skyRain", "MAIN\\sound\\hitmarker",
                    "MAIN\\system\\serviceMessage", "MAIN\\system\\extendedSensitivity", "MAIN\\gfx\\tweaker\\deadTankSmoke"
                }
            },
            new() {
                Name = "BravoTanker",
                SelectedIds = new[] {
                    "MAIN", "MAIN\\sights\\responsiveReticle", "MAIN\\sights\\reticleSize", "MAIN\\sights\\gunconstraints", "MAIN\\sights\\distanceMarker",
                    "MAIN\\PMOD\\cinematicFreecam", "MAIN\\PMOD\\teamHealth", "MAIN\\PMOD\\teamHealth\\variant1", "MAIN\\PMOD\\reducedArmor", "MAIN\\PMOD\\sessionStatistic", "MAIN\\PMOD\\sessionStatistic\\lebwa",
                    "MAIN\\stats\\WN8", "MAIN\\stats\\panelHP", "MAIN\\stats\\spottedStatus", "MAIN\\info\\battleEquipment", "MAIN\\info\\destroyedPosition",
                    "MAIN\\garage\\masters\\showMastery", "MAIN\\garage\\masters\\style", "MAIN\\garage\\battleHits", "MAIN\\garage\\replayManager", "MAIN\\garage\\camoSelector", "MAIN\\garage\\battleResultUnanonymizer", "MAIN\\garage\\cllaimClan",
                    "MAIN\\garage\\PetGiftAutoClaim", "MAIN\\garage\\Equipment\\autoEquipmentReturn", "MAIN\\garage\\extraStyleFilters", "MAIN\\garage\\blackList",
                    "MAIN\\gfx\\skyDome\\skyRain", "MAIN\\gfx\\damageStickers", "MAIN\\gfx\\pinkSheep", "MAIN\\gfx\\whiteTracks", "MAIN\\gfx\\whiteCorpses", "MAIN\\gfx\\cleanCamo",
                    "MAIN\\gfx\\tweaker\\exhaustSmoke", "MAIN\\gfx\\tweaker\\tankDestruction", "MAIN\\gfx\\tweaker\\reducedGraphics", "MAIN\\gfx\\tweaker\\shellExplosion", "MAIN\\gfx\\tweaker\\deadTankSmoke",
                    "MAIN\\sound\\hitmarker", "MAIN\\sound\\sharik", "MAIN\\system\\hide", "MAIN\\system\\fastReconnect"
                }
            },
            new() {
                Name = "CHARLIEPLAYS",
                SelectedIds = new[] {
                    "MAIN", "MAIN\\sights\\responsiveReticle", "MAIN\\sights\\reticleSize", "MAIN\\sights\\distanceMarker",
                    "MAIN\\PMOD\\cinematicFreecam", "MAIN\\PMOD\\zoomDistance", "MAIN\\PMOD\\reducedArmor", "MAIN\\PMOD\\sessionStatistic", "MAIN\\PMOD\\sessionStatistic\\lebwa",
                    "MAIN\\stats\\highCaliber", "MAIN\\info\\vehicleMarkersV2", "MAIN\\garage\\masters\\showMastery", "MAIN\\garage\\masters\\style", "MAIN\\garage\\battleHits",
                    "MAIN\\garage\\camoSelector", "MAIN\\garage\\cllaimClan", "MAIN\\garage\\PetGiftAutoClaim", "MAIN\\garage\\Equipment\\autoEquipmentReturn",
                    "MAIN\\gfx\\skyDome\\dynamicWeather", "MAIN\\gfx\\purpleTrees", "MAIN\\gfx\\pinkExhaust", "MAIN\\gfx\\cleanCamo", "MAIN\\sound\\hitmarker",
                    "MAIN\\system\\anomaizer", "MAIN\\system\\extendedSensitivity"
                }
            },
            new() {
                Name = "deltaGamer",
                SelectedIds = new[] {
                    "MAIN", "MAIN\\sights\\responsiveReticle", "MAIN\\sights\\distanceMarker", "MAIN\\PMOD\\reducedArmor", "MAIN\\PMOD\\sessionStatistic", "MAIN\\PMOD\\sessionStatistic\\lebwa",
                    "MAIN\\PMOD\\cinematicFreecam", "MAIN\\stats\\MOE", "MAIN\\stats\\panelHP", "MAIN\\garage\\masters\\showMastery", "MAIN\\garage\\battleHits",
                    "MAIN\\garage\\cllaimClan", "MAIN\\garage\\PetGiftAutoClaim", "MAIN\\garage\\autoVoucherScratcher", "MAIN\\garage\\crewBookAutoClaim",
                    "MAIN\\garage\\Equipment\\quickDemount", "MAIN\\garage\\extraStyleFilters", "MAIN\\garage\\blackList",
                    "MAIN\\sound\\pre24Sounds", "MAIN\\system\\hide"
                }
            },
            new() { Name = LanguageService.T("Скинути вибір", "Reset selection"), ClearAll = true }
        };
    }

    /// <summary>
    /// Mutates the passed objects in place; roots are the top-level components, and their Children
    /// form the tree.
    /// </summary>
    public static void ApplyPreset(IEnumerable<ModComponent> roots, IEnumerable<PmodFunctionOption> pmodFunctions, ModPreset preset)
    {
        // The set ignores case, so MAIN\stats\WN8 also matches main\stats\wn8.
        var ids = preset.SelectedIds.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Every function is written, not only the listed ones, so a clear-all preset or an
        // unlisted ID turns it off.
        foreach (var function in pmodFunctions)
            function.IsSelected = !preset.ClearAll && ids.Contains(function.Id);

        // Flattens the whole tree in pre-order; the list is materialized because it may be walked
        // twice.
        var all = Flatten(roots).ToList();
        if (preset.ClearAll)
        {
            // Sorting by descending ID length visits deeper paths before their parents, e.g.
            // MAIN\gfx\tweaker\exhaustSmoke before MAIN\gfx. Fixed components keep their state.
            foreach (var item in all.OrderByDescending(x => x.Id.Length))
                if (!item.IsFixed) item.SetSelected(false, false, false);
            // Returning before the ID pass means a clear-all preset never selects anything, even
            // if it lists IDs.
            return;
        }

        // A non-clearing preset with no IDs leaves the components untouched, although the loop
        // above has already deselected every function option.
        if (preset.SelectedIds.Length == 0) return;

        // Presets are exact installation plans, not an additional pile on top of the previous choice.
        foreach (var item in all.OrderByDescending(x => x.Id.Length))
            if (!item.IsFixed) item.SetSelected(false, false, false);

        // Explicit IDs are authoritative.
        foreach (var item in all.Where(x => ids.Contains(x.Id)))
            item.SetSelected(true, false, true);
    }

    /// <summary>
    /// Recursive depth-first walk that yields each node before its children, so each root is
    /// followed by its whole subtree before the next root.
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
}
