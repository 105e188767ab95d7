using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// A staff member's full record — the personal file, the sign-in they work from, and the
/// salary structure payroll is prepared with.
/// </summary>
public sealed partial class StaffMemberViewModel(DraraRixApi api) : ObservableObject, IPage
{
    public string Key => "staff";

    public string Title => "Staff directory";

    public string Subtitle =>
        "Teaching and support staff, salary structure and advances — payroll is prepared from these records";

    /// <summary>
    /// The staff member being edited; <c>null</c> when a new one is being added. Set by the
    /// host before <see cref="LoadAsync"/> runs, since the router creates the page itself.
    /// </summary>
    public string? StaffId { get; set; }

    public ObservableCollection<StaffLineEdit> Allowances { get; } = [];

    public ObservableCollection<StaffLineEdit> Deductions { get; } = [];

    public ObservableCollection<StaffUserChoice> Users { get; } = [];

    private DraraRixApi _api = api;
    private StaffMember? _member;
    private Func<string, Task>? _saved;
    private Action? _close;
    private bool _started;

    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _designation = "";
    [ObservableProperty] private string _department = "";
    [ObservableProperty] private string _cnic = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private DateTime? _joinedOn = AttendanceFormat.Now.Date;
    [ObservableProperty] private StaffUserChoice? _user;
    [ObservableProperty] private string _bankName = "";
    [ObservableProperty] private string _accountNo = "";
    [ObservableProperty] private string _ntn = "";
    [ObservableProperty] private string _biometricPin = "";
    [ObservableProperty] private bool _deductTax = true;
    [ObservableProperty] private bool _pfMember;
    [ObservableProperty] private string _basicSalary = "";

    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _leaving;
    [ObservableProperty] private DateTime? _leftOn = AttendanceFormat.Now.Date;

    /// <summary>Whether this is a new staff member rather than an existing one.</summary>
    public bool IsNew => _member is null;

    public string Heading => _member is { } member
        ? L.T("Edit :name", ("name", member.FullName))
        : L.Instance.Get("Add staff");

    public string SaveText => L.Instance.Get(IsNew ? "Add to staff" : "Save");

    /// <summary>Whether the leaving action applies, which is every member still on the books.</summary>
    public bool CanLeave => _member?.Status == "active";

    /// <summary>
    /// Opens the page for a staff member — <c>null</c> to add a new one. Existing allowances
    /// and deductions carry over as editable lines; a default house-rent line is offered for
    /// a new member.
    /// </summary>
    public void Start(StaffMember? member, IReadOnlyList<SignInChoice> users, Func<string, Task> saved, Action close)
    {
        _member = member;
        _saved = saved;
        _close = close;
        _started = true;
        StaffId = member?.Id;

        Users.Clear();
        // The first entry has a null Id and stands for no linked sign-in; new members and
        // unmatched accounts fall back to it.
        Users.Add(new StaffUserChoice(null, "—"));
        foreach (var user in users)
            Users.Add(new StaffUserChoice(user.Id, user.Name));

        // A member signing in with an account that is no longer on the list still shows
        // the account, rather than looking unlinked.
        if (member?.UserId is { } linked && Users.All(u => u.Id != linked))
            Users.Add(new StaffUserChoice(linked, linked));

        Allowances.Clear();
        Deductions.Clear();

        if (member is null)
        {
            // Every field is reset because the same instance may earlier have shown another
            // member.
            FullName = Designation = Department = Cnic = Phone = BankName = AccountNo = Ntn =
                BiometricPin = BasicSalary = "";
            JoinedOn = AttendanceFormat.Now.Date;
            DeductTax = true;
            PfMember = false;
            User = Users[0];
            Allowances.Add(Line(Allowances, "House rent", ""));
        }
        else
        {
            FullName = member.FullName;
            Designation = member.Designation;
            Department = member.Department ?? "";
            Cnic = member.Cnic ?? "";
            Phone = member.Phone ?? "";
            JoinedOn = AttendanceFormat.Date(member.JoinedOn).ToDateTime(TimeOnly.MinValue);
            BankName = member.BankName ?? "";
            AccountNo = member.AccountNo ?? "";
            Ntn = member.Ntn ?? "";
            BiometricPin = member.BiometricPin ?? "";
            DeductTax = member.DeductTax;
            PfMember = member.PfMember;
            BasicSalary = Plain(member.BasicSalary);
            User = Users.FirstOrDefault(u => u.Id == member.UserId) ?? Users[0];

            // Lines with Auto set are left out so only hand-entered lines become editable; the
            // saved form carries only these lines.
            foreach (var line in member.AllowanceList.Where(a => a.Auto is null))
                Allowances.Add(Line(Allowances, line.Name, Plain(line.Amount)));
            foreach (var line in member.DeductionList.Where(d => d.Auto is null))
                Deductions.Add(Line(Deductions, line.Name, Plain(line.Amount)));
            // An existing member with no manual allowances still gets one blank line to type into.
            if (Allowances.Count == 0)
                Allowances.Add(Line(Allowances, "", ""));
        }

        Leaving = false;
        LeftOn = AttendanceFormat.Now.Date;
        Error = null;
        // These values are derived from _member rather than being observable properties, so their
        // change has to be raised by hand.
        foreach (var property in new[] { nameof(IsNew), nameof(Heading), nameof(SaveText),
                                         nameof(CanLeave) })
            OnPropertyChanged(property);
    }

    /// <summary>
    /// Whole amounts show without decimals and others with two, in invariant culture, so 25000m
    /// shows as "25000" and 1250.5m as "1250.50".
    /// </summary>
    private static string Plain(decimal v) =>
        v % 1m == 0 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.00", CultureInfo.InvariantCulture);

    private static StaffLineEdit Line(ObservableCollection<StaffLineEdit> owner, string name, string amount) =>
        new(owner, name, amount);

    /// <summary>Loads the staff member for this page plus the accounts that could be linked to one; a no-op once started.</summary>
    public async Task LoadAsync()
    {
        // Once Start has run, the host supplied the member and callbacks, so loading again would
        // replace them with the no-op ones passed below.
        if (_started) return;

        try
        {
            // The member being edited is not on the first page of the roster in general, so
            // it is found by walking the pages until it shows.
            StaffDirectory directory;
            StaffMember? member = null;
            var page = 1;
            do
            {
                directory = await _api.StaffAsync(
                    includeLeft: true, new PageQuery(page, 100), CancellationToken.None);
                // Each page is 100 members; the walk stops at the first match or after the last
                // page the server reports, so an unknown or null StaffId ends with member null and
                // the page opens as a new member.
                member = directory.Staff.FirstOrDefault(s => s.Id == StaffId);
                page++;
            }
            while (member is null && page <= directory.List.Pages);

            // Loaded this way the page has no host to notify, so saving and closing fall back to
            // callbacks that do nothing.
            Start(member, directory.Users, _ => Task.CompletedTask, () => { });
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    [RelayCommand]
    private void AddAllowance() => Allowances.Add(Line(Allowances, "", ""));

    [RelayCommand]
    private void AddDeduction() => Deductions.Add(Line(Deductions, "", ""));

    [RelayCommand]
    private void Close() => _close?.Invoke();

    /// <summary>
    /// A line counts only when its name or amount has text; a fully blank line is dropped, but a
    /// line with just a name is still sent with its amount parsed from blank.
    /// </summary>
    private static List<StaffLineInput> Lines(IEnumerable<StaffLineEdit> lines) =>
        lines.Where(l => l.Name.Trim().Length != 0 || l.Amount.Trim().Length != 0)
             .Select(l => new StaffLineInput(l.Name.Trim(), StaffFormat.Parse(l.Amount))).ToList();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Busy guards against a second save or leave starting while a request is still out.
        if (Busy) return;
        Error = null;

        if (FullName.Trim().Length == 0 || Designation.Trim().Length == 0 ||
            JoinedOn is null || !StaffFormat.TryParse(BasicSalary, out var salary))
        {
            Error = L.Instance.Get("Fill in the name, designation, joining date and basic salary.");
            return;
        }

        // An existing member's form keeps the fields this page does not edit; a new member
        // starts from the empty one.
        var form = (_member is not null ? StaffForm.From(_member)
                                        : new StaffForm("", "", 0, "", null, null, null, null, null, null,
                                                        null, null, null, null, null, true, false, null, null)) with
        {
            FullName = FullName.Trim(),
            Designation = Designation.Trim(),
            Department = Nullable(Department),
            Cnic = Nullable(Cnic),
            Phone = Nullable(Phone),
            JoinedOn = JoinedOn.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            BankName = Nullable(BankName),
            AccountNo = Nullable(AccountNo),
            BasicSalary = salary,
            Allowances = Lines(Allowances),
            Deductions = Lines(Deductions),
            UserId = User?.Id,
            DeductTax = DeductTax,
            PfMember = PfMember,
            Ntn = Nullable(Ntn),
            BiometricPin = BiometricPin.Trim(),
        };

        Busy = true;
        try
        {
            var action = await _api.SaveStaffAsync(form, CancellationToken.None);
            // The server's message is passed to the host so it can report it; the host decides
            // whether the page closes.
            if (_saved is not null) await _saved(L.Error(action.Message, action.Template, action.Args));
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void AskLeave() => Leaving = !Leaving;

    [RelayCommand]
    private async Task MarkLeftAsync()
    {
        // Marking a member as left needs a saved record, so it does nothing for a new member.
        if (_member is not { } member || Busy) return;
        Error = null;

        Busy = true;
        try
        {
            var action = await _api.StaffLeftAsync(
                member.Id, LeftOn is { } on ? DateOnly.FromDateTime(on) : null, CancellationToken.None);
            if (_saved is not null) await _saved(L.Error(action.Message, action.Template, action.Args));
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    internal static string? Nullable(string? s)
    {
        var t = s?.Trim();
        // Whitespace-only input becomes null, so an optional field cleared on the form is saved as
        // absent rather than as spaces.
        return t is { Length: > 0 } ? t : null;
    }
}
