/*
 * Builds a fixed tree of mod entries and returns it as a one-element list holding the root. Each
 * entry carries display data and a list of FileCopyRule items, where the display data is name,
 * size, preview images and the exclusive, fixed, selected, hidden and enabled flags. Build creates
 * every entry through AddComponent, which both constructs a ModComponent and attaches it to its
 * parent's Children. A local dictionary keyed by id lets later statements find entries to change
 * their size, gallery, visibility, enabled state or copy rules. Small helpers append shared rule
 * sets or switch an entry off, and HumanizeId supplies a readable name when a given name holds the
 * Unicode replacement character. Order matters throughout: a parent must be stored before its
 * children, and every change must follow the statement that creates the entry.
 */
using ZalvaVel.Models;
using System.Text.RegularExpressions;

namespace ZalvaVel.Services;

/// <summary>
/// The class holds no fields, so each call to Build creates new ModComponent and FileCopyRule
/// instances. Two calls therefore return separate trees, and a change made to one tree never shows
/// in the other.
/// </summary>
public static class ComponentsConfig
{
    /// <summary>
    /// Every entry follows one pattern: AddComponent creates and attaches it, the result is stored
    /// under its id, and later statements look it up by that id. Looking up an id that is not yet
    /// stored throws KeyNotFoundException, so a parent must be added before its children. If an id
    /// were assigned twice, the dictionary would keep only the second entry, but both would stay in
    /// the tree, because AddComponent attaches before the indexer assignment runs.
    /// </summary>
    public static List<ModComponent> Build()
    {
        // Ids are backslash paths, but the parent is the object passed to AddComponent, not the
        // path prefix.
        // For example "MAIN\\stats\\panelHP" is placed under playersHealthVariants.
        var all = new Dictionary<string, ModComponent>();

        // The root has isFixed, isExclusive and isSelected all false. Its FilesToCopy holds the
        // shared API wotmods that the other mods in the pack are copied alongside.
        all["MAIN"] = AddComponent(null, "MAIN", "WELNEVEX PACK", isFixed: false, isExclusive: false, isSelected: false);
        // SourceFolder is a wildcard pattern in this rule and a single file path in the next
        // three. All four rules have MODS as DestSubfolder, and because they sit on the root they
        // are not tied to any child entry.
        all["MAIN"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\_FIX\net.openwg\*.wotmod", DestSubfolder = @"MODS\net.openwg", Recurse = true });
        // Each shared library is its own FileCopyRule. Adding or dropping a library therefore
        // means adding or dropping one line here, and the order of these Add calls is the order of
        // the root's FilesToCopy list.
        all["MAIN"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\_FIX\izeberg.modssettingsapi_1.7.1.wotmod", DestSubfolder = @"MODS\", Recurse = true });
        all["MAIN"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\_FIX\me.poliroid.modslistapi_1.8.0.wotmod", DestSubfolder = @"MODS\", Recurse = true });
        all["MAIN"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\_FIX\aslain.modssettingsbridge_1.0.3.wotmod", DestSubfolder = @"MODS\", Recurse = true });
        // The bundled menu module is copied only when its download falls back to it.
        all["MAIN"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\_FIX\aslain.modmenu_2.1.06.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });

        // ?? Сучасні приціли
        all["MAIN\\sights"] = AddComponent(all["MAIN"], "MAIN\\sights", "?? Сучасні приціли");
        // When the AddComponent call is followed by a SizeBytes assignment, the later value
        // replaces the sizeBytes passed to AddComponent. For example Taipan shows 741361 bytes,
        // not 705548.
        all["MAIN\\sights\\taipan"] = AddComponent(all["MAIN\\sights"], "MAIN\\sights\\taipan", "Приціл від TAIPAN", true, false, false, 705548, "TaipanSight.png");
        all["MAIN\\sights\\taipan"].SizeBytes = 741361;
        // This is the same overwrite as the entry above: 927093 is passed in and 1126541 is kept.
        // Because two statements set the size, an update must go on the later SizeBytes line, or
        // it has no effect.
        all["MAIN\\sights\\whiteSight"] = AddComponent(all["MAIN\\sights"], "MAIN\\sights\\whiteSight", "Білий приціл", true, false, false, 927093, "WhiteSight.png");
        all["MAIN\\sights\\whiteSight"].SizeBytes = 1126541;
        // Here too the argument 1229402 is replaced by 1266072 on the next line.
        all["MAIN\\sights\\overCross"] = AddComponent(all["MAIN\\sights"], "MAIN\\sights\\overCross", "Приціл OverCross", true, false, false, 1229402, "OverCross.jpg");
        all["MAIN\\sights\\overCross"].SizeBytes = 1266072;
        // No SizeBytes assignment follows, so the 22272670 passed here is the size that stays. The
        // positional true is isExclusive, and the two false values are isFixed and isSelected.
        all["MAIN\\sights\\welnevexCrosshaire"] = AddComponent(all["MAIN\\sights"], "MAIN\\sights\\welnevexCrosshaire", "Приціл WELNEVEX", true, false, false, 22272670, "WELNEVEXCrosshaire.png");
        all["MAIN\\sights\\gunmarksReticle"] = AddComponent(all["MAIN\\sights"], "MAIN\\sights\\gunmarksReticle", "Приціл Gunmarks", true, false, false, 637718, "GunmarksReticle_1.png");
        // AddComponent already stored the first image in PreviewImage. This list holds the full
        // gallery and repeats the first image so it is included there too.
        all["MAIN\\sights\\gunmarksReticle"].PreviewImages.AddRange(new[] { "GunmarksReticle_1.png", "GunmarksReticle_2.png" });
        // utilities passes only parent, id and name, so it takes every default: not exclusive, not
        // fixed, not selected, size 0 and an empty preview. The entries below name it as their
        // parent but keep MAIN\\sights as their id prefix.
        all["MAIN\\sights\\utilities"] = AddComponent(all["MAIN\\sights"], "MAIN\\sights\\utilities", "?? Утиліти для прицілів");
        // Passing only previewImage keeps isExclusive false. So even though the sibling sight
        // entries are exclusive, this utility is not.
        all["MAIN\\sights\\responsiveReticle"] = AddComponent(all["MAIN\\sights\\utilities"], "MAIN\\sights\\responsiveReticle", "Адаптивне огортання ціла", previewImage: "ResponsiveReticle.jpg");
        // responsiveReticle was created with the default size of 0, so this assignment is the only
        // size it ever has: 20943 bytes.
        all["MAIN\\sights\\responsiveReticle"].SizeBytes = 20943;
        // The positional true makes this utility exclusive, unlike responsiveReticle just above.
        // Its single rule copies the contents of a config folder into
        // mods\configs\DispersionReticle.
        all["MAIN\\sights\\reticleSize"] = AddComponent(all["MAIN\\sights\\utilities"], "MAIN\\sights\\reticleSize", "Зменшити розмір ціленія", true, false, false, 534928, "ReticleSizeReal.png");
        all["MAIN\\sights\\reticleSize"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\ReticleSize\configs\DispersionReticle\*", DestSubfolder = @"mods\configs\DispersionReticle", Recurse = true });
        // This entry also passes true for isExclusive. Its only rule is FallbackOnly, so its
        // bundled wotmod is used under the same condition as the root's menu module.
        all["MAIN\\sights\\betterReticleSize"] = AddComponent(all["MAIN\\sights\\utilities"], "MAIN\\sights\\betterReticleSize", "Better Reticle Size", true, false, false, 212356, "ReticleSize.jpg");
        all["MAIN\\sights\\betterReticleSize"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\BetterReticleSize\Jak_Atackka.betterReticleSize_1.3.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });
        // From this entry on, the utilities pass false for isExclusive. Among the utilities, only
        // reticleSize and betterReticleSize are exclusive.
        all["MAIN\\sights\\gunconstraints"] = AddComponent(all["MAIN\\sights\\utilities"], "MAIN\\sights\\gunconstraints", "Моди накладень прицілення", false, false, false, 73531, "Gunconstraints.jpg");
        all["MAIN\\sights\\gunconstraints"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\Gunconstraints\*.wotmod", DestSubfolder = @"MODS\", Recurse = true });
        all["MAIN\\sights\\distanceMarker"] = AddComponent(all["MAIN\\sights\\utilities"], "MAIN\\sights\\distanceMarker", "Відстань до цілі", false, false, false, 115292, "DistanceMarker.jpg");
        all["MAIN\\sights\\distanceMarker"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\DistanceMarker\configs\DistanceMarker\*", DestSubfolder = @"mods\configs\DistanceMarker", Recurse = true });
        // The entry is created with size 0, and SizeBytes is set to 82624 after the file rule. The
        // rule and the size touch different properties, so the order of those two statements does
        // not change the result.
        all["MAIN\\sights\\reductionTimer"] = AddComponent(all["MAIN\\sights\\utilities"], "MAIN\\sights\\reductionTimer", "Таймер скорення", false, false, false, 0, "ReductionTimer.jpg");
        all["MAIN\\sights\\reductionTimer"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\ReductionTimer\me.under_pressure.reductiontimer_0.0.3.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });
        all["MAIN\\sights\\reductionTimer"].SizeBytes = 82624;
        all["MAIN\\sights\\balCalcMod"] = AddComponent(all["MAIN\\sights\\utilities"], "MAIN\\sights\\balCalcMod", "Балістичний калькулятор", false, false, false, 0, "BallisticCalculator.jpg");
        // DisableTemporarily runs straight after creation and does not detach the entry. It stays
        // under utilities with IsEnabled false, a reason text and IsSelected cleared.
        DisableTemporarily(all["MAIN\\sights\\balCalcMod"]);
        all["MAIN\\sights\\autoAimIndicationPlus"] = AddComponent(all["MAIN\\sights\\utilities"], "MAIN\\sights\\autoAimIndicationPlus", "AutoAim Indication+", false, false, false, 541598, "AutoAimIndicationPlus.jpg");
        // This entry is switched off the same way, but it keeps its 541598 size and its preview,
        // so it still carries display data while disabled.
        DisableTemporarily(all["MAIN\\sights\\autoAimIndicationPlus"]);
        all["MAIN\\sights\\dynamicFlashlight"] = AddComponent(all["MAIN\\sights\\utilities"], "MAIN\\sights\\dynamicFlashlight", "Динамічні кольори ліхтарика", false, false, false, 663284, "DynamicFlashlight.png");
        all["MAIN\\sights\\ballisticCalculator"] = AddComponent(all["MAIN\\sights\\utilities"], "MAIN\\sights\\ballisticCalculator", "Бронепотужність калькулятор", false, false, false, 54362, "ArmorPenCalcUnicornSettings.png");
        // IsEnabled and DisabledReason are set explicitly here instead of relying on the initial
        // values ModComponent gives them. DisableTemporarily sets the opposite state on balCalcMod
        // above.
        all["MAIN\\sights\\ballisticCalculator"].IsEnabled = true;
        all["MAIN\\sights\\ballisticCalculator"].DisabledReason = "";
        // The 54362 passed to AddComponent is replaced by 54450.
        all["MAIN\\sights\\ballisticCalculator"].SizeBytes = 54450;
        all["MAIN\\sights\\ballisticCalculator"].PreviewImages.AddRange(new[] { "ArmorPenCalcUnicornSettings.png", "ArmorPenCalcUnicornBattle.png" });
        // This FallbackOnly wotmod is the only file rule on this entry, so the entry has nothing
        // to copy outside that fallback case.
        all["MAIN\\sights\\ballisticCalculator"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\ArmorCalculator\unicorn.ares-armor-calculator-2.0.0.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true,
            FallbackOnly = true
        });

        // ?? Модифікації PMOD
        all["MAIN\\PMOD"] = AddComponent(all["MAIN"], "MAIN\\PMOD", "?? PMOD", false, false, false, 1223716, "PMOD.jpg");

        // The PMOD config set is listed file by file: 21 json files plus one readme, 22 paths in
        // all. The loop below makes exactly one rule per element, so a new config needs its path
        // added here.
        var pmodConfigFiles = new[]
        {
            @"AppFiles\PMOD\_configs\pmod\pmod.json",@"AppFiles\PMOD\_configs\pmod\_multiple.json",@"AppFiles\PMOD\_configs\pmod\battleChat.json",
            @"AppFiles\PMOD\_configs\pmod\battleGui.json",@"AppFiles\PMOD\_configs\pmod\cameraOptions.json",@"AppFiles\PMOD\_configs\pmod\hangar.json",
            @"AppFiles\PMOD\_configs\pmod\horizontalStabilizer.json",@"AppFiles\PMOD\_configs\pmod\loginWindow.json",@"AppFiles\PMOD\_configs\pmod\noBinoculars.json",
            @"AppFiles\PMOD\_configs\pmod\noDynamic.json",@"AppFiles\PMOD\_configs\pmod\onStartDeadDistance.json",@"AppFiles\PMOD\_configs\pmod\reducedArmor.json",
            @"AppFiles\PMOD\_configs\pmod\scrollSensitivity.json",@"AppFiles\PMOD\_configs\pmod\serverDispersionCircle.json",@"AppFiles\PMOD\_configs\pmod\sessionStatistic.json",
            @"AppFiles\PMOD\_configs\pmod\systemMessages.json",@"AppFiles\PMOD\_configs\pmod\tdBrakeRemover.json",@"AppFiles\PMOD\_configs\pmod\videomode.json",
            @"AppFiles\PMOD\_configs\pmod\zoomDistance.json",@"AppFiles\PMOD\_configs\pmod\zoomIndicator.json",@"AppFiles\PMOD\_configs\pmod\zoomX.json",
            @"AppFiles\PMOD\_configs\pmod\readme.txt"
        };
        // Each path becomes its own FileCopyRule with the same destination folder. After the loop
        // the PMOD entry holds 22 rules, in array order, on the parent entry itself rather than on
        // any of its children.
        foreach (var configFile in pmodConfigFiles)
            all["MAIN\\PMOD"].FilesToCopy.Add(new FileCopyRule
            {
                SourceFolder = configFile,
                DestSubfolder = @"mods\configs\pmod",
                Recurse = true
            });
        // Зменшене бронювання
        all["MAIN\\PMOD\\reducedArmor"] = AddComponent(all["MAIN\\PMOD"], "MAIN\\PMOD\\reducedArmor", "Зменшене бронювання", false, false, false, 10, "PMOD_Armor.jpg");
        // This entry is explicitly enabled with an empty reason, as ballisticCalculator is. Its
        // size is the small value 10 passed above, and no file rule is added for it.
        all["MAIN\\PMOD\\reducedArmor"].IsEnabled = true;
        all["MAIN\\PMOD\\reducedArmor"].DisabledReason = "";

        // Зменшення реального кола
        all["MAIN\\PMOD\\serverCircle"] = AddComponent(all["MAIN\\PMOD"], "MAIN\\PMOD\\serverCircle", "Зменшити серверне коло", false, false, false, 0, "PMOD_Server.jpg");
        // Hiding only sets a flag. The entry stays in PMOD's Children together with its gunMarkers
        // copy rule, which differs from the removal at the end of Build, where the entry is
        // detached from the tree.
        all["MAIN\\PMOD\\serverCircle"].IsHidden = true;
        all["MAIN\\PMOD\\serverCircle"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\ServerCircle\configs\pmod\gunMarkers\blue\*",
            DestSubfolder = @"mods\configs\pmod\gunMarkers\blue",
            Recurse = true
        });

        // Відеомод
        all["MAIN\\PMOD\\videomode"] = AddComponent(all["MAIN\\PMOD"], "MAIN\\PMOD\\videomode", "Відеомод з камерою на F3", true, previewImage: "Videomode.jpg");
        // Окремий FreeCam
        all["MAIN\\PMOD\\freeCam"] = AddComponent(all["MAIN\\PMOD"], "MAIN\\PMOD\\freeCam", "Відеомод з камерою на подарунку", true, false, false, 91707, "FreeCam.png");

        // Both entries are created visible and hidden here, after both exist, because looking them
        // up earlier would throw. Neither is detached from PMOD.
        all["MAIN\\PMOD\\videomode"].IsHidden = true;
        all["MAIN\\PMOD\\freeCam"].IsHidden = true;

        // Cinematic Freecam
        all["MAIN\\PMOD\\cinematicFreecam"] = AddComponent(all["MAIN\\PMOD"], "MAIN\\PMOD\\cinematicFreecam", "Cinematic Freecam", false, false, false, 25168, "CinematicFreecam.png");

        // Максимальна дистанція
        all["MAIN\\PMOD\\zoomDistance"] = AddComponent(all["MAIN\\PMOD"], "MAIN\\PMOD\\zoomDistance", "Максимальная дистанция", false, false, false, 0, "PMOD_ZoomDistance.jpg");

        // teamHealth itself passes false for isExclusive, while its ten children all pass true.
        // Every variant's size is 0 except variant6 at 145945, and variant6 is also the only
        // variant that gets a file rule.
        all["MAIN\\PMOD\\teamHealth"] = AddComponent(all["MAIN\\PMOD"], "MAIN\\PMOD\\teamHealth", "HP командних танків поряд величиною", false, false, false, 0, "PMOD_TeamHealth_1.png");
        all["MAIN\\PMOD\\teamHealth\\default"] = AddComponent(all["MAIN\\PMOD\\teamHealth"], "MAIN\\PMOD\\teamHealth\\default", "HP команд: ARM", true, false, false, 0, "PMOD_TeamHealth_Default.png");
        all["MAIN\\PMOD\\teamHealth\\locastan"] = AddComponent(all["MAIN\\PMOD\\teamHealth"], "MAIN\\PMOD\\teamHealth\\locastan", "HP команд: Locastan", true, false, false, 0, "PMOD_TeamHealth_Locastan.png");
        all["MAIN\\PMOD\\teamHealth\\minimal"] = AddComponent(all["MAIN\\PMOD\\teamHealth"], "MAIN\\PMOD\\teamHealth\\minimal", "HP команд: мінімальний PMOD", true, false, false, 0, "PMOD_TeamHealth_Minimal.png");
        all["MAIN\\PMOD\\teamHealth\\wgl"] = AddComponent(all["MAIN\\PMOD\\teamHealth"], "MAIN\\PMOD\\teamHealth\\wgl", "HP команд: WGL", true, false, false, 0, "PMOD_TeamHealth_WGL.png");
        all["MAIN\\PMOD\\teamHealth\\variant1"] = AddComponent(all["MAIN\\PMOD\\teamHealth"], "MAIN\\PMOD\\teamHealth\\variant1", "HP команд: варіант 1", true, false, false, 0, "PMOD_TeamHealth_1.png");
        all["MAIN\\PMOD\\teamHealth\\variant2"] = AddComponent(all["MAIN\\PMOD\\teamHealth"], "MAIN\\PMOD\\teamHealth\\variant2", "HP команд: варіант 2", true, false, false, 0, "PMOD_TeamHealth_2.png");
        all["MAIN\\PMOD\\teamHealth\\variant3"] = AddComponent(all["MAIN\\PMOD\\teamHealth"], "MAIN\\PMOD\\teamHealth\\variant3", "HP команд: варіант 3", true, false, false, 0, "PMOD_TeamHealth_3.png");
        all["MAIN\\PMOD\\teamHealth\\variant4"] = AddComponent(all["MAIN\\PMOD\\teamHealth"], "MAIN\\PMOD\\teamHealth\\variant4", "HP команд: варіант 4", true, false, false, 0, "PMOD_TeamHealth_5.png");
        all["MAIN\\PMOD\\teamHealth\\variant5"] = AddComponent(all["MAIN\\PMOD\\teamHealth"], "MAIN\\PMOD\\teamHealth\\variant5", "HP команд: варіант 5", true, false, false, 0, "PMOD_TeamHealth_4.png");
        all["MAIN\\PMOD\\teamHealth\\variant6"] = AddComponent(all["MAIN\\PMOD\\teamHealth"], "MAIN\\PMOD\\teamHealth\\variant6", "HP команд: варіант 6", true, false, false, 145945, "PMOD_TeamHealth_6.png");
        // The HP bar wotmod is marked FallbackOnly, so this variant's only copy rule applies just
        // in the fallback case.
        all["MAIN\\PMOD\\teamHealth\\variant6"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\CustomHPBar\me.welnevex.custom_hpbar.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true,
            FallbackOnly = true
        });
        // Статистика сесії
        all["MAIN\\PMOD\\sessionStatistic"] = AddComponent(all["MAIN\\PMOD"], "MAIN\\PMOD\\sessionStatistic", "Відеогард статистики");
        // This skin variant, like the three after it, gets three rules: the top-level skins json
        // files, its own skin folder's json files, and that folder's images. The first rule of
        // every variant uses the same mods\configs\pmod\skins destination.
        all["MAIN\\PMOD\\sessionStatistic\\default"] = AddComponent(all["MAIN\\PMOD\\sessionStatistic"], "MAIN\\PMOD\\sessionStatistic\\default", "Збалансований стандарт", true, false, false, 0, "PMOD_Default.jpg");
        all["MAIN\\PMOD\\sessionStatistic\\default"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\Default\configs\pmod\skins\*.json",
            DestSubfolder = @"mods\configs\pmod\skins",
            Recurse = true
        });
        all["MAIN\\PMOD\\sessionStatistic\\default"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\Default\configs\pmod\skins\default\*.json",
            DestSubfolder = @"mods\configs\pmod\skins\default",
            Recurse = true
        });
        // The images pattern is a bare asterisk with no extension filter, unlike the json rules
        // above, so any file name in that images folder matches it.
        all["MAIN\\PMOD\\sessionStatistic\\default"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\Default\configs\pmod\skins\default\images\*",
            DestSubfolder = @"mods\configs\pmod\skins\default\images",
            Recurse = true
        });
        // This variant uses the same three-rule layout as default. Only its own folder name
        // changes in the second and third paths.
        all["MAIN\\PMOD\\sessionStatistic\\armagomen"] = AddComponent(all["MAIN\\PMOD\\sessionStatistic"], "MAIN\\PMOD\\sessionStatistic\\armagomen", "Від Armagomen", true, false, false, 0, "PMOD_Armagomen.jpg");
        all["MAIN\\PMOD\\sessionStatistic\\armagomen"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\Armagomen\configs\pmod\skins\*.json",
            DestSubfolder = @"mods\configs\pmod\skins",
            Recurse = true
        });
        all["MAIN\\PMOD\\sessionStatistic\\armagomen"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\Armagomen\configs\pmod\skins\armagomen\*.json",
            DestSubfolder = @"mods\configs\pmod\skins\armagomen",
            Recurse = true
        });
        all["MAIN\\PMOD\\sessionStatistic\\armagomen"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\Armagomen\configs\pmod\skins\armagomen\images\*",
            DestSubfolder = @"mods\configs\pmod\skins\armagomen\images",
            Recurse = true
        });
        all["MAIN\\PMOD\\sessionStatistic\\kszys"] = AddComponent(all["MAIN\\PMOD\\sessionStatistic"], "MAIN\\PMOD\\sessionStatistic\\kszys", "Від Kszys", true, false, false, 0, "PMOD_Kszys.jpg");
        all["MAIN\\PMOD\\sessionStatistic\\kszys"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\Kszys\configs\pmod\skins\*.json",
            DestSubfolder = @"mods\configs\pmod\skins",
            Recurse = true
        });
        all["MAIN\\PMOD\\sessionStatistic\\kszys"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\Kszys\configs\pmod\skins\kszys\*.json",
            DestSubfolder = @"mods\configs\pmod\skins\kszys",
            Recurse = true
        });
        all["MAIN\\PMOD\\sessionStatistic\\kszys"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\Kszys\configs\pmod\skins\kszys\images\*",
            DestSubfolder = @"mods\configs\pmod\skins\kszys\images",
            Recurse = true
        });
        // This variant has a single rule. Its source is the skins folder itself with no pattern,
        // instead of the three pattern rules the other skin variants use.
        all["MAIN\\PMOD\\sessionStatistic\\lebwa"] = AddComponent(all["MAIN\\PMOD\\sessionStatistic"], "MAIN\\PMOD\\sessionStatistic\\lebwa", "Консервативна від POLIROID", true, false, false, 0, "PMOD_Lebwa.png");
        all["MAIN\\PMOD\\sessionStatistic\\lebwa"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\Lebwa\configs\pmod\skins",
            DestSubfolder = @"mods\configs\pmod\skins",
            Recurse = true
        });
        // This variant has five rules: the two json rules, an images rule limited to png files,
        // and two more png rules for the other and vehParams subfolders under images.
        all["MAIN\\PMOD\\sessionStatistic\\WorstUnicumEU"] = AddComponent(all["MAIN\\PMOD\\sessionStatistic"], "MAIN\\PMOD\\sessionStatistic\\WorstUnicumEU", "Від WorstUnicumEU", true, false, false, 0, "PMOD_WorstUnicum.jpg");
        all["MAIN\\PMOD\\sessionStatistic\\WorstUnicumEU"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\WorstUnicumEU\configs\pmod\skins\*.json",
            DestSubfolder = @"mods\configs\pmod\skins",
            Recurse = true
        });
        all["MAIN\\PMOD\\sessionStatistic\\WorstUnicumEU"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\WorstUnicumEU\configs\pmod\skins\WorstUnicumEU\*.json",
            DestSubfolder = @"mods\configs\pmod\skins\WorstUnicumEU",
            Recurse = true
        });
        all["MAIN\\PMOD\\sessionStatistic\\WorstUnicumEU"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\WorstUnicumEU\configs\pmod\skins\WorstUnicumEU\images\*.png",
            DestSubfolder = @"mods\configs\pmod\skins\WorstUnicumEU\images",
            Recurse = true
        });
        all["MAIN\\PMOD\\sessionStatistic\\WorstUnicumEU"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\WorstUnicumEU\configs\pmod\skins\WorstUnicumEU\images\other\*.png",
            DestSubfolder = @"mods\configs\pmod\skins\WorstUnicumEU\images\other",
            Recurse = true
        });
        all["MAIN\\PMOD\\sessionStatistic\\WorstUnicumEU"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PMOD\SessionStatistic\WorstUnicumEU\configs\pmod\skins\WorstUnicumEU\images\vehParams\*.png",
            DestSubfolder = @"mods\configs\pmod\skins\WorstUnicumEU\images\vehParams",
            Recurse = true
        });
        // An empty previewImage means the entry has no preview image.
        all["MAIN\\PMOD\\sessionStatistic\\keepStatistics"] = AddComponent(all["MAIN\\PMOD\\sessionStatistic"], "MAIN\\PMOD\\sessionStatistic\\keepStatistics", "Не скидати статистику", false, false, false, 0, "");
        // keepStatistics and allBattleTypes pass false for isExclusive, so unlike the skin
        // variants beside them they are independent options. Both have size 0, an empty preview
        // and no file rule.
        all["MAIN\\PMOD\\sessionStatistic\\allBattleTypes"] = AddComponent(all["MAIN\\PMOD\\sessionStatistic"], "MAIN\\PMOD\\sessionStatistic\\allBattleTypes", "Записувати всі типи боїв", false, false, false, 0, "");

        // ?? Режими бачення
        all["MAIN\\sense"] = AddComponent(all["MAIN"], "MAIN\\sense", "?? Режими бачення", false, false, false, 0, "");

        // Статична сітка
        all["MAIN\\sense\\static"] = AddComponent(all["MAIN\\sense"], "MAIN\\sense\\static", "Статична сітка 10 лінів", true, previewImage: "SixthSense_Static.jpg");
        // Both grid modes copy the same _mods content into MODS\ and differ only in their configs
        // source folders: Static here, Dynamic below.
        all["MAIN\\sense\\static"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\SixthSense\_mods\*",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\sense\\static"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\SixthSense\Static\configs\*.xml",
            DestSubfolder = @"mods\configs",
            Recurse = true
        });
        // The sixthSense subfolder has its own rule and destination, mods\configs\sixthSense,
        // separate from the xml rule that targets mods\configs.
        all["MAIN\\sense\\static"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\SixthSense\Static\configs\sixthSense\*",
            DestSubfolder = @"mods\configs\sixthSense",
            Recurse = true
        });

        // This entry uses the same three-rule layout as static, with the Dynamic source folders.
        // The two are siblings that both pass true for isExclusive.
        all["MAIN\\sense\\dynamic"] = AddComponent(all["MAIN\\sense"], "MAIN\\sense\\dynamic", "Динамічна сітка за дистанцією", true, previewImage: "SixthSense_Dynamic.jpg");
        all["MAIN\\sense\\dynamic"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\SixthSense\_mods\*",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\sense\\dynamic"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\SixthSense\Dynamic\configs\*.xml",
            DestSubfolder = @"mods\configs",
            Recurse = true
        });
        all["MAIN\\sense\\dynamic"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\SixthSense\Dynamic\configs\sixthSense\*",
            DestSubfolder = @"mods\configs\sixthSense",
            Recurse = true
        });
        // This is a third exclusive option under sense. It has one wotmod rule without
        // FallbackOnly and a two-image gallery whose first image matches its PreviewImage.
        all["MAIN\\sense\\wotboosters"] = AddComponent(all["MAIN\\sense"], "MAIN\\sense\\wotboosters", "Custom Sixth Sense", true, false, false, 189469, "CustomSixthSense_1.png");
        all["MAIN\\sense\\wotboosters"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\CustomSixthSense\aslain.customsixthsense_1.1.03.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\sense\\wotboosters"].PreviewImages.AddRange(new[]
        {
            "CustomSixthSense_1.png",
            "CustomSixthSense_2.png"
        });
        // This entry is exclusive like its siblings and is created with size 10971904, but no file
        // rule is added to it.
        all["MAIN\\sense\\lazerok07"] = AddComponent(all["MAIN\\sense"], "MAIN\\sense\\lazerok07", "Лампа lazerok07", true, false, false, 10971904, "SixthSense_Lazerok07.png");

        // ?? Статистика і моди
        all["MAIN\\stats"] = AddComponent(all["MAIN"], "MAIN\\stats", "?? Статистика і моди", false, false, false, 0, "");

        // The id begins with MAIN\\garage, but the parent is stats, so the entry appears under
        // stats. AddMarksFiles runs after creation and replaces the 595912 passed here with
        // 542869.
        all["MAIN\\garage\\masters\\style"] = AddComponent(all["MAIN\\stats"], "MAIN\\garage\\masters\\style", "Відсоток відмітки", false, false, false, 595912L, "WELNEVEXMarks.png");
        AddMarksFiles(all["MAIN\\garage\\masters\\style"]);

        all["MAIN\\stats\\MOE"] = AddComponent(all["MAIN\\stats"], "MAIN\\stats\\MOE", "Відмітка від POLIROID", false, false, false, 192167, "MOE.jpg");
        all["MAIN\\stats\\MOE"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\MOE\tv.lebwa.gunmarks_1.4.02.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        // The map_stats pattern matches any wotmod whose name starts with map_stats, so the rule
        // does not depend on one exact file name.
        all["MAIN\\stats\\mapStats"] = AddComponent(all["MAIN\\stats"], "MAIN\\stats\\mapStats", "Статистика гри на мапі", false, false, false, 8822, "MapStats.jpg");
        all["MAIN\\stats\\mapStats"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\MapStats\map_stats*.wotmod", DestSubfolder = @"MODS\", Recurse = true });
        all["MAIN\\stats\\calculationElo"] = AddComponent(all["MAIN\\stats"], "MAIN\\stats\\calculationElo", "Обчислення Elo", false, false, false, 163951, "CalculationElo.jpg");
        all["MAIN\\stats\\calculationElo"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\CalculationElo\me.under_pressure.calculationelo_2.0.5.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });
        all["MAIN\\stats\\tomatoGG"] = AddComponent(all["MAIN\\stats"], "MAIN\\stats\\tomatoGG", "Tomato.gg", false, false, false, 0, "TomatoGG.png");

        // The gallery has three images. The size passed here is 0 and becomes 2072900 on the line
        // after the file rule.
        all["MAIN\\stats\\WN8"] = AddComponent(all["MAIN\\stats"], "MAIN\\stats\\WN8", "WN8 для XVM", false, false, false, 0, "WN8_1.png");
        all["MAIN\\stats\\WN8"].PreviewImages.AddRange(new[] { "WN8_1.png", "WN8_2.jpg", "WN8_3.jpg" });
        all["MAIN\\stats\\WN8"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\WN8\me.under_pressure.welnevex.wnxstat_1.2.4.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });
        all["MAIN\\stats\\WN8"].SizeBytes = 2072900L;

        // The same 164995 is assigned again two lines down. Since the later assignment wins, a
        // size change must be made on that later line to take effect.
        all["MAIN\\stats\\dynamicBattleStatistics"] = AddComponent(all["MAIN\\stats"], "MAIN\\stats\\dynamicBattleStatistics", "Динамічна статистика в бою", false, false, false, 164995, "BattleStatistik.png");
        all["MAIN\\stats\\dynamicBattleStatistics"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\BattleStatistik\battlestatistik_0.1.1.wotmod", DestSubfolder = @"MODS\", Recurse = true });
        all["MAIN\\stats\\dynamicBattleStatistics"].SizeBytes = 164995;
        all["MAIN\\stats\\highCaliber"] = AddComponent(all["MAIN\\stats"], "MAIN\\stats\\highCaliber", "Основний калібр", false, false, false, 83027, "HighCaliber.png");
        all["MAIN\\stats\\highCaliber"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\HighCaliber\me.welnevex.highcaliber.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });

        // ?? Різне і інфо
        all["MAIN\\info"] = AddComponent(all["MAIN"], "MAIN\\info", "?? Різне і інфо", false, false, false, 0, "");

        all["MAIN\\info\\achievementNotification"] = AddComponent(all["MAIN\\info"], "MAIN\\info\\achievementNotification", "Повідомлення в бою", false, false, false, 197323, "AchievementNotification.jpg");
        // This entry has three rules: the wotmod into MODS\, then its configs and resources
        // folders into matching paths under mods.
        all["MAIN\\info\\enemyAnnouncer"] = AddComponent(all["MAIN\\info"], "MAIN\\info\\enemyAnnouncer", "Охоронний засвітчик", false, false, false, 429661L, "EnemyAnnouncer.jpg");
        all["MAIN\\info\\enemyAnnouncer"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\EnemyAnnouncer\mods\tv.protanki.enemyannouncer_3.4.09.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\info\\enemyAnnouncer"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\EnemyAnnouncer\configs\protanki\*",
            DestSubfolder = @"mods\configs\protanki",
            Recurse = true
        });
        all["MAIN\\info\\enemyAnnouncer"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\EnemyAnnouncer\resources\protanki\*",
            DestSubfolder = @"mods\resources\protanki",
            Recurse = true
        });

        // Only the wotmod rule carries FallbackOnly; the json config rule does not. The two rules
        // on this entry are therefore treated under different conditions.
        all["MAIN\\info\\battleEquipment"] = AddComponent(all["MAIN\\info"], "MAIN\\info\\battleEquipment", "Інформацію спорядження на ваш екіпаж", false, false, false, 409283L, "BattleEquipment.jpg");
        all["MAIN\\info\\battleEquipment"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\BattleEquipment\mods\me.kurzdor.battleequipment_3.12.02.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });
        all["MAIN\\info\\battleEquipment"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\BattleEquipment\configs\kurzdor\battleequipment\*.json",
            DestSubfolder = @"mods\configs\kurzdor\battleequipment",
            Recurse = true
        });

        all["MAIN\\info\\crucibleProgressTracker"] = AddComponent(all["MAIN\\info"], "MAIN\\info\\crucibleProgressTracker", "Crucible Progress Tracker", false, false, false, 240038L, "CrucibleProgressTracker.png");

        // Вирішальний постріл
        all["MAIN\\info\\finalShot"] = AddComponent(all["MAIN\\info"], "MAIN\\info\\finalShot", "Вирішальний постріл", false, false, false, 2894642, "FinalShot.png");
        all["MAIN\\info\\finalShot"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\FinalShot\me.welnevex.finalshot_0.2.4.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });

        all["MAIN\\info\\vehicleMarkersV2"] = AddComponent(all["MAIN\\info"], "MAIN\\info\\vehicleMarkersV2", "Відлітаючий урон без XVM", false, false, false, 212466, "VehicleMarkersV2.jpg");
        all["MAIN\\info\\vehicleMarkersV2"].PreviewImages.AddRange(new[] { "VehicleMarkersV2.jpg", "VehicleMarkersV2_Settings.png" });
        all["MAIN\\info\\vehicleMarkersV2"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\VehicleMarkersV2\me.welnevex.depdamage.2.5.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true,
            FallbackOnly = true
        });

        // The 26016 passed here is replaced by 34974 on the next line.
        all["MAIN\\info\\destroyedPosition"] = AddComponent(all["MAIN\\info"], "MAIN\\info\\destroyedPosition", "Знищені танки на мапі", false, false, false, 26016, "DestroyedPosition.png");
        all["MAIN\\info\\destroyedPosition"].SizeBytes = 34974;

        // HP у вухах варіанти
        all["MAIN\\info\\playersHealthVariants"] = AddComponent(all["MAIN\\info"], "MAIN\\info\\playersHealthVariants", "HP у вухах команд");
        // panelHP and hpe are this group's two exclusive options. Each has one FallbackOnly wotmod
        // rule and a size taken from its AddComponent call.
        all["MAIN\\stats\\panelHP"] = AddComponent(all["MAIN\\info\\playersHealthVariants"], "MAIN\\stats\\panelHP", "HP: варіант 1", true, false, false, 32865, "PanelHP.jpg");
        all["MAIN\\stats\\panelHP"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\PanelHP\welnevex_hpold_0.2.0.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });
        all["MAIN\\stats\\hpe"] = AddComponent(all["MAIN\\info\\playersHealthVariants"], "MAIN\\stats\\hpe", "HP: варіант 2", true, false, false, 45166L, "HpE.png");
        all["MAIN\\stats\\hpe"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\HpE\me.welnevex.hpe_2.3.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });

        // Статус виявлення
        all["MAIN\\info\\spottedStatusVariants"] = AddComponent(all["MAIN\\info"], "MAIN\\info\\spottedStatusVariants", "Статус виявлення");
        all["MAIN\\stats\\spottedStatus"] = AddComponent(all["MAIN\\info\\spottedStatusVariants"], "MAIN\\stats\\spottedStatus", "Варіант 1", true, false, false, 62719, "SpottedStatus.jpg");
        all["MAIN\\stats\\spottedStatus"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\SpottedStatus\WELNEVEX_SPOT_1.0.0.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });
        // Of the two spotted-status options, only the first has a FallbackOnly rule. This second
        // one copies its wotmod without that flag.
        all["MAIN\\stats\\spottedStatusV1"] = AddComponent(all["MAIN\\info\\spottedStatusVariants"], "MAIN\\stats\\spottedStatusV1", "Варіант 2", true, false, false, 34709L, "SpottedStatusV1.jpg");
        all["MAIN\\stats\\spottedStatusV1"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\SpottedStatus\me_welnevex_spotted_0.1.1.wotmod", DestSubfolder = @"MODS\", Recurse = true });

        // This entry is attached to info here, but it is taken out of both the dictionary and
        // info's Children just before Build returns, so the returned tree never contains it.
        all["MAIN\\gfx\\tankTypeColors"] = AddComponent(all["MAIN\\info"], "MAIN\\gfx\\tankTypeColors", "Кольоровість цілей на мапі", false, false, false, 0, "TankTypeColors.jpg");

        // ?? Гараж очі
        all["MAIN\\garage"] = AddComponent(all["MAIN"], "MAIN\\garage", "?? Гаражі очі", false, false, false, 0, "");

        // No MAIN\\garage\\masters entry is ever created; this id only shares that prefix, and its
        // parent is garage itself. AddMasteryFiles then sets its size from 0 to 252280 and adds
        // its rule.
        all["MAIN\\garage\\masters\\showMastery"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\masters\\showMastery", "Майстри в гаражі", false, false, false, 0, "Masters.png");
        AddMasteryFiles(all["MAIN\\garage\\masters\\showMastery"]);
        all["MAIN\\garage\\hangarClock"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\hangarClock", "Відомість в ангарі на мапі", false, false, false, 106622L, "Hangar_Clock.jpg");
        all["MAIN\\garage\\hangarClock"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\Hangar_Clock\me.under_pressure.watch_0.2.8.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });
        all["MAIN\\garage\\mapHangarStudio"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\mapHangarStudio", "Map Hangar Studio", false, false, false, 892000, "MapHangarStudio.jpg");
        all["MAIN\\garage\\mapHangarStudio"].PreviewImages.AddRange(new[]
        {
            "MapHangarStudio.jpg", "MapHangarStudio_2.jpg", "MapHangarStudio_3.jpg"
        });
        all["MAIN\\garage\\sector3Hangar"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\sector3Hangar", "Ангар «Сектор 3»", false, false, false, 30345L, "Sector3Hangar.png");
        all["MAIN\\garage\\garageProgressBar"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\garageProgressBar", "Garage Progress Bar", false, false, false, 158956L, "GarageProgressBar.jpg");
        all["MAIN\\garage\\crewSkillsPanel"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\crewSkillsPanel", "Tank Info in Hangar", false, false, false, 92520L, "CrewSkillsPanel.png");
        // Setting IsHidden to false keeps the entry visible whatever initial value ModComponent
        // gives the flag.
        all["MAIN\\garage\\crewSkillsPanel"].IsHidden = false;
        all["MAIN\\garage\\battleHits"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\battleHits", "Графіки попадань в бою", false, false, false, 36269000L, "BattleHits.jpg");
        // The size shown is 11140992 bytes, which replaces the 36269000 passed to
        // AddComponent.
        all["MAIN\\garage\\battleHits"].SizeBytes = 11140992L;
        all["MAIN\\garage\\vehicleStatInspector"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\vehicleStatInspector", "Інспектор характеристик техніки", false, false, false, 652960L, "VehicleStatInspector.png");
        all["MAIN\\garage\\replayManager"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\replayManager", "Менеджер реплає", false, false, false, 858994L, "ReplayManager.png");

        all["MAIN\\garage\\oldBattleResults"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\oldBattleResults", "Старі бої результати", false, false, false, 0, "OldBattleResults.png");
        // This is the same explicit enabled state with an empty reason that reducedArmor and
        // ballisticCalculator receive.
        all["MAIN\\garage\\oldBattleResults"].IsEnabled = true;
        all["MAIN\\garage\\oldBattleResults"].DisabledReason = "";

        all["MAIN\\garage\\oldHangarInterface"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\oldHangarInterface", "Старий інтерфейс гаражу", false, false, false, 0, "OldHangarInterface.jpg");
        // This entry is hidden like serverCircle. It keeps size 0, its preview and no file rule.
        all["MAIN\\garage\\oldHangarInterface"].IsHidden = true;

        all["MAIN\\garage\\camoSelector"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\camoSelector", "Голос слота", false, false, false, 0, "CamoSelector.jpg");
        all["MAIN\\garage\\exteriorStudio"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\exteriorStudio", "Exterior Studio", false, false, false, 626651L, "ExteriorStudio.png");
        all["MAIN\\garage\\battleResultUnanonymizer"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\battleResultUnanonymizer", "Відображення гравців у порівнянні бою", false, false, false, 34313L, "BattleResultUnanonymizer.jpg");
        // The size becomes 272566, replacing the 34313 passed above, and the FallbackOnly rule is
        // added on the next line.
        all["MAIN\\garage\\battleResultUnanonymizer"].SizeBytes = 272566L;
        all["MAIN\\garage\\battleResultUnanonymizer"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\BattleResultUnanonymizer\gravity.battle_result_unanonymizer.2.4.1.0.1.5.wotmod", DestSubfolder = @"MODS\", Recurse = true, FallbackOnly = true });
        all["MAIN\\garage\\cllaimClan"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\cllaimClan", "Автоматично забирати нагороди Кланового Кубка", false, false, false, 0, "CllaimCllan.jpg");
        all["MAIN\\garage\\cllaimClan"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\AutoCllaimCllan\*.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\garage\\PetGiftAutoClaim"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\PetGiftAutoClaim", "Автоматично забирати подарунки улюбленців", false, false, false, 28538, "PetGiftAutoClaim.jpg");
        all["MAIN\\garage\\autoVoucherScratcher"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\autoVoucherScratcher", "Автоматично активувати ваучери", false, false, false, 15990L, "AutoVoucherScratcher.png");
        all["MAIN\\garage\\crewBookAutoClaim"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\crewBookAutoClaim", "Автоматично забирати книги екіпажу", false, false, false, 19014L, "CrewBookAutoClaim.png");

        // Equipment passes false for isExclusive, while both of its children pass true, so those
        // two are exclusive alternatives to each other.
        all["MAIN\\garage\\Equipment"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\Equipment", "Оснащення", false, false, false, 0, "");
        all["MAIN\\garage\\Equipment\\quickDemount"] = AddComponent(all["MAIN\\garage\\Equipment"], "MAIN\\garage\\Equipment\\quickDemount", "Швидкий демонтаж", true, false, false, 0, "QuickDemount.jpg");
        all["MAIN\\garage\\Equipment\\quickDemount"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\QuickDemount\*.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        // The display name contains an escaped backslash, so it shows one backslash character.
        // HumanizeId works on the id, not the name, so this backslash never affects that fallback.
        all["MAIN\\garage\\Equipment\\autoEquipmentReturn"] = AddComponent(all["MAIN\\garage\\Equipment"],
            "MAIN\\garage\\Equipment\\autoEquipmentReturn",
            "Автоповернення\\швидкий демонтаж",
            true, false, false, 0, "AutoEquipmentReturn.jpg");
        all["MAIN\\garage\\Equipment\\autoEquipmentReturn"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\AutoEquipmentReturn\*.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\garage\\repair"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\repair", "Швидкий ремонт корпусу", false, false, false, 0, "Repair.jpg");
        all["MAIN\\garage\\repair"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Repair\*.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\garage\\eliteLevelsRemover"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\eliteLevelsRemover", "Складники еліти захистів", false, false, false, 0, "EliteLevelsRemover.jpg");
        all["MAIN\\garage\\eliteLevelsRemover"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\EliteLevelsRemover\mods\*.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\garage\\eliteLevelsRemover"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\EliteLevelsRemover\configs\kurzdor\elitelevelsremover\*",
            DestSubfolder = @"mods\configs\kurzdor\elitelevelsremover",
            Recurse = true
        });

        all["MAIN\\garage\\extraStyleFilters"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\extraStyleFilters", "Доп. фільтри стилю", false, false, false, 0, "ExtraStyleFilters.jpg");
        all["MAIN\\garage\\extraStyleFilters"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\ExtraStyleFilters\*.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\garage\\blackList"] = AddComponent(all["MAIN\\garage"], "MAIN\\garage\\blackList", "Повернення мапа до списку гравців", false, false, false, 0, "BlackList.jpg");
        all["MAIN\\garage\\blackList"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\BlackList\*.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });

        // ?? Параметри графіки
        all["MAIN\\gfx"] = AddComponent(all["MAIN"], "MAIN\\gfx", "?? ПарамеԷ", false, false, false, 0, "");
        // skyDome passes false for isExclusive, while all eight of its children pass true. Two of
        // those children, rozlom and pinkSky, are hidden after creation.
        all["MAIN\\gfx\\skyDome"] = AddComponent(all["MAIN\\gfx"], "MAIN\\gfx\\skyDome", "Ігрове небо", false, false, false, 0, "SkyDome.jpg");
        all["MAIN\\gfx\\skyDome\\dynamicWeather"] = AddComponent(all["MAIN\\gfx\\skyDome"], "MAIN\\gfx\\skyDome\\dynamicWeather", "Динамічна погода", true, false, false, 279457096L, "DynamicWeather.png");
        all["MAIN\\gfx\\skyDome\\dynamicWeather"].PreviewImages.AddRange(new[]
        {
            "DynamicWeather.png", "DynamicWeather_2.png"
        });
        all["MAIN\\gfx\\skyDome\\rozlom"] = AddComponent(all["MAIN\\gfx\\skyDome"], "MAIN\\gfx\\skyDome\\rozlom", "Розлом", true, false, false, 10000000, "Rozlom.jpg");
        all["MAIN\\gfx\\skyDome\\rozlom"].IsHidden = true;

        // fog is the only sky option that gets a file rule. It uses the same SkyDome.jpg preview
        // as its parent.
        all["MAIN\\gfx\\skyDome\\fog"] = AddComponent(all["MAIN\\gfx\\skyDome"], "MAIN\\gfx\\skyDome\\fog", "Кольорове небо (+FPS)", true, false, false, 0, "SkyDome.jpg");
        all["MAIN\\gfx\\skyDome\\fog"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\SkyDome\Hawg_weather.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\gfx\\skyDome\\starsSky"] = AddComponent(all["MAIN\\gfx\\skyDome"], "MAIN\\gfx\\skyDome\\starsSky", "Зоряне небо", true, false, false, 9795000, "StarSky.jpg");
        all["MAIN\\gfx\\skyDome\\skyRain"] = AddComponent(all["MAIN\\gfx\\skyDome"], "MAIN\\gfx\\skyDome\\skyRain", "Дощове небо", true, false, false, 33004037L, "SkyRain.jpg");
        all["MAIN\\gfx\\skyDome\\wafentragerGenesis"] = AddComponent(all["MAIN\\gfx\\skyDome"], "MAIN\\gfx\\skyDome\\wafentragerGenesis", "Небо Wafentrager Genesis", true, false, false, 708191884L, "WafentragerGenesis_1.png");
        all["MAIN\\gfx\\skyDome\\wafentragerGenesis"].PreviewImages.AddRange(new[] { "WafentragerGenesis_1.png", "WafentragerGenesis_2.png" });
        all["MAIN\\gfx\\skyDome\\nightSkyEdit"] = AddComponent(all["MAIN\\gfx\\skyDome"], "MAIN\\gfx\\skyDome\\nightSkyEdit", "Нічне небо Aslain", true, false, false, 71649473L, "NightSkyEdit.png");
        all["MAIN\\gfx\\skyDome\\pinkSky"] = AddComponent(all["MAIN\\gfx\\skyDome"], "MAIN\\gfx\\skyDome\\pinkSky", "Пинкі небо", true, false, false, 5000000, "PinkSky.jpg");
        all["MAIN\\gfx\\skyDome\\pinkSky"].IsHidden = true;

        all["MAIN\\gfx\\damageStickers"] = AddComponent(all["MAIN\\gfx"], "MAIN\\gfx\\damageStickers", "Кольорові пробиття Hyster", false, false, false, 10341210L, "DamageStickerHyster.png");
        all["MAIN\\gfx\\damageStickers"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\DamageStickers\Damage-Sticker-V5-Hyster.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\gfx\\outliningColors"] = AddComponent(all["MAIN\\gfx"], "MAIN\\gfx\\outliningColors", "Кольори обведення танків", false, false, false, 387609, "OutliningColors.png");
        // pinkSheep and purpleTrees pass true for isExclusive directly under gfx, while the other
        // gfx entries around them pass false.
        all["MAIN\\gfx\\pinkSheep"] = AddComponent(all["MAIN\\gfx"], "MAIN\\gfx\\pinkSheep", "Пінкі овечка", true, false, false, 0, "PinkSheep.jpg");
        all["MAIN\\gfx\\purpleTrees"] = AddComponent(all["MAIN\\gfx"], "MAIN\\gfx\\purpleTrees", "Фіолетові дерева", true, false, false, 0, "PurpleTrees.jpg");
        all["MAIN\\gfx\\pinkExhaust"] = AddComponent(all["MAIN\\gfx"], "MAIN\\gfx\\pinkExhaust", "Пінкіе вихлоп мольфар", false, false, false, 0, "PinkExhaust.jpg");
        all["MAIN\\gfx\\pinkExhaust"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\PinkExhaust\*.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\gfx\\whiteTracks"] = AddComponent(all["MAIN\\gfx"], "MAIN\\gfx\\whiteTracks", "Білі сліди гусениць", false, false, false, 17595000L, "WhiteTracks.jpg");
        all["MAIN\\gfx\\whiteCorpses"] = AddComponent(all["MAIN\\gfx"], "MAIN\\gfx\\whiteCorpses", "Білі танки мертві", false, false, false, 47058000L, "WhiteCorpses.jpg");
        // sizeBytes is a long, so 4000000000, which is above int.MaxValue of 2147483647, is stored
        // without overflow. The HD and SD entries share CleanCamo.jpg as their preview.
        all["MAIN\\gfx\\cleanCamo"] = AddComponent(all["MAIN\\gfx"], "MAIN\\gfx\\cleanCamo", "Clean Camo HD (без нячок, ~4 Гб)", false, false, false, 4000000000L, "CleanCamo.jpg");
        all["MAIN\\gfx\\cleanCamoSd"] = AddComponent(all["MAIN\\gfx"], "MAIN\\gfx\\cleanCamoSd", "Clean Camo SD (без нячок, ~1.3 Гб)", false, false, false, 1300000000L, "CleanCamo.jpg");

        // ?? Звуки
        all["MAIN\\sound"] = AddComponent(all["MAIN"], "MAIN\\sound", "?? Звуки", false, false, false, 0, "");
        all["MAIN\\sound\\hitmarker"] = AddComponent(all["MAIN\\sound"], "MAIN\\sound\\hitmarker", "Зміна стандарту + збоку", false, false, false, 0, "Hitmarker.jpg");
        all["MAIN\\sound\\hitmarker"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Hitmarker\mods\Hitmarker.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\sound\\hitmarker"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Hitmarker\configs\Hitmarker.xml",
            DestSubfolder = @"mods\configs",
            Recurse = true
        });
        // The audio xml goes to RESMODS\audioww, the same destination and file name that the voice
        // pack option below uses for its own audio_mods.xml.
        all["MAIN\\sound\\hitmarker"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Hitmarker\res_mods\audioww\audio_mods.xml",
            DestSubfolder = @"RESMODS\audioww",
            Recurse = true
        });
        all["MAIN\\sound\\hitmarkerPro"] = AddComponent(all["MAIN\\sound"], "MAIN\\sound\\hitmarkerPro", "Hitmarker Pro", false, false, false, 176936, "HitmarkerPro.png");
        all["MAIN\\sound\\hitmarkerPro"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\HitmarkerPro\aslain.hitmarkerpro_1.1.03.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        // The group shares its preview image with its first child. Its two children differ in
        // isExclusive: true for the voice pack and false for disableSpecialVoices.
        all["MAIN\\sound\\voiceovers"] = AddComponent(all["MAIN\\sound"], "MAIN\\sound\\voiceovers", "Діалоги взаЇмодії", false, false, false, 0, "Voiceover_Maklukha.png");
        all["MAIN\\sound\\voiceovers\\maklukha"] = AddComponent(all["MAIN\\sound\\voiceovers"], "MAIN\\sound\\voiceovers\\maklukha", "Мопан Маклуха", true, false, false, 43700522L, "Voiceover_Maklukha.png");
        all["MAIN\\sound\\voiceovers\\maklukha"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Voiceovers\audioww\audio_mods.xml",
            DestSubfolder = @"RESMODS\audioww",
            Recurse = true
        });
        all["MAIN\\sound\\voiceovers\\disableSpecialVoices"] = AddComponent(all["MAIN\\sound\\voiceovers"], "MAIN\\sound\\voiceovers\\disableSpecialVoices", "Вимкнути унікальні озвучки командирів", false, false, false, 3526, "DisableSpecialVoices.jpg");
        all["MAIN\\sound\\voiceovers\\disableSpecialVoices"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\DisableSpecialVoices\ridd.disablespecialvoices_1.0.0.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        // sharik and useikaj both pass true for isExclusive and an empty preview. Each copies the
        // contents of its res_mods folder straight into RESMODS\.
        all["MAIN\\sound\\sharik"] = AddComponent(all["MAIN\\sound"], "MAIN\\sound\\sharik", "Сповіщення засвіту Шарік", true, false, false, 19320, "");
        all["MAIN\\sound\\sharik"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\Sharik\res_mods\2.3.1.1\*", DestSubfolder = @"RESMODS\", Recurse = true });
        all["MAIN\\sound\\useikaj"] = AddComponent(all["MAIN\\sound"], "MAIN\\sound\\useikaj", "Сповіщення засвіту Uciekaj!", true, false, false, 39619, "");
        all["MAIN\\sound\\useikaj"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\Useikaj\res_mods\2.3.1.1\*", DestSubfolder = @"RESMODS\", Recurse = true });

        // stun, baseCapture and MuteTier11 share MuteSounds.jpg as their preview, and each has a
        // single wotmod rule.
        all["MAIN\\sound\\stun"] = AddComponent(all["MAIN\\sound"], "MAIN\\sound\\stun", "Виключити звуки боевых эффектов", false, false, false, 0, "MuteSounds.jpg");
        all["MAIN\\sound\\stun"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Sounds\aslain.muteartystunsound.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\sound\\baseCapture"] = AddComponent(all["MAIN\\sound"], "MAIN\\sound\\baseCapture", "Виключити звуки завоювання бази", false, false, false, 0, "MuteSounds.jpg");
        all["MAIN\\sound\\baseCapture"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Sounds\aslain.mutebasecapturesound.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
        all["MAIN\\sound\\MuteTier11"] = AddComponent(all["MAIN\\sound"], "MAIN\\sound\\MuteTier11", "Заглушити танки від 11 лев.", false, false, false, 0, "MuteSounds.jpg");
        all["MAIN\\sound\\MuteTier11"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Sounds\aslain.mute_tier11_mechanic_effects_2.0.1.0.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });


        all["MAIN\\sound\\pre24Sounds"] = AddComponent(all["MAIN\\sound"], "MAIN\\sound\\pre24Sounds", "Заміна звуку пострілів до 2.4", false, false, false, 111710730, "Pre24Sounds.png");

        // ?? Системні
        all["MAIN\\system"] = AddComponent(all["MAIN"], "MAIN\\system", "?? Системні", false, false, false, 0, "");

        // The size is 5 bytes, and the only rule copies one config xml into RESMODS\.
        all["MAIN\\system\\hide"] = AddComponent(all["MAIN\\system"], "MAIN\\system\\hide", "Прихований сервер", false, false, false, 5L, "HideServer.jpg");
        all["MAIN\\system\\hide"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\HideServer\scripts_config.xml",
            DestSubfolder = @"RESMODS\",
            Recurse = true
        });

        all["MAIN\\system\\uiScale"] = AddComponent(all["MAIN\\system"], "MAIN\\system\\uiScale", "Масштабування інтерфейсу", false, false, false, 0, "UiScale.jpg");
        all["MAIN\\system\\uiScale"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\InterfaceScaling\*.wotmod", DestSubfolder = @"MODS\", Recurse = true });
        all["MAIN\\system\\iyouxinScaling"] = AddComponent(all["MAIN\\system"], "MAIN\\system\\iyouxinScaling", "iyoxin масштабування", false, false, false, 729377L, "IyouxinScaling.png");
        all["MAIN\\system\\iyouxinScaling"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\IyouxinScaling\me.poliroid.iyouxin_mod_1.6.2.wotmod", DestSubfolder = @"MODS\", Recurse = true });
        all["MAIN\\system\\fastReconnect"] = AddComponent(all["MAIN\\system"], "MAIN\\system\\fastReconnect", "Швидкий реконект", false, false, false, 2567L, "FastReconnect.png");
        all["MAIN\\system\\fastReconnect"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\FastReconnect\*.wotmod", DestSubfolder = @"MODS\", Recurse = true });
        all["MAIN\\system\\anomaizer"] = AddComponent(all["MAIN\\system"], "MAIN\\system\\anomaizer", "Анонімайзер", false, false, false, 709490L, "Anomaizer.jpg");
        all["MAIN\\system\\anomaizer"].FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Anomaizer\Anomaizer_3.1.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });

        all["MAIN\\system\\spotMeter"] = AddComponent(all["MAIN\\system"], "MAIN\\system\\spotMeter", "SpotMeter у прицельной рамке", false, false, false, 0, "SpotMeter.png");
        // This entry is switched off with the same reason text as the two sight utilities, and it
        // keeps size 0 with no file rule.
        DisableTemporarily(all["MAIN\\system\\spotMeter"]);

        all["MAIN\\system\\serviceMessage"] = AddComponent(all["MAIN\\system"], "MAIN\\system\\serviceMessage", "Очищення центру повідомлень", false, false, false, 5119, "ServiceMessage.jpg");
        all["MAIN\\system\\serviceMessage"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\ServiceMessage\com.welnevex.servicemessage_0.1.0.wotmod", DestSubfolder = @"MODS\", Recurse = true });
        all["MAIN\\system\\discordPresence"] = AddComponent(all["MAIN\\system"], "MAIN\\system\\discordPresence", "Discord Rich Presence", false, false, false, 289635, "DiscordRichPresence.png");

        all["MAIN\\system\\invitesManager"] = AddComponent(all["MAIN\\system"], "MAIN\\system\\invitesManager", "Менеджер запрошень", false, false, false, 270664, "InvitesManager.png");
        // The wotmod goes to MODS\oldskool and its json to mods\configs\oldskool. AddOldSkoolCore
        // then appends the library into MODS\, which gives three rules in that order.
        all["MAIN\\system\\invitesManager"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\InvitesManager\oldskool.invitesMgr_1.0.4.wotmod", DestSubfolder = @"MODS\oldskool", Recurse = true });
        all["MAIN\\system\\invitesManager"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\InvitesManager\invitesMgr.json", DestSubfolder = @"mods\configs\oldskool", Recurse = true });
        AddOldSkoolCore(all["MAIN\\system\\invitesManager"]);

        all["MAIN\\system\\extendedSensitivity"] = AddComponent(all["MAIN\\system"], "MAIN\\system\\extendedSensitivity", "Більш цнучкая Чутливість", false, false, false, 10452, "ExtendedSensitivity.png");
        all["MAIN\\system\\extendedSensitivity"].FilesToCopy.Add(new FileCopyRule { SourceFolder = @"AppFiles\Sensitivity\me.under_pressure.sensitivity_0.0.2.wotmod", DestSubfolder = @"MODS\", Recurse = true });

        // Видаляємо залишок тимчасової категорії, яку WELNEVEX Pack не отримав.
        if (all.Remove("MAIN\\gfx\\tankTypeColors", out var removedTankTypeColors))
        {
            // The result is the tree reached from MAIN, not the dictionary, so detaching the entry
            // from its parent's Children is what keeps it out of the result. Remove supplies the
            // instance, and if the id were absent nothing would happen. The Parent link set by
            // AddComponent is what finds the right Children list.
            removedTankTypeColors.Parent?.Children.Remove(removedTankTypeColors);
        }

        // The dictionary is local and is dropped here. Callers reach every entry only by walking
        // Children down from this single root.
        return new List<ModComponent> { all["MAIN"] };
    }

    /// <summary>
    /// This follows the same pattern as AddMarksFiles for the mastery entry. The sizeBytes of 0
    /// given to AddComponent is replaced with 252_280 bytes.
    /// </summary>
    private static void AddMasteryFiles(ModComponent comp)
    {
        comp.SizeBytes = 252_280L;
        // The method appends rather than replaces, so any rules already on comp remain in place,
        // and this FallbackOnly rule is added after them.
        comp.FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Masters\me.welnevex_under.masters_0.2.5.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true,
            FallbackOnly = true
        });
    }

    /// <summary>
    /// This sets the size and the file rule for the marks component together, so the displayed size
    /// matches the packaged wotmod. SizeBytes is overwritten with the value given here, whatever
    /// sizeBytes was passed to AddComponent.
    /// </summary>
    private static void AddMarksFiles(ModComponent comp)
    {
        // Because the size is assigned and not added, calling this twice on one entry leaves the
        // size at 542869 but appends a second identical rule.
        comp.SizeBytes = 542869L;
        comp.FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Marks\me.welnevex.marks_0.4.4.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true,
            FallbackOnly = true
        });
    }

    /// <summary>
    /// The method appends the shared library rule to the given entry and leaves its size, preview
    /// and state unchanged. In Build, only invitesManager calls it.
    /// </summary>
    private static void AddOldSkoolCore(ModComponent comp)
    {
        comp.FilesToCopy.Add(new FileCopyRule
        {
            SourceFolder = @"AppFiles\Libraries\oldskool.modscore_1.4.1.wotmod",
            DestSubfolder = @"MODS\",
            Recurse = true
        });
    }

    /// <summary>
    /// Build uses this for three entries: balCalcMod, autoAimIndicationPlus and spotMeter. Each
    /// stays in the tree with its size, preview and file rules, and only its state changes.
    /// </summary>
    private static void DisableTemporarily(ModComponent comp)
    {
        comp.IsEnabled = false;
        comp.DisabledReason = "Тимчасово вимкнено.";
        // The selection is cleared as well, so an entry created with isSelected: true cannot be
        // installed while it is switched off.
        comp.IsSelected = false;
    }

    // Фабричний метод

    private static ModComponent AddComponent(
        ModComponent parent, string id, string name,
        bool isExclusive = false, bool isFixed = false, bool isSelected = false,
        long sizeBytes = 0, string previewImage = "")
    {
        // Якщо назва містить символ заміни (пошкоджене кодування), використовуємо запасний варіант.
        if (name.Contains('\uFFFD')) name = HumanizeId(id);
        // After the name, the parameter order is isExclusive, isFixed, isSelected, so Build's
        // positional true, false, false means exclusive, not fixed and not selected. The child
        // records its Parent and is added to the parent's Children, which links them both ways.
        // Names beginning with an ASCII ?? are not the replacement character and pass through
        // unchanged.
        var component = new ModComponent
        {
            Id = id,
            Name = name,
            IsExclusive = isExclusive,
            IsFixed = isFixed,
            IsSelected = isSelected,
            SizeBytes = sizeBytes,
            PreviewImage = previewImage,
            Parent = parent
        };
        // Children are attached in call order, so the order of AddComponent calls in Build is the
        // order in which entries appear under each parent. A null parent creates a root that is not
        // attached anywhere.
        parent?.Children.Add(component);
        // The same instance is attached to the parent and returned for the dictionary. Changes
        // made later through all[id] are therefore the ones the returned tree carries.
        return component;
    }

    /// <summary>
    /// The method takes the text after the last backslash and splits it at camel-case boundaries.
    /// For MAIN\\sound\\MuteTier11, raw is MuteTier11. For an id with no backslash, LastIndexOf
    /// returns -1, so raw is the whole id.
    /// </summary>
    private static string HumanizeId(string id)
    {
        // Запасний варіант для справді пошкоджених рядків кодування.
        var raw = id[(id.LastIndexOf('\\') + 1)..];
        // Only a lowercase letter or digit followed by an uppercase letter gets a space, so runs
        // of capitals stay together. MuteTier11 becomes Mute Tier11, spottedStatusV1 becomes
        // spotted Status V1, and PMOD stays PMOD.
        var text = Regex.Replace(raw, "([a-z0-9])([A-Z])", "$1 $2");
        // Only the first character is upper-cased, so spotted Status V1 becomes Spotted Status V1.
        // If the id ends with a backslash, raw and text are empty and the whole id is returned
        // instead.
        return text.Length == 0 ? id : char.ToUpperInvariant(text[0]) + text[1..];
    }
}
