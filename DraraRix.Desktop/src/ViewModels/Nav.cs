using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One sidebar entry. Text is localised, Active marks the open page.</summary>
public sealed partial class NavItem : ObservableObject
{
    [ObservableProperty] private bool _active;
    /// <summary>The page's stable name.</summary>
    public string Key { get; }
    /// <summary>The item behind this entry; falls back to the key.</summary>
    public string Id { get; }
    /// <summary>The group the item belongs to, kept so a favourite shows where it lives.</summary>
    public string Group { get; }
    /// <summary>The group's name, for a favourite to point at where it came from.</summary>
    public string GroupText => L.Instance.Get(MenuPlan.GroupLabel(Group));
    /// <summary>Hidden from the nav.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HiddenNote))]
    private bool _hidden;
    [ObservableProperty] private bool _favourite;

    public NavItem(string key, string label, string icon, string permission, string kbd, Type page,
                   string? id = null, string group = "")
    {
        Key = key;
        Label = label;
        Icon = icon;
        Permission = permission;
        Kbd = kbd;
        Page = page;
        // Without an id the key doubles as the id, so two entries for one page need an explicit id
        // to differ.
        Id = id ?? key;
        Group = group;
        // Any change on L.Instance raises Text and GroupText, so captions follow a language switch
        // without rebuilding the item. The handler captures this item, so the item lives as long
        // as L.Instance does.
        L.Instance.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Text));
            OnPropertyChanged(nameof(GroupText));
        };
    }

    public string Text => L.Instance.Get(Label);
    public string Label { get; }
    public string Icon { get; }
    public string Permission { get; }
    public string Kbd { get; }
    public Type Page { get; }

    /// <summary>
    /// Empty when shown, so a binding can append it to the caption unconditionally.
    /// </summary>
    public string HiddenNote => Hidden ? " · " + L.Instance.Get("Hidden") : "";
}

/// <summary>A collapsible group of nav items.</summary>
public sealed partial class NavSection : ObservableObject
{
    [ObservableProperty] private bool _collapsed;

    public string Title { get; }
    public string Key { get; }
    public IReadOnlyList<NavItem> Items { get; }

    public NavSection(string title, IReadOnlyList<NavItem> items, string? key = null, bool collapsed = false)
    {
        Title = title;
        Items = items;
        Key = key ?? title;
        _collapsed = collapsed;
        // Same refresh as on items: a language change re-raises Text so the upper-cased title is
        // localised again.
        L.Instance.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Text));
    }

    /// <summary>
    /// Upper-cased after lookup, so the translation table keeps normal case; invariant casing gives
    /// the same result in every culture.
    /// </summary>
    public string Text => L.Instance.Get(Title).ToUpperInvariant();

    /// <summary>Favourite entries share this group, so only one is active at a time.</summary>
    public string RadioGroup => Key == "favourites" ? "nav-favourites" : "nav";
}
