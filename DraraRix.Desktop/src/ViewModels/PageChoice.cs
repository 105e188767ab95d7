using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One toggle on a page: a label and whether it is picked.</summary>
public sealed partial class PageChoice(string group, string key, string text, string? icon, bool picked) : ObservableObject
{
    /// <summary>Which group this toggle belongs to.</summary>
    public string Group { get; } = group;

    /// <summary>The key the toggle stands for.</summary>
    public string Key { get; } = key;

    /// <summary>The label, in the display language.</summary>
    public string Text => L.Instance.Get(text);

    /// <summary>An optional glyph before the label.</summary>
    public string? Icon { get; } = icon;

    /// <summary>Whether the label shows a glyph.</summary>
    public bool HasIcon => Icon != null;

    /// <summary>Whether the toggle is on.</summary>
    [ObservableProperty]
    private bool _picked = picked;
}
