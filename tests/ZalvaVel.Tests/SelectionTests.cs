/*
 * Checks selection rules on the component tree: applying a preset, choose-one groups of exclusive
 * children, and the guards that keep fixed components selected and disabled ones unselected. Each
 * test builds its own tree with `ComponentsConfig.Build`, so no selection carries over from one
 * test to another.
 */
using ZalvaVel.Models;
using ZalvaVel.Services;
using static ZalvaVel.Tests.TestTree;

namespace ZalvaVel.Tests;

public class SelectionTests
{
    /// <summary>
    /// Options keep the order of the ids given, so later assertions can compare `IsSelected` values
    /// by position.
    /// </summary>
    private static List<PmodFunctionOption> Options(params string[] ids)
        => ids.Select(id => new PmodFunctionOption { Id = id, Name = id }).ToList();

    [Fact]
    public void NamedPreset_SelectsExactlyItsIdsAndFunctions_ClearingPresetClears()
    {
        var roots = ComponentsConfig.Build();
        var options = Options("zoomX", "MAIN\\gfx\\tweaker\\exhaustSmoke");
        var presets = PresetService.BuildPresets();
        var named = presets.Single(p => p.Name == "WELNEVEX");
        // This selection is made before the preset is applied. The exact-set check below then
        // requires that nothing outside the preset's ids stays selected.
        Find(roots, "MAIN\\sights\\taipan").IsSelected = true;

        PresetService.ApplyPreset(roots, options, named);

        var selected = Flatten(roots).Where(c => c.IsSelected).Select(c => c.Id).ToHashSet();
        // Preset ids that the tree does not contain are dropped, so the comparison covers only ids
        // that can actually be selected.
        var listed = named.SelectedIds.Where(id => Flatten(roots).Any(c => c.Id == id)).ToHashSet();
        Assert.Contains("MAIN\\stats\\WN8", selected);
        Assert.Equal(listed.OrderBy(x => x), selected.OrderBy(x => x));
        // Of the two options, only the exhaust smoke id is expected to be selected by this preset.
        Assert.Equal(new[] { false, true }, options.Select(o => o.IsSelected));

        // `presets[0]` is expected to clear everything: after applying it, no component and no
        // function option is selected.
        PresetService.ApplyPreset(roots, options, presets[0]);

        Assert.DoesNotContain(Flatten(roots), c => c.IsSelected);
        Assert.DoesNotContain(options, o => o.IsSelected);
    }

    [Fact]
    public void ChooseOneGroup_KeepsOneMember()
    {
        var roots = ComponentsConfig.Build();
        var teamHealth = Find(roots, "MAIN\\PMOD\\teamHealth");
        // Only exclusive children count as group members, in their order in `Children`. The test
        // needs at least four of them because it uses `variants[3]`.
        var variants = teamHealth.Children.Where(c => c.IsExclusive).ToList();

        // Selecting the parent with propagation picks the first member of the group.
        teamHealth.SetSelected(true);
        Assert.Equal(new[] { variants[0] }, variants.Where(v => v.IsSelected));

        // Picking another member clears the one chosen before; the parent keeps its selection.
        variants[3].IsSelected = true;
        Assert.Equal(new[] { variants[3] }, variants.Where(v => v.IsSelected));
        Assert.True(teamHealth.IsSelected);

        // Selecting the parent again keeps the member already chosen.
        teamHealth.SetSelected(true);
        Assert.Equal(new[] { variants[3] }, variants.Where(v => v.IsSelected));

        // Deselecting the parent through `SetSelected` clears every member of the group.
        teamHealth.SetSelected(false);
        Assert.DoesNotContain(variants, v => v.IsSelected);
    }

    [Fact]
    public void SetSelected_NeverClearsAFixedOrSelectsADisabledComponent()
    {
        var roots = ComponentsConfig.Build();
        var disabled = Find(roots, "MAIN\\sights\\balCalcMod");
        Assert.False(disabled.IsEnabled);
        // Setting `IsSelected` directly on a disabled component is ignored, so it stays false.
        disabled.IsSelected = true;
        Assert.False(disabled.IsSelected);

        var fixedOne = new ModComponent { Id = "fixed", IsSelected = true, IsFixed = true };
        var changes = 0;
        // Counting `PropertyChanged` shows that `SetSelected(false)` on a fixed component keeps it
        // selected and also raises no change event.
        fixedOne.PropertyChanged += (_, _) => changes++;
        fixedOne.SetSelected(false);
        Assert.True(fixedOne.IsSelected);
        Assert.Equal(0, changes);
    }
}
