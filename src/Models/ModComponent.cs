using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalvaVel.Models;

/// <summary>
/// One entry of the component tree that ComponentsConfig builds: a category or an installable
/// mod with the file rules that copy it.
/// </summary>
public class ModComponent : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isEnabled = true;
    private bool _isSearchHighlighted;

    public string Id   { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsExclusive { get; set; }
    public bool IsFixed { get; set; }
    public long SizeBytes { get; set; }
    public string PreviewImage { get; set; } = "";
    public List<string> PreviewImages { get; } = new();
    public ModComponent? Parent { get; set; }
    public List<ModComponent> Children { get; } = new();
    public List<FileCopyRule> FilesToCopy { get; } = new();
    public string DisabledReason { get; set; } = "";
    public bool IsHidden { get; set; }
    /// <summary>
    /// No entry of the catalogue names its author; the preview hides the author line while empty.
    /// </summary>
    public string AuthorName { get; set; } = "";

    public bool IsSelected
    {
        get => _isSelected;
        set => SetSelected(value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value) return;
            _isEnabled = value;
            OnPropertyChanged();
        }
    }

    public bool IsSearchHighlighted
    {
        get => _isSearchHighlighted;
        set
        {
            if (_isSearchHighlighted == value) return;
            _isSearchHighlighted = value;
            OnPropertyChanged();
        }
    }

    public bool HasChildren => Children.Count > 0;
    public IEnumerable<ModComponent> VisibleChildren => Children.Where(c => !c.IsHidden);
    /// <summary>
    /// A category placed directly under the root.
    /// </summary>
    public bool IsTopLevelCategory => Parent is { Parent: null } && HasChildren;
    /// <summary>
    /// Category names start with a run of symbols (shown as "??" where the glyphs were lost);
    /// the clean name drops that run and the spaces after it.
    /// </summary>
    public string CleanName => new(Name.SkipWhile(ch => ch == '?' || char.IsWhiteSpace(ch) || char.IsSymbol(ch) || char.IsSurrogate(ch)).ToArray());
    public string DisplayName => CleanName;
    public string ShortDescription => !IsEnabled && !string.IsNullOrWhiteSpace(DisabledReason) ? DisabledReason : DisplayName;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A fixed component is never cleared and a disabled one never selected.
    /// propagateToChildren gives the value to the visible, enabled children (a choose-one group
    /// among them keeps a single member: the one already selected, else the first);
    /// applyOnChange makes a selected exclusive component clear its exclusive siblings.
    /// Ancestors are left as they are.
    /// </summary>
    public void SetSelected(bool value, bool propagateToChildren = true, bool applyOnChange = true)
    {
        if (value && !IsEnabled) return;
        if (!value && IsFixed) return;

        if (_isSelected != value)
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }

        if (value && applyOnChange && IsExclusive && Parent is not null)
        {
            foreach (var sibling in Parent.Children.Where(s => s != this && s.IsExclusive && s.IsSelected))
                sibling.SetSelected(false, propagateToChildren, false);
        }

        if (!propagateToChildren) return;

        var children = Children.Where(c => !c.IsHidden && c.IsEnabled).ToList();
        foreach (var child in children.Where(c => !value || !c.IsExclusive))
            child.SetSelected(value, true, applyOnChange);

        if (value)
        {
            var exclusive = children.Where(c => c.IsExclusive).ToList();
            var chosen = exclusive.FirstOrDefault(c => c.IsSelected) ?? exclusive.FirstOrDefault();
            chosen?.SetSelected(true, true, true);
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
