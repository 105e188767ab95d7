using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One permission role as a row in the list.</summary>
public sealed partial class RoleRow : ObservableObject
{
    public RoleRow(RoleDetail r) { R = r; }

    /// <summary>
    /// Settable so an edited role can be swapped in; Refresh then has to be called to update Meta.
    /// </summary>
    public RoleDetail R { get; set; }
    public bool Owner => R.Key == "owner";
    public string Icon => Owner ? "crown-simple" : "shield-check";
    /// <summary>
    /// Singular wording is chosen only for exactly one; zero reads as plural, such as 0
    /// permissions.
    /// </summary>
    public string Meta =>
        L.T(R.Permissions.Count == 1 ? ":n permission" : ":n permissions", ("n", R.Permissions.Count)) + " · " +
        L.T(R.People == 1 ? ":n person" : ":n people", ("n", R.People));

    [ObservableProperty]
    private bool _selected;

    /// <summary>Refreshes the text shown for a role after its permissions change here.</summary>
    public void Refresh() => OnPropertyChanged(nameof(Meta));
}

/// <summary>One permission's checkbox in the role form.</summary>
public sealed partial class PermissionCheck : ObservableObject
{
    public PermissionCheck(string key, string label, bool on, bool locked)
    {
        Key = key;
        Label = label;
        // A locked permission keeps its starting tick but cannot be changed from the form.
        Enabled = !locked;
        _on = on;
    }

    public string Key { get; }
    public string Label { get; }
    public bool Enabled { get; }

    [ObservableProperty]
    private bool _on;
}
