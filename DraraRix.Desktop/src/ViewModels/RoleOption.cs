using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;
using DraraRix.Update.Roles;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One role this computer could take, as a choice for the picker.
///
/// <see cref="Change" /> is decided the moment the picker opens, and the option acts on that answer
/// rather than asking again after clicking.
/// </summary>
public sealed partial class RoleOption(ComputerRole role, string title, string text, string action, string icon, RoleChange change, Func<RoleOption, Task> run)
    : ObservableObject
{
    /// <summary>The role this option stands for.</summary>
    public ComputerRole Role { get; } = role;
    /// <summary>The role's card title, as shown to the person at the computer.</summary>
    public string Title => L.Instance.Get(title);
    /// <summary>Why this computer could be one, in plain language.</summary>
    public string Text => L.Instance.Get(text);
    /// <summary>What swapping here would do, in plain language.</summary>
    public string Action => L.Instance.Get(action);
    /// <summary>The Font Awesome icon shown on the role's card.</summary>
    public string Icon { get; } = icon;

    /// <summary>The answer to whether this role can be taken, as it was when the picker opened.</summary>
    public RoleChange Change { get; } = change;
    /// <summary>Whether swapping to this role is possible at all right now.</summary>
    public bool Allowed => Change.Allowed;

    /// <summary>
    /// Why it is not — the refusal key translated, with <see cref="RoleChange.Args" /> filling in the
    /// parts that vary. Null when nothing was refused.
    /// </summary>
    public string? Refusal => Change.Refusal is { } r
        ? L.T(r, (Change.Args ?? new Dictionary<string, string>()).Select(a => (a.Key, (object)a.Value)).ToArray())
        : null;

    /// <summary>Hands back whatever screen should replace the picker.</summary>
    [RelayCommand]
    private Task Go() => run(this);
}
