/*
 * Shows the PMOD and Tweaker function options from the main window and pushes checkbox changes
 * back into its component tree. Options whose Id starts with MAIN\ switch the matching component
 * directly. Before that, selecting one of these options first clears any components that clash
 * with the sky-fog, clouds or exhaust-smoke tweaks. Any other option only decides whether the
 * MAIN\PMOD component stays selected. Flat walks the nested tree so every lookup reaches all
 * depths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalvaVel.Models;
using ZalvaVel.Services;

namespace ZalvaVel.Pages;

public partial class PmodFunctionsPage : Page
{
    private readonly MainWindow _main;

    public PmodFunctionsPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        RefreshLanguage();
        // Bindings resolve against the main window, so the checkboxes read and write its
        // PmodFunctions state.
        DataContext = _main;
    }

    public void RefreshLanguage()
    {
        TitleText.Text = "Pmod|Tweaker";
        SubtitleText.Text = LanguageService.T(
            "Оберіть додаткові функції PMOD та Tweaker. Вмикайте тільки потрібні опції.",
            "Choose extra PMOD and Tweaker functions. Enable only the options you need.");
    }

    private void FunctionCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Changes from anything other than a checkbox bound to a PmodFunctionOption are ignored.
        if (sender is not CheckBox { DataContext: PmodFunctionOption option }) return;

        if (option.Id.StartsWith("MAIN\\", StringComparison.OrdinalIgnoreCase))
        {
            // Conflicts are cleared only when a tweak is turned on; turning it off restores
            // nothing.
            if (option.IsSelected)
            {
                foreach (var skyId in SkyComponentIds)
                {
                    RemoveConflictingComponent(option.Id, "MAIN\\gfx\\tweaker\\skyFog", skyId);
                    RemoveConflictingComponent(option.Id, "MAIN\\gfx\\tweaker\\clouds", skyId);
                }

                RemoveConflictingComponent(option.Id, "MAIN\\gfx\\tweaker\\exhaustSmoke", "MAIN\\gfx\\pinkExhaust");
            }

            var selectedComponent = Flat(_main.Components).FirstOrDefault(x => string.Equals(x.Id, option.Id, StringComparison.OrdinalIgnoreCase));
            // propagateToChildren is false here so toggling a tweak does not cascade into its
            // children; the conflict clearing above is the only cross-effect.
            selectedComponent?.SetSelected(option.IsSelected, propagateToChildren: false, applyOnChange: true);
            return;
        }

        var pmod = Flat(_main.Components)
            .FirstOrDefault(x => string.Equals(x.Id, "MAIN\\PMOD", StringComparison.OrdinalIgnoreCase));
        if (pmod is null) return;

        // PMOD stays on while any non-MAIN option is selected. Otherwise it is cleared only if no
        // descendant of PMOD is still selected.
        if (_main.PmodFunctions.Any(x => x.IsSelected && !x.Id.StartsWith("MAIN\\", StringComparison.OrdinalIgnoreCase)))
        {
            pmod.SetSelected(true, propagateToChildren: false, applyOnChange: true);
        }
        else if (!Flat(pmod.Children).Any(x => x.IsSelected))
        {
            pmod.SetSelected(false, propagateToChildren: false, applyOnChange: true);
        }
    }

    private void RemoveConflictingComponent(string selectedOptionId, string optionId, string componentId)
    {
        // Every pair is tried, but only the one matching the toggled option acts; selecting
        // clouds, for example, clears all seven sky components.
        if (!selectedOptionId.Equals(optionId, StringComparison.OrdinalIgnoreCase)) return;

        var component = Flat(_main.Components)
            .FirstOrDefault(item => item.Id.Equals(componentId, StringComparison.OrdinalIgnoreCase));
        if (component is not null && component.IsSelected)
        {
            // Unlike the option toggle, this deselection cascades into the component's children.
            component.SetSelected(false, propagateToChildren: true, applyOnChange: true);
        }

        // The Id is dropped from the saved selection even if the component was missing or already
        // off.
        _main.SelectedComponentIds.Remove(componentId);
    }

    private static readonly string[] SkyComponentIds =
    [
        "MAIN\\gfx\\skyDome\\dynamicWeather",
        "MAIN\\gfx\\skyDome\\rozlom",
        "MAIN\\gfx\\skyDome\\fog",
        "MAIN\\gfx\\skyDome\\starsSky",
        "MAIN\\gfx\\skyDome\\skyRain",
        "MAIN\\gfx\\skyDome\\wafentragerGenesis",
        "MAIN\\gfx\\skyDome\\pinkSky",
    ];

    private static IEnumerable<ModComponent> Flat(IEnumerable<ModComponent> components)
    {
        foreach (var component in components)
        {
            yield return component;
            // Pre-order and lazy: a parent is yielded before its children, so FirstOrDefault stops
            // at the first match.
            foreach (var child in Flat(component.Children)) yield return child;
        }
    }
}
