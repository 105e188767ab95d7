/*
 * The view model for a page that edits the menu layout: it builds editable rows from the shell's
 * current layout and writes each edit back. Refresh rebuilds Groups and Favourites from
 * MenuPlan.Visible. Each command or drop changes Shell.MenuState through a MenuPlan call or a
 * direct list edit, then goes through Changed, which tells the shell and rebuilds the rows.
 * LoadAsync has to run before the save-status text follows the shell or the language. Its handlers
 * are attached only on the first call.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Edits where things sit on the menu: hide, favourite, reorder.</summary>
public sealed partial class CustomiseMenuViewModel : ObservableObject, IPage
{
    /// <summary>
    /// The shell is read only through Shell, so it is not resolved until first used.
    /// </summary>
    private readonly Lazy<ShellViewModel> _shell;
    /// <summary>
    /// Set by the first LoadAsync call. Without it, each later load would add another pair of
    /// handlers, and each notification would run Refresh once per load.
    /// </summary>
    private bool _watching;

    public CustomiseMenuViewModel(Lazy<ShellViewModel> shell)
    {
        this._shell = shell;
        Groups = new ObservableCollection<MenuEditGroup>();
        Favourites = new ObservableCollection<MenuEditItem>();
    }

    private ShellViewModel Shell => _shell.Value;

    public string Key => "menu-customise";
    public string Title => "Customise menu";
    public string Subtitle => "Changes save by themselves.";

    /// <summary>
    /// A new array is built on each read.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => new[]
    {
        new PageAction("Reset menu to default", "arrow-counter-clockwise", ResetCommand, false),
        new PageAction("Done", "check", DoneCommand, true),
    };

    /// <summary>Every group but Favourites, each holding its items.</summary>
    public ObservableCollection<MenuEditGroup> Groups { get; }
    public ObservableCollection<MenuEditItem> Favourites { get; }
    public bool NoFavourites => Favourites.Count == 0;

    /// <summary>
    /// Any state not listed here, including null, falls back to the default text.
    /// </summary>
    public string SaveText => Shell.MenuSaveState switch
    {
        "saving" => L.Instance.Get("Saving…"),
        "saved" => L.Instance.Get("Your menu is saved. It follows you on every computer."),
        "reset" => L.Instance.Get("Your menu is back to the default order for your role."),
        "failed" => L.Instance.Get("Could not save your menu. Your changes are still on this screen; try again."),
        _ => L.Instance.Get("Changes save by themselves."),
    };

    public bool SaveFailed => Shell.MenuSaveState == "failed";

    public string PersonaText => L.Instance.Get(Shell.Persona switch
    {
        "owner" => "Owner",
        "cashier" => "Cashier",
        "teacher" => "Teacher",
        "accountant" => "Accountant",
        _ => "Staff",
    });

    public Task LoadAsync()
    {
        if (!_watching)
        {
            _watching = true;
            Shell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ShellViewModel.MenuSaveState))
                {
                    OnPropertyChanged(nameof(SaveText));
                    OnPropertyChanged(nameof(SaveFailed));
                }
            };
            // Any property change on L.Instance rebuilds the rows and raises the translated texts
            // again.
            L.Instance.PropertyChanged += (_, _) =>
            {
                Refresh();
                OnPropertyChanged(nameof(SaveText));
                OnPropertyChanged(nameof(PersonaText));
            };
        }
        Refresh();
        return Task.CompletedTask;
    }

    public void Refresh()
    {
        var layout = Shell.MenuState;
        // Ordinal sets, so looking up each row's hidden and starred flags is a set lookup.
        var hidden = layout.Hidden.ToHashSet(StringComparer.Ordinal);
        var favs = layout.Favourites.ToHashSet(StringComparer.Ordinal);
        // withHidden: true keeps hidden entries in the plan, so each one shows up with its Hidden
        // flag set instead of dropping out.
        var plan = MenuPlan.Visible(Shell.ShownCatalogue, layout, Shell.Permissions, withHidden: true);

        // The Favourites strip is fed from the starred items, not shown as a group.
        var editable = plan.Where(g => g.Key != "favourites").ToList();

        Groups.Clear();
        for (var r = 0; r < editable.Count; r++)
        {
            var g = editable[r];
            // Arrow flags come from position. In a group of three, row 0 gets CanUp false and row
            // 2 gets CanDown false.
            var items = g.Items.Select((e, i) => new MenuEditItem(e, g.Key, hidden.Contains(e.Id), favs.Contains(e.Id)) { CanUp = i > 0, CanDown = i < g.Items.Count - 1 }).ToList();
            // The collapsed state is looked up for the current persona, not shared across
            // personas.
            Groups.Add(new MenuEditGroup(g.Key, items, MenuPlan.IsCollapsed(layout, Shell.Persona, g.Key)) { CanUp = r > 0, CanDown = r < editable.Count - 1 });
        }

        Favourites.Clear();
        // If the plan has no favourites group, the list is empty and the loop below does nothing.
        var stars = plan.FirstOrDefault(g => g.Key == "favourites")?.Items ?? [];
        for (var r = 0; r < stars.Count; r++)
        {
            var e = stars[r];
            // Favourites carry their home page, not where the star sits, so what the row
            // shows as its group is the group the page lives in.
            var home = layout.Groups.FirstOrDefault(g => g.Items.Contains(e.Id))?.Key ?? e.Group;
            Favourites.Add(new MenuEditItem(e, home, hidden.Contains(e.Id), true) { CanUp = r > 0, CanDown = r < stars.Count - 1 });
        }
        // NoFavourites is computed, so it has to be raised by hand after the rebuild.
        OnPropertyChanged(nameof(NoFavourites));
    }

    private void Changed(bool changed)
    {
        // MenuPlan calls report whether anything changed. False skips both the save notice and the
        // rebuild.
        if (!changed) return;
        Shell.MenuChanged();
        Refresh();
    }

    private bool Visible(string id)
    {
        // Used as the filter handed to StepItem: the entry must be in the shown catalogue and
        // allowed by the user's permissions.
        var entry = Shell.ShownCatalogue.FirstOrDefault(e => e.Id == id);
        return entry is not null && MenuPlan.Allows(entry, Shell.Permissions);
    }

    [RelayCommand]
    private void ToggleHidden(MenuEditItem? item)
    {
        if (item is not null) Changed(MenuPlan.SetHidden(Shell.MenuState, item.Id, !item.Hidden));
    }

    [RelayCommand]
    private void ToggleFavourite(MenuEditItem? item)
    {
        if (item is not null) Changed(MenuPlan.SetFavourite(Shell.MenuState, item.Id, !item.Favourite));
    }

    [RelayCommand]
    private void ItemUp(MenuEditItem? item)
    {
        if (item is not null) Changed(MenuPlan.StepItem(Shell.MenuState, item.Id, -1, Visible));
    }

    [RelayCommand]
    private void ItemDown(MenuEditItem? item)
    {
        if (item is not null) Changed(MenuPlan.StepItem(Shell.MenuState, item.Id, +1, Visible));
    }

    [RelayCommand]
    private void FavouriteUp(MenuEditItem? item)
    {
        if (item is not null) Changed(MenuPlan.StepFavourite(Shell.MenuState, item.Id, -1));
    }

    [RelayCommand]
    private void FavouriteDown(MenuEditItem? item)
    {
        if (item is not null) Changed(MenuPlan.StepFavourite(Shell.MenuState, item.Id, +1));
    }

    [RelayCommand]
    private void GroupUp(MenuEditGroup? group) => StepGroup(group, -1);

    [RelayCommand]
    private void GroupDown(MenuEditGroup? group) => StepGroup(group, +1);

    private void StepGroup(MenuEditGroup? group, int step)
    {
        if (group is null) return;
        // Neighbours are taken from Groups, which leaves out favourites, and then turned into an
        // index in layout.Groups. For example, moving B down in [A,B,C] targets wherever C sits in
        // the layout.
        var i = Groups.IndexOf(group) + step;
        if (i < 0 || i >= Groups.Count) return;
        var other = Groups[i].Key;
        var layout = Shell.MenuState;
        var target = layout.Groups.FindIndex(g => g.Key == other);
        Changed(MenuPlan.MoveGroup(layout, group.Key, target));
    }

    [RelayCommand]
    private void ToggleCollapsed(MenuEditGroup? group)
    {
        if (group is null) return;
        // Flips the row's current collapsed flag for this persona.
        Changed(MenuPlan.SetCollapsed(Shell.MenuState, Shell.Persona, group.Key, !group.Collapsed));
    }

    /// <summary>Drag-and-drop hand-off. Onto a row it lands in that row's group, before or
    /// after it.</summary>
    public void DropItem(string id, string group, string? onto, bool after = false)
    {
        var layout = Shell.MenuState;
        string? target = onto;
        if (onto is not null && after)
        {
            // Dropping onto the lower half means "after that row", which is the next row
            // other than the one being dragged.
            var ordered = layout.Groups.FirstOrDefault(g => g.Key == group)?.Items ?? [];
            var at = ordered.IndexOf(onto);
            // Example: the group is [a,b,c] and b is dropped after a. Then at=0, the skip leaves
            // [b,c], and the first entry other than b is c. So b goes before c, which puts it
            // after a.
            target = ordered.Skip(at + 1).FirstOrDefault(x => x != id);
            // No row follows, so the item is placed with a null target.
            if (target is null) { Changed(MenuPlan.MoveItem(layout, id, group, null)); return; }
        }
        else if (onto is null)
        {
            // The group's own band: the group's first row other than the one being dragged.
            target = layout.Groups.FirstOrDefault(g => g.Key == group)?.Items.FirstOrDefault(x => x != id);
        }
        // With no onto and an empty group, target is null here as well.
        Changed(MenuPlan.MoveItem(layout, id, group, target));
    }

    public void DropGroup(string key, string onto, bool after)
    {
        // Dropping a group onto itself does nothing.
        if (key == onto) return;
        var layout = Shell.MenuState;
        var from = layout.Groups.FindIndex(g => g.Key == key);
        var target = layout.Groups.FindIndex(g => g.Key == onto);
        if (from < 0 || target < 0) return;
        // Example: the groups are [A,B,C,D] and A is dropped after C. from=0 and target=2, then 3
        // after this line, then 2 on the next line because removing A shifts the later groups
        // left. The result is [B,C,A,D].
        if (after) target++;
        if (from < target) target--;
        Changed(MenuPlan.MoveGroup(layout, key, target));
    }

    public void DropFavourite(string id, string onto, bool after)
    {
        var layout = Shell.MenuState;
        var order = layout.Favourites;
        // Both ids must already be starred, otherwise nothing happens.
        if (id == onto || !order.Contains(id) || !order.Contains(onto)) return;
        // Edits layout.Favourites in place. Example: [a,b,c] with a dropped after c gives [b,c]
        // after removal, then index 1+1=2, so [b,c,a].
        order.Remove(id);
        var at = order.IndexOf(onto) + (after ? 1 : 0);
        order.Insert(at, id);
        // The list was changed directly, so the change is always reported.
        Changed(true);
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        await Shell.ResetMenuAsync();
        // The shell's layout has been replaced, so the rows are rebuilt from it.
        Refresh();
    }

    [RelayCommand]
    private async Task DoneAsync()
    {
        await Shell.SaveMenuNowAsync();
        // Goes to the first visible item across the nav sections. If every item is hidden, the
        // page stays open.
        var first = Shell.Nav.SelectMany(s => s.Items).FirstOrDefault(i => !i.Hidden);
        if (first is not null) await Shell.GoAsync(first);
    }
}
