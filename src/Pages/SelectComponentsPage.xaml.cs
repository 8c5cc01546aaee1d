/*
 * Runs a WPF page where the user picks mod components from a tree held by the main window. A
 * category filter and a search box decide which part of the tree the list shows. Hovering a leaf
 * card animates it and fills a preview pane with its title, description, author, hotkey badge,
 * image gallery and, for some components, a voice sample. Choosing a preset from the combo box or
 * toggling single items both end in the same compatibility rules, which switch off conflicting
 * components and PMOD options. The selection summary (count, total size, top categories) is then
 * rebuilt. `_applyingPreset` and `_selectionUpdateDepth` decide whether an `IsSelected` change
 * counts as a manual edit that marks the selection as custom.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ZalvaVel.Models;
using ZalvaVel.Services;

namespace ZalvaVel.Pages;

public partial class SelectComponentsPage : Page
{
    /// <summary>
    /// Source of the component tree, the PMOD option list, the selected option ids and the preset
    /// name shown elsewhere; also owns the zoom dialog.
    /// </summary>
    private readonly MainWindow _main;
    /// <summary>
    /// Stays false during the constructor's first `RefreshLanguage` call and until the combo is
    /// about to be filled, so preset selection changes before that point are ignored.
    /// </summary>
    private bool _presetReady;
    /// <summary>
    /// Guard raised while the page changes the combo or applies a preset itself; while set,
    /// `IsSelected` changes do not mark the selection as custom and combo changes do not re-apply a
    /// preset.
    /// </summary>
    private bool _applyingPreset;
    /// <summary>
    /// Nesting depth of `BeginSelectionUpdate`/`EndSelectionUpdate`; above zero, component changes
    /// skip the rules, which run once when the outermost batch ends.
    /// </summary>
    private int _selectionUpdateDepth;
    /// <summary>
    /// Whatever `ModTree` currently shows: category roots without a search, or a flat list of
    /// matching leaves with one; `UpdateCounts` counts over it.
    /// </summary>
    private IEnumerable<ModComponent> _visibleRoots = Array.Empty<ModComponent>();
    /// <summary>
    /// Tag of the last clicked category button; empty means every category.
    /// </summary>
    private string _selectedCategoryId = "";
    private ModComponent? _currentPreview;
    private IReadOnlyList<string> _currentPreviewImages = Array.Empty<string>();
    /// <summary>
    /// Index into `_currentPreviewImages`; callers keep it within `[0, Count)` because
    /// `UpdatePreviewImage` indexes with it directly.
    /// </summary>
    private int _currentPreviewImageIndex;
    /// <summary>
    /// One shared player, so starting a new preview stops the sound of the previous one.
    /// </summary>
    private readonly System.Windows.Media.MediaPlayer _voicePreviewPlayer = new();
    /// <summary>
    /// When any of these sky components is selected, the tweaker's sky-fog and clouds PMOD options
    /// are switched off.
    /// </summary>
    private static readonly string[] SkyComponentIds =
    {
        "MAIN\\gfx\\skyDome\\dynamicWeather",
        "MAIN\\gfx\\skyDome\\rozlom",
        "MAIN\\gfx\\skyDome\\fog",
        "MAIN\\gfx\\skyDome\\starsSky",
        "MAIN\\gfx\\skyDome\\skyRain",
        "MAIN\\gfx\\skyDome\\wafentragerGenesis",
        "MAIN\\gfx\\skyDome\\nightSkyEdit",
        "MAIN\\gfx\\skyDome\\pinkSky"
    };

    public SelectComponentsPage(MainWindow main)
    {
        // `InitializeComponent` must run before `RefreshLanguage`, which writes into the named
        // XAML elements.
        _main = main;
        InitializeComponent();
        RefreshLanguage();
        _visibleRoots = GetDefaultVisibleRoots();
        ModTree.ItemsSource = _visibleRoots;

        // Only components that `AllFlat` yields are watched; a hidden node and its whole subtree
        // get no handler.
        foreach (var item in AllFlat(_main.Components))
            item.PropertyChanged += Component_PropertyChanged;

        // Raised before the combo is filled so that the selection made on the next lines is not
        // ignored by `CmbPresets_SelectionChanged`.
        _presetReady = true;
        CmbPresets.ItemsSource = PresetService.BuildPresets();
        CmbPresets.SelectedIndex = 0;
        UpdateCounts();
        UpdateDisk();
    }

    public void RefreshLanguage()
    {
        // Each text is picked by `LanguageService.T` from a Ukrainian and an English variant.
        TitleText.Text = LanguageService.T("Компоненти", "Components");
        PresetLabel.Text = LanguageService.T("Пресет", "Preset");
        SelectedPrefixText.Text = LanguageService.T("Вибрано: ", "Selected: ");
        SelectedSuffixText.Text = LanguageService.T(" компонентів", " components");
        SizePrefixText.Text = LanguageService.T("Розмір: ", "Size: ");
        SearchText.ToolTip = LanguageService.T("Пошук компонентів", "Search components");
        SearchPlaceholderText.Text = LanguageService.T("Пошук компонентів...", "Search components...");
        ModsListTitleText.Text = LanguageService.T("Список модів", "Mod list");
        PreviewEmptyTitleText.Text = LanguageService.T("Наведіть на мод", "Hover a mod");
        PreviewEmptySubtitleText.Text = LanguageService.T("Тут з’явиться прев’ю вибраного моду", "The selected mod preview will appear here");
        PreviewAuthorLabel.Text = LanguageService.T("Автор:", "Author:");
        CategoryAll.Content = LanguageService.T("Усі", "All");
        CategorySights.Content = LanguageService.T("Приціли", "Sights");
        CategoryStats.Content = LanguageService.T("Статистика", "Stats");
        CategoryInfo.Content = LanguageService.T("Інфо", "Info");
        CategoryGarage.Content = LanguageService.T("Ангар", "Garage");
        CategoryGraphics.Content = LanguageService.T("Графіка", "Graphics");
        CategorySounds.Content = LanguageService.T("Звуки", "Sounds");
        CategorySystem.Content = LanguageService.T("Система", "System");

        // The preset list is rebuilt only after construction. The current index is restored under
        // the guard so that reselecting it does not apply the preset again.
        if (_presetReady)
        {
            var selectedIndex = CmbPresets.SelectedIndex;
            _applyingPreset = true;
            try
            {
                CmbPresets.ItemsSource = PresetService.BuildPresets();
                CmbPresets.SelectedIndex = selectedIndex;
            }
            finally { _applyingPreset = false; }

            // Index 0 is treated as the "no preset" entry and -1 as a custom selection; for any
            // other index the stored preset name is left as it is.
            if (selectedIndex == 0)
                _main.SelectedPresetName = LanguageService.T("Без пресета", "No preset");
            else if (selectedIndex < 0)
                _main.SelectedPresetName = LanguageService.T("Свій вибір", "Custom selection");
        }

        UpdateCounts();
        // Re-localizes the texts of an open preview; the image, hotkey and sound are not reloaded.
        if (_currentPreview is not null)
        {
            PreviewTitle.Text = _currentPreview.CleanName;
            SetPreviewDescription(_currentPreview);
            SetPreviewAuthor(_currentPreview);
        }
    }

    /// <summary>
    /// When the first root has children it is used as a wrapper and its children become the top
    /// level; otherwise the whole root list is shown. For example, a single root holding eight
    /// categories yields those eight categories. Any roots after the first are ignored in that
    /// case.
    /// </summary>
    private IEnumerable<ModComponent> GetDefaultVisibleRoots()
    {
        var firstRoot = _main.Components.FirstOrDefault();
        return firstRoot is not null && firstRoot.Children.Count > 0
            ? firstRoot.Children
            : _main.Components;
    }

    private void Component_RowClick(object sender, MouseButtonEventArgs e)
    {
        // A click that started inside the row's CheckBox is left to the CheckBox. Toggling here as
        // well would flip the value back.
        if (FindAncestor<CheckBox>(e.OriginalSource as DependencyObject) is not null)
            return;

        // Only enabled leaf rows toggle, so components disabled by a blocking rule and category
        // rows ignore the click.
        if (sender is not Border { Tag: ModComponent { IsEnabled: true, HasChildren: false } item }) return;
        // The change reaches `Component_PropertyChanged`, which marks the selection as custom and
        // runs the compatibility rules.
        item.IsSelected = !item.IsSelected;

    }

    private void Component_MouseEnter(object sender, MouseEventArgs e)
    {
        // Category rows (with children) get no hover effect or preview; only leaf cards do.
        if (sender is not Border border || border.Tag is not ModComponent { HasChildren: false } item) return;
        AnimateComponentCard(border, isHovered: true);
        SetComponentOutline(border, isHovered: true);
        ShowPreview(item);
    }

    private void Component_MouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not Border border || border.Tag is not ModComponent { HasChildren: false }) return;
        // Both the named glow element with a radial brush and a laid-out card are required. A zero
        // width or height would make the division below produce infinity or NaN.
        if (FindVisualDescendant<Border>(border, "CardPointerGlow") is not { Background: RadialGradientBrush glow } glowBorder
            || border.ActualWidth <= 0 || border.ActualHeight <= 0)
            return;

        // A frozen brush, for example one shared from a resource, cannot be changed, so it is
        // cloned and the clone is given to this card only.
        if (glow.IsFrozen)
        {
            glow = glow.Clone();
            glowBorder.Background = glow;
        }

        var position = e.GetPosition(border);
        // The pointer position becomes a 0–1 fraction of the card and is clamped. For example, x =
        // 5 on a 200-wide card gives 0.025, which is raised to 0.08, so the glow never sits right
        // on the edge.
        var normalized = new Point(
            Math.Clamp(position.X / border.ActualWidth, 0.08, 0.92),
            Math.Clamp(position.Y / border.ActualHeight, 0.10, 0.90));
        glow.Center = normalized;
        glow.GradientOrigin = normalized;
        // Clears any fade-out left by `MouseLeave`; otherwise the animated value would hide the
        // local opacity set next.
        glowBorder.BeginAnimation(UIElement.OpacityProperty, null);
        glowBorder.Opacity = 0.88;
    }

    private void Component_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is not Border border || border.Tag is not ModComponent { HasChildren: false }) return;
        AnimateComponentCard(border, isHovered: false);
        SetComponentOutline(border, isHovered: false);
        // Fades the glow to 0 over 150 ms. This animation holds its value until the next
        // `MouseMove` clears it.
        FindVisualDescendant<Border>(border, "CardPointerGlow")?.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(150)));
    }

    private static void AnimateComponentCard(Border border, bool isHovered)
    {
        // The card needs a scale-then-translate pair. Any other transform is replaced by a fresh
        // identity pair, and whatever it held is dropped.
        if (border.RenderTransform is not TransformGroup { Children.Count: >= 2 } group
            || group.Children[0] is not ScaleTransform scale
            || group.Children[1] is not TranslateTransform translate)
        {
            group = new TransformGroup();
            scale = new ScaleTransform(1, 1);
            translate = new TranslateTransform();
            group.Children.Add(scale);
            group.Children.Add(translate);
            border.RenderTransform = group;
        }

        // A missing or frozen shadow is replaced by an orange glow that starts invisible, because
        // a frozen effect cannot be animated.
        if (border.Effect is not DropShadowEffect shadow || shadow.IsFrozen)
        {
            shadow = new DropShadowEffect
            {
                Color = Color.FromRgb(0xFF, 0x9D, 0x32),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = 0
            };
            border.Effect = shadow;
        }

        // Hover-in takes 140 ms with ease-out and hover-out 170 ms with ease-in-out. With no
        // `From` value, each animation starts at the current value, so an interrupted hover
        // reverses smoothly.
        var duration = new Duration(TimeSpan.FromMilliseconds(isHovered ? 140 : 170));
        var ease = new CubicEase { EasingMode = isHovered ? EasingMode.EaseOut : EasingMode.EaseInOut };
        // Hovered cards grow to 101.2 %, rise 1.2 units and show the shadow at 0.32 opacity;
        // leaving returns all of them to rest.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(isHovered ? 1.012 : 1, duration) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(isHovered ? 1.012 : 1, duration) { EasingFunction = ease });
        translate.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(isHovered ? -1.2 : 0, duration) { EasingFunction = ease });
        shadow.BeginAnimation(DropShadowEffect.OpacityProperty,
            new DoubleAnimation(isHovered ? 0.32 : 0, duration) { EasingFunction = ease });
    }

    private static void SetComponentOutline(Border border, bool isHovered)
    {
        // Does nothing when the card template has no element named `CardHoverOutline`.
        if (FindVisualDescendant<Border>(border, "CardHoverOutline") is not Border outline)
            return;

        outline.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(
            isHovered ? 0.92 : 0,
            TimeSpan.FromMilliseconds(isHovered ? 110 : 150))
        {
            EasingFunction = new CubicEase { EasingMode = isHovered ? EasingMode.EaseOut : EasingMode.EaseInOut }
        });
    }

    /// <summary>
    /// Depth-first, pre-order search that also checks the root itself and returns the first element
    /// with the given name, or null. It walks the whole subtree in the worst case and runs on every
    /// mouse move.
    /// </summary>
    private static T? FindVisualDescendant<T>(DependencyObject root, string name) where T : FrameworkElement
    {
        if (root is T element && element.Name == name)
            return element;

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            if (FindVisualDescendant<T>(VisualTreeHelper.GetChild(root, index), name) is { } match)
                return match;
        }

        return null;
    }

    /// <summary>
    /// Walks up the visual tree from the element itself and returns the first T, or null when the
    /// start is null or no ancestor is a T.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // `VisualTreeHelper.GetParent` accepts only visuals, so content elements such as a `Run`
        // inside text step up through the logical tree instead.
        while (current is not null and not T)
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);

        return current as T;
    }

    /// <summary>
    /// Filters again on every keystroke.
    /// </summary>
    private void SearchText_Changed(object sender, TextChangedEventArgs e) => ApplyFilters();

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Reacts only to Ctrl plus the top-row 1 key with no other modifier; Ctrl+Shift+1 and the
        // numpad key are ignored. The preview event sees the key before the focused control does.
        if (e.Key != Key.D1 || Keyboard.Modifiers != ModifierKeys.Control)
            return;

        SearchText.Focus();
        SearchText.SelectAll();
        e.Handled = true;
    }

    private void CategoryFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton button)
            return;

        // A button without a Tag yields an empty id, which shows every category.
        _selectedCategoryId = button.Tag?.ToString() ?? "";
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        // A query of only whitespace trims to empty and counts as no search.
        var query = (SearchText.Text ?? string.Empty).Trim();
        var categoryRoots = GetDefaultVisibleRoots().ToList();

        // Highlighting covers every non-hidden leaf in the whole tree, whatever category is
        // chosen.
        foreach (var component in AllFlat(_main.Components))
            component.IsSearchHighlighted = query.Length > 0 && !component.HasChildren && Matches(component, query);

        if (!string.IsNullOrWhiteSpace(_selectedCategoryId))
        {
            // The category id is compared case-insensitively against the default roots; an unknown
            // id leaves the list empty.
            var selectedCategory = categoryRoots.FirstOrDefault(component =>
                component.Id.Equals(_selectedCategoryId, StringComparison.OrdinalIgnoreCase));
            // Without a query the category's `VisibleChildren` are shown. With a query, the
            // category itself becomes the only root so that the flattening below searches all of
            // its descendants.
            categoryRoots = selectedCategory is null
                ? new List<ModComponent>()
                : query.Length == 0
                    ? selectedCategory.VisibleChildren.ToList()
                    : new List<ModComponent> { selectedCategory };
        }

        // With a query, the tree becomes a flat list of matching leaves. For example, "sky" with
        // the graphics category gives only graphics leaves whose name, id or description contains
        // "sky".
        _visibleRoots = query.Length == 0
            ? categoryRoots
            : AllFlat(categoryRoots)
                .Where(component => !component.HasChildren && Matches(component, query))
                .ToList();

        ModTree.ItemsSource = _visibleRoots;
        AnimateModListRefresh();
        UpdateCounts();
    }

    private void AnimateModListRefresh()
    {
        // The list drops to 0.72 opacity and fades back to 1 over 115 ms. Clearing the running
        // animation first lets quick typing restart the fade.
        var duration = new Duration(TimeSpan.FromMilliseconds(115));
        ModTree.BeginAnimation(OpacityProperty, null);
        ModTree.Opacity = 0.72;
        ModTree.BeginAnimation(OpacityProperty, new DoubleAnimation(1, duration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        });
    }

    /// <summary>
    /// Case-insensitive substring test on display name, name, id and short description, with null
    /// fields read as empty. An empty query would match everything, so callers only pass non-empty
    /// ones.
    /// </summary>
    private static bool Matches(ModComponent component, string query)
    {
        return (component.DisplayName ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
            || (component.Name ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
            || (component.Id ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
            || (component.ShortDescription ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Fills every part of the preview for the hovered leaf and restarts its gallery at the first
    /// image.
    /// </summary>
    private void ShowPreview(ModComponent component)
    {
        _currentPreview = component;
        PreviewEmpty.Visibility = Visibility.Collapsed;
        PreviewCard.Visibility = Visibility.Visible;
        PreviewTitle.Text = component.CleanName;
        var hotkey = GetPreviewHotkey(component);
        PreviewHotkeyText.Text = hotkey;
        // Components with no known hotkey get an empty string, which hides the badge.
        PreviewHotkeyBadge.Visibility = string.IsNullOrWhiteSpace(hotkey) ? Visibility.Collapsed : Visibility.Visible;
        SetPreviewDescription(component);
        SetPreviewAuthor(component);
        PlayVoicePreview(component);
        // A non-empty `PreviewImages` list wins even if all of its entries are blank; then the
        // gallery is empty and `PreviewImage` is not used as a fallback.
        _currentPreviewImages = component.PreviewImages.Count > 0
            ? component.PreviewImages.Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
            : string.IsNullOrWhiteSpace(component.PreviewImage) ? Array.Empty<string>() : new[] { component.PreviewImage };
        _currentPreviewImageIndex = 0;
        UpdatePreviewImage();
    }

    private void UpdatePreviewImage()
    {
        // Starts from the placeholder state, so a failed, null or missing image leaves the emoji
        // showing and the interaction hint hidden.
        PreviewImage.Source = null;
        PreviewEmoji.Visibility = Visibility.Visible;
        PreviewInteractionHint.Visibility = Visibility.Collapsed;
        // Previous and next buttons, right-click paging and the dot strip only apply to two or
        // more images.
        var hasGallery = _currentPreviewImages.Count > 1;
        PreviewInteractionHint.Text = hasGallery
            ? LanguageService.T("ЛКМ по прев’ю — збільшити · ПКМ — перегорнути фото", "Left-click preview — enlarge · Right-click — next image")
            : LanguageService.T("ЛКМ по прев’ю — збільшити фото", "Left-click preview — enlarge image");
        PreviewImage.ToolTip = hasGallery
            ? LanguageService.T("ЛКМ — збільшити · ПКМ — наступне фото", "Left-click to enlarge · Right-click for next image")
            : LanguageService.T("Натисніть, щоб збільшити", "Click to enlarge");
        PreviewPreviousButton.Visibility = hasGallery ? Visibility.Visible : Visibility.Collapsed;
        PreviewNextButton.Visibility = hasGallery ? Visibility.Visible : Visibility.Collapsed;
        PreviewDotsBackground.Visibility = hasGallery ? Visibility.Visible : Visibility.Collapsed;
        UpdatePreviewDots();
        if (_currentPreviewImages.Count == 0)
            return;

        try
        {
            // A load that throws is treated like one that returns null: the placeholder stays.
            var image = ResourceExtractor.LoadPreviewImage(_currentPreviewImages[_currentPreviewImageIndex]);
            if (image is null)
                return;
            PreviewImage.Source = image;
            PreviewEmoji.Visibility = Visibility.Collapsed;
            PreviewInteractionHint.Visibility = Visibility.Visible;
            AnimatePreviewTransition();
        }
        catch
        {
            PreviewImage.Source = null;
            PreviewEmoji.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Over 220 ms, a veil fades from 0.34 to 0, the image fades in, and, if the image's render
    /// transform is a `ScaleTransform`, it shrinks from 103.5 % to its normal size.
    /// </summary>
    private void AnimatePreviewTransition()
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(220));
        // Clearing the running animation first lets a new transition restart from its start values
        // even in the middle of an earlier one.
        PreviewTransitionVeil.BeginAnimation(OpacityProperty, null);
        PreviewTransitionVeil.Opacity = 0.34;
        PreviewTransitionVeil.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, duration));

        PreviewImage.BeginAnimation(OpacityProperty, null);
        PreviewImage.Opacity = 0;
        PreviewImage.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, duration));

        if (PreviewImage.RenderTransform is ScaleTransform previewScale)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            previewScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(1.035, 1, duration) { EasingFunction = ease });
            previewScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(1.035, 1, duration) { EasingFunction = ease });
        }
    }

    private void PreviewPrevious_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPreviewImages.Count < 2) return;
        // `Count` is added before the remainder because C# `%` keeps the sign: index 0 of 3 gives
        // (0 - 1 + 3) % 3 = 2, the last image.
        _currentPreviewImageIndex = (_currentPreviewImageIndex - 1 + _currentPreviewImages.Count) % _currentPreviewImages.Count;
        UpdatePreviewImage();
    }

    private void PreviewNext_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPreviewImages.Count < 2) return;
        // Wraps to the first image: index 2 of 3 gives 3 % 3 = 0.
        _currentPreviewImageIndex = (_currentPreviewImageIndex + 1) % _currentPreviewImages.Count;
        UpdatePreviewImage();
    }

    private void PreviewImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The zoom opens only once an image has actually loaded.
        if (_currentPreviewImages.Count == 0 || PreviewImage.Source is null)
            return;

        // Opens a modal dialog owned by the main window, starting at the current image; a fixed
        // title is used when no preview component is set.
        var zoomWindow = new PreviewZoomWindow(_currentPreview?.CleanName ?? "WELNEVEX Pack", _currentPreviewImages, _currentPreviewImageIndex)
        {
            Owner = _main
        };
        zoomWindow.ShowDialog();
        // After the dialog closes, the pane follows the image the user ended on inside it.
        if (zoomWindow.CurrentIndex != _currentPreviewImageIndex)
        {
            _currentPreviewImageIndex = zoomWindow.CurrentIndex;
            UpdatePreviewImage();
        }
    }

    private void PreviewImage_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Right-click pages only through a loaded gallery of two or more images. The event is
        // marked handled only when it actually pages.
        if (_currentPreviewImages.Count < 2 || PreviewImage.Source is null)
            return;
        _currentPreviewImageIndex = (_currentPreviewImageIndex + 1) % _currentPreviewImages.Count;
        UpdatePreviewImage();
        e.Handled = true;
    }

    private void UpdatePreviewDots()
    {
        // Dots are rebuilt on every image change; the old ellipses go away with their handlers.
        PreviewDotsPanel.Children.Clear();
        for (var index = 0; index < _currentPreviewImages.Count; index++)
        {
            // The current dot is 16 wide and in the accent color, the others 7 wide and in the
            // tertiary color. Each dot's Tag holds its image index.
            var dot = new Ellipse
            {
                Width = index == _currentPreviewImageIndex ? 16 : 7,
                Height = 7,
                Margin = new Thickness(3, 0, 3, 0),
                Fill = index == _currentPreviewImageIndex ? (System.Windows.Media.Brush)FindResource("Accent") : (System.Windows.Media.Brush)FindResource("TextTertiary"),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = index
            };
            dot.MouseLeftButtonDown += PreviewDot_Click;
            PreviewDotsPanel.Children.Add(dot);
        }
    }

    private void PreviewDot_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Ellipse { Tag: int index }) return;
        _currentPreviewImageIndex = index;
        UpdatePreviewImage();
    }

    private void CmbPresets_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
       // Ignores changes before setup, changes made by the page under its guard, and a cleared
       // selection (index -1 has no `ModPreset` item).
       if (!_presetReady || _applyingPreset || CmbPresets.SelectedItem is not ModPreset preset) return;
        _main.SelectedPresetName = preset.Name;
        // The guard keeps each `IsSelected` change made by the preset from switching the combo
        // back to a custom selection.
        _applyingPreset = true;
        try
        {
            PresetService.ApplyPreset(_main.Components, _main.PmodFunctions, preset);
            // The selected PMOD ids are rebuilt from the options' own `IsSelected` flags after the
            // preset set them.
            _main.SelectedPmodFunctionIds.Clear();
            foreach (var option in _main.PmodFunctions.Where(option => option.IsSelected))
                _main.SelectedPmodFunctionIds.Add(option.Id);
            // Compatibility rules run after the preset is applied and under its guard, so a preset
            // that selects conflicting items is corrected here and keeps its name.
            ApplyCompatibilityRules();
        }
        finally { _applyingPreset = false; }
        // The summary is refreshed after the guard is cleared. Refreshing the preview also replays
        // its voice sample.
        UpdateDisk();
        if (_currentPreview is not null) ShowPreview(_currentPreview);
    }

    /// <summary>
    /// Shows the custom state in the combo without applying any preset; the stored preset name is
    /// not changed here.
    /// </summary>
    public void ShowManualSelection()
    {
        _applyingPreset = true;
        try { CmbPresets.SelectedIndex = -1; }
        finally { _applyingPreset = false; }
        UpdateDisk();
        // The rules run after the guard is cleared, so any `IsSelected` change they raise goes
        // through `Component_PropertyChanged`.
        ApplyCompatibilityRules();
    }

    /// <summary>
    /// Moves the combo to the first entry without applying it, because the guard makes
    /// `CmbPresets_SelectionChanged` return early.
    /// </summary>
    public void ShowNoPresetSelection()
    {
        _applyingPreset = true;
        try { CmbPresets.SelectedIndex = 0; }
        finally { _applyingPreset = false; }
        UpdateDisk();
        ApplyCompatibilityRules();
    }
    /// <summary>
    /// Calls must be paired with `EndSelectionUpdate`. For example, Begin, Begin, End leaves depth
    /// 1 and does nothing; the next End reaches 0 and runs the rules and summary once.
    /// </summary>
    public void BeginSelectionUpdate()
    {
        _selectionUpdateDepth++;
    }

    public void EndSelectionUpdate()
    {
        // An extra End at depth zero is ignored, so the counter never goes negative.
        if (_selectionUpdateDepth == 0)
            return;

        _selectionUpdateDepth--;
        if (_selectionUpdateDepth != 0)
            return;

        ApplyCompatibilityRules();
        UpdateDisk();
    }
    private void Component_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only `IsSelected` changes matter; changes to highlight, enabled state or other
        // properties are ignored.
        if (e.PropertyName != nameof(ModComponent.IsSelected)) return;
        if (_applyingPreset || _selectionUpdateDepth > 0) return;
        _main.SelectedPresetName = LanguageService.T("Свій вибір", "Custom selection");
        // The combo moves to -1 without the guard; its handler still returns because no
        // `ModPreset` is then selected.
        CmbPresets.SelectedIndex = -1;
        // The changed component is passed on, so in a switch pair the item the user just picked is
        // the one kept.
        ApplyCompatibilityRules(sender as ModComponent);
        UpdateDisk();
    }

    private void ApplyCompatibilityRules(ModComponent? changed = null)
    {
        // Lookup keyed by id, ignoring case, over non-hidden components; two such components with
        // the same id make `ToDictionary` throw.
        var all = AllFlat(_main.Components).ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);

        // Each pair below may not be selected together; the rules for PMOD options and the
        // blocking rule follow after.
        ApplySwitchExclusion(all, changed, "MAIN\\sights\\ballisticCalculator", "MAIN\\PMOD\\reducedArmor");
        ApplySwitchExclusion(all, changed, "MAIN\\gfx\\cleanCamo", "MAIN\\gfx\\cleanCamoSd");
        ApplySwitchExclusion(all, changed, "MAIN\\garage\\mapHangarStudio", "MAIN\\garage\\sector3Hangar");
        ApplySwitchExclusion(all, changed, "MAIN\\garage\\masters\\style", "MAIN\\stats\\MOE");
        foreach (var skyId in SkyComponentIds)
        {
            ApplyPmodFunctionExclusion(changed, skyId, "MAIN\\gfx\\tweaker\\skyFog");
            ApplyPmodFunctionExclusion(changed, skyId, "MAIN\\gfx\\tweaker\\clouds");
        }

        // Each PMOD rule works in one direction: the component stays and only the option is
        // switched off.
        ApplyPmodFunctionExclusion(changed, "MAIN\\gfx\\pinkExhaust", "MAIN\\gfx\\tweaker\\exhaustSmoke");

        // The blocking rule runs last and re-enables its targets on every pass when the blocker is
        // off.
        ApplyBlockingExclusion(all, "MAIN\\garage\\oldHangarInterface",
            "MAIN\\garage\\garageProgressBar",
            "MAIN\\garage\\crewSkillsPanel");
    }

    /// <summary>
    /// When the blocker is selected, each blocked component is deselected along with its children,
    /// disabled and given a reason. When the blocker is off, they are enabled and the reason is
    /// cleared. A missing blocker leaves them as they are, and missing blocked ids are skipped.
    /// </summary>
    private static void ApplyBlockingExclusion(Dictionary<string, ModComponent> all, string blockerId, params string[] blockedIds)
    {
        if (!all.TryGetValue(blockerId, out var blocker))
            return;

        foreach (var blockedId in blockedIds)
        {
            if (!all.TryGetValue(blockedId, out var blocked))
                continue;

            if (blocker.IsSelected)
            {
                if (blocked.IsSelected)
                    blocked.SetSelected(false, propagateToChildren: true, applyOnChange: true);

                // A disabled component can no longer be toggled by a row click, which requires
                // `IsEnabled`.
                blocked.IsEnabled = false;
                blocked.DisabledReason = LanguageService.T("Несумісно зі старим інтерфейсом ангару.", "Incompatible with the old garage interface.");
            }
            else
            {
                blocked.IsEnabled = true;
                blocked.DisabledReason = "";
            }
        }
    }

    private void SetPreviewDescription(ModComponent component)
    {
        // The description is replaced with a single plain run each time.
        PreviewDescription.Inlines.Clear();
        PreviewDescription.Inlines.Add(new System.Windows.Documents.Run(component.ShortDescription));
    }

    private void SetPreviewAuthor(ModComponent component)
    {
        var author = component.AuthorName;
        PreviewAuthorName.Text = author;
        // The author line is hidden when the name is blank.
        PreviewAuthorPanel.Visibility = string.IsNullOrWhiteSpace(author) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Both ids must exist, or nothing changes. Both are re-enabled with their reasons cleared on
    /// every pass, even when no conflict exists.
    /// </summary>
    private static void ApplySwitchExclusion(Dictionary<string, ModComponent> all, ModComponent? changed, string firstId, string secondId)
    {
        if (!all.TryGetValue(firstId, out var first) || !all.TryGetValue(secondId, out var second))
            return;

        first.IsEnabled = true;
        first.DisabledReason = "";
        second.IsEnabled = true;
        second.DisabledReason = "";

        if (!first.IsSelected || !second.IsSelected)
            return;

        // The one not just changed is dropped. If the user selects `cleanCamoSd` while `cleanCamo`
        // is on, `cleanCamo` is deselected. With no changed item, as after a preset, the second id
        // of the pair is the one deselected.
        if (ReferenceEquals(changed, second))
            first.SetSelected(false, propagateToChildren: true, applyOnChange: true);
        else
            second.SetSelected(false, propagateToChildren: true, applyOnChange: true);
    }
    private void ApplyPmodFunctionExclusion(ModComponent? changed, string componentId, string optionId)
    {
        // Searches the tree and the option list afresh, with ids compared case-insensitively;
        // nothing happens unless both are found and both are selected.
        var component = AllFlat(_main.Components).FirstOrDefault(item => item.Id.Equals(componentId, StringComparison.OrdinalIgnoreCase));
        var option = _main.PmodFunctions.FirstOrDefault(item => item.Id.Equals(optionId, StringComparison.OrdinalIgnoreCase));
        if (component is null || option is null || !component.IsSelected || !option.IsSelected)
            return;

        // The option is turned off and its id is also removed from the main window's list of
        // selected ids, so both records stay in step.
        option.IsSelected = false;
        _main.SelectedPmodFunctionIds.Remove(optionId);
    }
    private void PlayVoicePreview(ModComponent component)
    {
        // Stopping first means hovering a component without a sample silences the previous one.
        _voicePreviewPlayer.Stop();
        var soundName = GetVoicePreviewSound(component);
        if (string.IsNullOrWhiteSpace(soundName))
            return;

        // The sound file is extracted only when it is needed; a blank path means nothing plays.
        var path = ResourceExtractor.ExtractAssetOnDemand("Sounds/" + soundName);
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Errors from opening or playing are swallowed, so a bad file simply stays silent.
        try
        {
            _voicePreviewPlayer.Open(new Uri(path, UriKind.Absolute));
            _voicePreviewPlayer.Volume = 0.85;
            _voicePreviewPlayer.Play();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only three component ids, compared ignoring case, have a sample; every other id returns
    /// null.
    /// </summary>
    private static string? GetVoicePreviewSound(ModComponent component)
    {
        if (component.Id.Equals("MAIN\\sound\\voiceovers\\maklukha", StringComparison.OrdinalIgnoreCase))
            return "snd_Maluha.wav";

        if (component.Id.Equals("MAIN\\sound\\sharik", StringComparison.OrdinalIgnoreCase))
            return "snd_sharik.mp3";

        if (component.Id.Equals("MAIN\\sound\\useikaj", StringComparison.OrdinalIgnoreCase))
            return "snd_useikaj.mp3";

        return null;
    }

    private static string GetPreviewHotkey(ModComponent component)
    {
        // Lower-casing the id makes the match case-insensitive against the lower-case keys;
        // unknown ids give an empty string.
        return component.Id.ToLowerInvariant() switch
        {
            "main\\pmod\\videomode" => "F3",
            "main\\pmod\\freecam" => "Left Shift + F3",
            "main\\pmod\\cinematicfreecam" => "Caps Lock + F3",
            "main\\garage\\maphangarstudio" => "Ctrl + F11",
            "main\\garage\\oldhangarinterface" => "Ctrl + I",
            "main\\system\\fastreconnect" => "Ctrl + K",
            _ => string.Empty
        };
    }

    private void UpdateCounts()
    {
        // Counts every non-hidden node under the visible roots, category nodes included. In search
        // mode the list is flat, so only the matching leaves are counted.
        var visibleCount = AllFlat(_visibleRoots).Count();
        ModsCountLabel.Text = LanguageService.T($"{visibleCount} пунктів", $"{visibleCount} items");
    }

    private void UpdateDisk()
    {
        // Only selected leaves across the whole tree count, whatever filter is shown, so category
        // rows never add their size twice.
        var selected = AllFlat(_main.Components).Where(c => c.IsSelected && !c.HasChildren).ToList();
        var total = selected.Sum(c => c.SizeBytes);
        SelectedCountLabel.Text = selected.Count.ToString();
        SelectedSizeLabel.Text = FormatSize(total);
        SelectedCategoriesPanel.Children.Clear();

        // Picks at most three categories, ordered by selected count and then by name, with names
        // grouped ignoring case. For example, 5 graphics, 2 sounds and 2 garage items give chips
        // "Graphics · 5", "Garage · 2" and "Sounds · 2". Leaves with no category are skipped.
        var topCategories = selected
            .Select(item => GetTopCategory(item))
            .Where(item => item is not null)
            .GroupBy(item => item!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .Take(3);

        foreach (var category in topCategories)
        {
            var categoryBorder = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("AccentSoft"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("AccentSoftBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 3, 7, 3),
                Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock
                {
                    Text = $"{category.Key} · {category.Count()}",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("AccentHover")
                }
            };

            SelectedCategoriesPanel.Children.Add(categoryBorder);
        }
    }

    private static string? GetTopCategory(ModComponent component)
    {
        // The climb stops at a category under the root, as the tree shows the wrapper root's
        // children as its top level.
        var pointer = component;
        while (pointer.Parent is not null && !pointer.IsTopLevelCategory)
            pointer = pointer.Parent;

        // Returns null when the node reached has no children, for example a leaf that is itself
        // marked as a top-level category.
        return pointer.HasChildren ? pointer.CleanName : null;
    }

    private static string FormatSize(long bytes)
    {
        // Uses decimal units with the current culture's separator. For example, 1,500,000,000
        // bytes gives "1.50 GB", 250,000,000 gives "250.0 MB", and 0 gives "0.0 MB".
        return bytes >= 1_000_000_000 ? $"{bytes / 1_000_000_000.0:F2} GB" : $"{bytes / 1_000_000.0:F1} MB";
    }

    /// <summary>
    /// Lazy depth-first walk that yields each parent before its children. A hidden node is skipped
    /// together with its whole subtree, and every call walks the tree again.
    /// </summary>
    private IEnumerable<ModComponent> AllFlat(IEnumerable<ModComponent> list)
    {
        foreach (var component in list)
        {
            if (component.IsHidden)
                continue;

            yield return component;
            foreach (var child in AllFlat(component.Children))
                yield return child;
        }
    }
}
