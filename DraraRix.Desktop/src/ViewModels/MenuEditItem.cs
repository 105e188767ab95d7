using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A page as one row in the shape editor. Text and the group header are read from the
/// dictionary each time they are asked for.</summary>
public sealed class MenuEditItem : ObservableObject
{
    public MenuEditItem(MenuEntry entry, string group, bool hidden, bool favourite)
    {
        Entry = entry;
        Group = group;
        Hidden = hidden;
        Favourite = favourite;
    }

    public MenuEntry Entry { get; }
    public string Id => Entry.Id;
    public string Group { get; }
    public string Text => L.Instance.Get(Entry.Label);
    public string GroupText => L.Instance.Get(MenuPlan.GroupLabel(Group));
    public string Icon => Entry.Icon;

    public bool Hidden { get; }
    public bool Favourite { get; }

    /// <summary>
    /// Set by the builder at creation; the row never works out its own position.
    /// </summary>
    public bool CanUp { get; init; }
    public bool CanDown { get; init; }
}

/// <summary>One group of rows in the shape editor.</summary>
public sealed class MenuEditGroup
{
    public MenuEditGroup(string key, IReadOnlyList<MenuEditItem> items, bool collapsed)
    {
        Key = key;
        Items = items;
        Collapsed = collapsed;
    }

    public string Key { get; }
    public string Text => L.Instance.Get(MenuPlan.GroupLabel(Key));
    public IReadOnlyList<MenuEditItem> Items { get; }
    public bool Collapsed { get; }
    public bool CanUp { get; init; }
    public bool CanDown { get; init; }

    public string HiddenText
    {
        get
        {
            // Counts hidden rows in this group; it gives "" when there are none, so no label
            // shows.
            int h = Items.Count(i => i.Hidden);
            return h == 0 ? "" : L.T(":n hidden", ("n", h));
        }
    }
}
