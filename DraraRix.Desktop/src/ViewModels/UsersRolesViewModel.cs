/*
 * Shows either a users list or a roles editor, chosen by Mode, and LoadAsync runs the matching
 * loader, turning an ApiException into Error text. Users come through a ListPager that is created
 * on first use and calls FetchUsersAsync with the trimmed search; that fetch also rebuilds the
 * role and campus choices used by the form. One form serves both adding and editing: a null UserId
 * means a new person, and Grants holds role and campus rows that SaveUserAsync filters before
 * calling create or update. On the roles side, PickRole rebuilds the permission checkboxes from
 * the groups kept by the last roles load, and SaveRoleAsync reloads the list and reselects the
 * saved role by the id it gets back.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Users and what they may do. A person can hold several roles, each on every campus or on one
/// campus. A role is a named set of permissions; the owner role holds everything and cannot be edited.
/// </summary>
public sealed partial class UsersRolesViewModel(DraraRixApi api, Lazy<ShellViewModel> shell) : ObservableObject, IPage
{
    private readonly DraraRixApi api = api;
    /// <summary>
    /// The shell is only read in Tab, when the chosen settings tab is not the local switch back to
    /// users.
    /// </summary>
    private readonly Lazy<ShellViewModel> shell = shell;

    /// <summary>
    /// Title and Subtitle both read Mode, so changing it notifies them too; any value other than
    /// "roles" shows the users side.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title)), NotifyPropertyChangedFor(nameof(Subtitle))]
    private string _mode = "users";

    [ObservableProperty]
    private string? _error;
    [ObservableProperty]
    private string? _status;
    [ObservableProperty]
    private bool _busy;
    [ObservableProperty]
    private bool _formOpen;

    public string Key => "users";
    public string Title => Mode == "roles" ? "Roles & permissions" : "Users & roles";
    public string Subtitle => Mode == "roles"
        ? "Each role is a set of permissions; change it once and it applies to everyone who has it"
        : "Who can sign in, and what each person may do — on every campus or one campus";

    public async Task LoadAsync()
    {
        // Cleared before every load so an earlier failure does not stay on screen after a
        // successful reload.
        Error = null;
        try
        {
            if (Mode == "roles") await LoadRolesAsync();
            else await LoadUsersAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private Task Tab(string key)
    {
        // Only the switch from roles back to users is handled here; every other key, including
        // "users" while already on users, goes through SettingsNav.
        if (key == "users" && Mode == "roles") return ShowUsersAsync();
        return SettingsNav.GoAsync(shell.Value, key);
    }
    [RelayCommand]
    public async Task ShowRolesAsync() { Mode = "roles"; Status = null; await LoadAsync(); }
    [RelayCommand]
    public async Task ShowUsersAsync() { Mode = "users"; Status = null; await LoadAsync(); }

    /// <summary>
    /// Shared catch handler for the save and toggle commands.
    /// </summary>
    private void Refused(ApiException e) => Error = ApiErrorText.Text(e);

    // ---- Users ----------------------------------------------------------------------

    public ObservableCollection<UserRow> Users { get; } = [];
    /// <summary>
    /// Both lists are replaced rather than changed in place, so FetchUsersAsync raises their change
    /// notifications itself.
    /// </summary>
    public IReadOnlyList<Choice> RoleChoices { get; private set; } = [];
    public IReadOnlyList<Choice> CampusChoices { get; private set; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewUser), nameof(FormTitle), nameof(FormButton))]
    private string? _userId;
    [ObservableProperty]
    private string _fullName = "";
    [ObservableProperty]
    private string _email = "";
    [ObservableProperty]
    private string _password = "";
    [ObservableProperty]
    private string _phone = "";
    /// <summary>
    /// FormTitle reads this plain field, so it is set before UserId changes and before the explicit
    /// FormTitle notification.
    /// </summary>
    private string _editingName = "";

    public ObservableCollection<GrantRow> Grants { get; } = [];
    [ObservableProperty]
    private string? _legacyNote;

    public bool NewUser => UserId is null;
    public string FormTitle => NewUser ? L.Instance.Get("Add a person") : L.T("Edit :name", ("name", _editingName));
    public string FormButton => L.Instance.Get(NewUser ? "Create sign-in" : "Save changes");
    public bool ManyGrants => Grants.Count > 1;

    [ObservableProperty]
    private string _userQuery = "";

    /// <summary>
    /// Every edit to the search text resets the pager; the returned task is not awaited.
    /// </summary>
    partial void OnUserQueryChanged(string value) => Pager.ResetAsync();

    private ListPager? _pager;
    /// <summary>The users being found by name, with the paging under the list.</summary>
    public ListPager Pager => _pager ??= new ListPager(FetchUsersAsync);

    private Task LoadUsersAsync() => Pager.ReloadAsync();

    private async Task FetchUsersAsync(CancellationToken ct)
    {
        UsersPage page;
        try
        {
            // The search is trimmed, and an all-space search is sent as a null Q: "  ann " becomes
            // "ann", "   " becomes null.
            page = await api.SettingsUsersAsync(Pager.Query with { Q = UserQuery.Trim() is { Length: > 0 } q ? q : null }, ct);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); return; }
        // A cancelled fetch leaves the current list, choices and pager untouched.
        if (ct.IsCancellationRequested) return;

        Pager.Apply(page.List, page.Users.Count);
        Users.Clear();
        // The row whose id equals page.Me is flagged as the signed-in person.
        foreach (var u in page.Users) Users.Add(new UserRow(u, u.Id == page.Me));
        // The leading choice has an empty id, meaning no role picked; SaveUserAsync drops grants
        // still on it. An empty campus id means all campuses.
        RoleChoices = new[] { new Choice("", L.Instance.Get("Role…"), null) }.Concat(page.Roles.Select(r => new Choice(r.Id, r.Name, null))).ToList();
        CampusChoices = new[] { new Choice("", L.Instance.Get("All campuses"), null) }.Concat(page.Campuses).ToArray();
        OnPropertyChanged(nameof(RoleChoices));
        OnPropertyChanged(nameof(CampusChoices));
    }

    [RelayCommand]
    public void AddPerson()
    {
        _editingName = "";
        // Suggested, never forced.
        string Part() => new(Enumerable.Range(0, 4).Select(_ => "abcdefghijklmnopqrstuvwxyz0123456789"[RandomNumberGenerator.GetInt32(36)]).ToArray());
        var generated = Part() + "-" + Part() + RandomNumberGenerator.GetInt32(10, 100);
        UserId = null;
        FullName = ""; Email = ""; Phone = ""; Password = generated; LegacyNote = null;
        Grants.Clear();
        // A new person always starts with one empty grant row.
        Grants.Add(new GrantRow());
        OnPropertyChanged(nameof(ManyGrants));
        // Raised by hand because UserId may already be null, in which case setting it again sends
        // no notification.
        OnPropertyChanged(nameof(FormTitle));
        FormOpen = true;
    }

    [RelayCommand]
    public void EditUser(UserRow row)
    {
        var u = row.U;
        _editingName = u.Name;
        var name = u.Name;
        var email = u.Email ?? "";
        var phone = u.Phone ?? "";
        // The password is cleared on edit; updates never send it, and a password changes only
        // through SetPasswordAsync.
        FullName = name; Email = email; Phone = phone; Password = "";
        LegacyNote = row.Legacy ? row.LegacyNote : null;
        UserId = u.Id;
        Grants.Clear();
        // A null campus becomes "", which matches the "All campuses" choice.
        foreach (var r in u.Roles) Grants.Add(new GrantRow { RoleId = r.RoleId, CampusId = r.CampusId ?? "" });
        if (Grants.Count == 0) Grants.Add(new GrantRow());
        OnPropertyChanged(nameof(ManyGrants));
        OnPropertyChanged(nameof(FormTitle));
        FormOpen = true;
    }

    [RelayCommand] private void CloseForm() => FormOpen = false;
    [RelayCommand] private void AnotherRole() { Grants.Add(new GrantRow()); OnPropertyChanged(nameof(ManyGrants)); }
    /// <summary>
    /// The last remaining row is never removed.
    /// </summary>
    [RelayCommand] private void RemoveGrant(GrantRow g) { if (Grants.Count > 1) Grants.Remove(g); OnPropertyChanged(nameof(ManyGrants)); }

    [RelayCommand]
    private async Task SaveUserAsync()
    {
        // A blank name returns without any error or status.
        if (string.IsNullOrWhiteSpace(FullName)) return;
        // A row with role "r1" and campus "" becomes RoleGrant("r1", null); a row still on the
        // empty "Role…" choice is left out.
        var grants = Grants.Where(g => g.RoleId != "").Select(g => new RoleGrant(g.RoleId, g.CampusId == "" ? null : g.CampusId)).ToList();
        Error = null; Status = null; Busy = true;
        try
        {
            var phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
            // UserId cannot be null here, since NewUser is false exactly when UserId is set.
            var saved = NewUser
                ? await api.CreateUserAsync(FullName.Trim(), Email.Trim(), phone, Password, grants)
                : await api.UpdateUserAsync(UserId!, FullName.Trim(), Email.Trim(), phone, grants);
            // The form closes and the list reloads only after the server accepts; on failure the
            // form stays open with what was typed.
            FormOpen = false;
            await LoadUsersAsync();
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e) { Refused(e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private static void TogglePassword(UserRow row) => row.PasswordOpen = !row.PasswordOpen;

    [RelayCommand]
    private async Task SetPasswordAsync(UserRow row)
    {
        Error = null; Status = null;
        try
        {
            // On success the password panel closes and the typed password is cleared; on failure
            // both stay as they were.
            var saved = await api.ResetUserPasswordAsync(row.U.Id, row.NewPassword);
            row.PasswordOpen = false;
            row.NewPassword = "";
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e) { Refused(e); }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(UserRow row)
    {
        Error = null; Status = null;
        try
        {
            // Sends the opposite of the row's current flag, then reloads so the row shows the
            // server's state.
            var saved = await api.SetUserActiveAsync(row.U.Id, !row.U.IsActive);
            await LoadUsersAsync();
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e) { Refused(e); }
    }

    // ---- Roles ----------------------------------------------------------------------

    public ObservableCollection<RoleRow> Roles { get; } = [];
    public ObservableCollection<PermissionGroupView> Groups { get; } = [];
    [ObservableProperty]
    private RoleRow? _role;
    [ObservableProperty]
    private string _roleName = "";

    private IReadOnlyList<PermissionGroup> _groups = [];
    public bool OwnerRole => Role?.Owner ?? false;
    public bool CanSaveRole => Role is not null && !OwnerRole;

    private async Task LoadRolesAsync(string? keep = null)
    {
        var page = await api.SettingsRolesAsync();
        _groups = page.Groups;
        Roles.Clear();
        foreach (var r in page.Roles) Roles.Add(new RoleRow(r));
        // The kept id wins, then the current role's id, then the first role. Role is cleared first
        // so nothing stale stays selected when the list comes back empty.
        var pick = Roles.FirstOrDefault(r => r.R.Id == (keep ?? Role?.R.Id)) ?? Roles.FirstOrDefault();
        Role = null;
        if (pick is not null) PickRole(pick);
    }

    [RelayCommand]
    public void PickRole(RoleRow row)
    {
        // Only the picked row is marked selected.
        foreach (var r in Roles) r.Selected = r == row;
        Role = row;
        RoleName = row.R.Name;
        Groups.Clear();
        var have = row.R.Permissions.ToHashSet();
        foreach (var g in _groups)
            Groups.Add(new PermissionGroupView(L.Instance.Get(g.Name),
                g.Permissions.Select(p => new PermissionCheck(p.Key, L.Instance.Get(p.Label), row.Owner || have.Contains(p.Key), row.Owner)).ToList()));
        OnPropertyChanged(nameof(OwnerRole));
        OnPropertyChanged(nameof(CanSaveRole));
    }

    [RelayCommand]
    private void NewRole()
    {
        // There is at most one unsaved "new" placeholder, so repeated clicks reselect it.
        var existing = Roles.FirstOrDefault(r => r.R.Id == "new");
        if (existing is not null) { PickRole(existing); return; }
        var fresh = new RoleRow(new RoleDetail("new", "custom", L.Instance.Get("New role"), false, Array.Empty<string>(), 0));
        Roles.Add(fresh);
        PickRole(fresh);
    }

    [RelayCommand]
    private async Task SaveRoleAsync()
    {
        // Returns silently for no role, the owner role or a blank name.
        if (Role is null || OwnerRole || string.IsNullOrWhiteSpace(RoleName)) return;
        var checks = Groups.SelectMany(g => g.Items).Where(p => p.On).Select(p => p.Key).ToList();
        Error = null; Status = null; Busy = true;
        try
        {
            // The placeholder id "new" is sent as null to create the role. The reload rebuilds
            // Roles from the server, which drops the placeholder row and selects saved.Id.
            var saved = await api.SaveRoleAsync(Role.R.Id == "new" ? null : Role.R.Id, RoleName.Trim(), checks);
            await LoadRolesAsync(saved.Id);
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e) { Refused(e); }
        finally { Busy = false; }
    }
}
