using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;
using System.Text.Json;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A role shown as a badge on the people register.</summary>
public sealed record UserRoleBadge(string Text, bool Owner);

/// <summary>One person on the people register.</summary>
public sealed partial class UserRow : ObservableObject
{
    public UserRow(SettingsUser u, bool me)
    {
        U = u;
        IsMe = me;
        // Each role badge reads role or role · campus; only the role keyed owner is marked as the
        // owner badge.
        Badges = u.Roles.Select(r => new UserRoleBadge(
            r.Role + (r.Campus is null ? "" : " · " + r.Campus), r.Key == "owner")).ToList();
        // The password box starts empty for every row, so no earlier input carries over.
        _newPassword = "";
    }

    public SettingsUser U { get; }
    public bool IsMe { get; }
    public bool NotMe => !IsMe;

    /// <summary>The logins the person signs in with, joined for display.</summary>
    public string Login => string.Join(" · ",
        new[] { U.Email, U.Phone }.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>True for a person who still only has the old username login.</summary>
    public bool Legacy => !string.IsNullOrEmpty(U.LegacyUsername);
    public string LegacyNote =>
        L.Instance.Get("Add email or mobile — this person still signs in with the old username")
        + ": " + U.LegacyUsername;

    /// <summary>True when this person's login is shared.</summary>
    public bool Shared => U.SharedContact;

    public IReadOnlyList<UserRoleBadge> Badges { get; }

    /// <summary>The last sign-in, spoken as recency.</summary>
    public string Device => U.LastDevice is { } d
        ? L.T("device :when", ("when", AttendanceFormat.Ago(d)))
        : "";

    /// <summary>
    /// The icon names the action on offer, not the current state: an active person shows the
    /// deactivate icon.
    /// </summary>
    public string ActiveIcon => U.IsActive ? "user-minus" : "user-check";
    public string ActiveTip => L.Instance.Get(U.IsActive ? "Deactivate" : "Reactivate");

    [ObservableProperty]
    private bool _passwordOpen;

    [ObservableProperty]
    private string _newPassword;
}

/// <summary>One permission + campus grant in the invite form.</summary>
public sealed partial class GrantRow : ObservableObject
{
    [ObservableProperty]
    private string _roleId = "";

    [ObservableProperty]
    private string _campusId = "";
}
