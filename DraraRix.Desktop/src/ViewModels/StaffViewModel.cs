/*
 * Backs the staff directory screen: it loads a page of staff from the API and wraps each member in
 * a StaffRow that works out display text and permissions up front. It also drives a side panel
 * that holds either an add/edit form or an advance entry. Loading runs through a ListPager whose
 * fetch callback is FetchAsync. Changing the search text or the left-staff toggle resets the
 * pager, and a save or a recorded advance reloads the list before posting a status message.
 * Directory holds the last response, and the summary figures and the Payroll page action are
 * derived from it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// Amounts are typed without thousands separators ("45000.5"), formatted with
/// them for display — so one column can be both edited and read back.
public static class StaffFormat
{
    /// <summary>
    /// Whole amounts drop the decimals and others keep two: 45000m gives "45,000" and 45000.5m
    /// gives "45,000.50".
    /// </summary>
    public static string Amount(decimal v) =>
        v % 1m == 0.00m ? v.ToString("#,0", CultureInfo.InvariantCulture)
        : v.ToString("#,0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Commas are stripped first, so "45,000.50" reads back as 45000.50; null, blank or unreadable
    /// text gives 0 rather than failing.
    /// </summary>
    public static decimal Parse(string? text) =>
        decimal.TryParse((text ?? "").Replace(",", "").Trim(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// Cleans the text the same way as Parse but reports failure instead of falling back to 0, so
    /// blank input can be rejected.
    /// </summary>
    public static bool TryParse(string? text, out decimal v) =>
        decimal.TryParse((text ?? "").Replace(",", "").Trim(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out v);

    /// Two letters for the avatar.
    public static string Initials(string name) =>
        new(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());
}

/// One staff member, with what this screen can do to them already worked out.
public sealed class StaffRow
{
    /// <summary>
    /// Permission flags from the directory response, copied into every row built from that
    /// response.
    /// </summary>
    private readonly bool canManage, canAdvance;

    public StaffRow(StaffMember s, bool canManage, bool canAdvance)
    {
        Member = s;
        this.canManage = canManage;
        this.canAdvance = canAdvance;
    }

    public StaffMember Member { get; }
    public string Id => Member.Id;
    public string Name => Member.FullName;
    /// <summary>
    /// Any status other than "active" counts as having left.
    /// </summary>
    public bool Left => Member.Status != "active";
    /// <summary>
    /// The phone is added only when it is non-empty, and the leaving date only for staff who left
    /// and whose date text has at least ten characters.
    /// </summary>
    public string Sub => Member.EmployeeNo
        + (Member.Phone is { Length: > 0 } p ? " · " + p : "")
        + (Left && Member.LeftOn is { Length: >= 10 } on
            ? " · " + L.T("left :date", ("date", AttendanceFormat.Format(on, "d MMM yyyy"))) : "");
    public string Designation => Member.Designation;
    public string Department => Member.Department;
    public bool HasAccount => Member.AccountNo is { Length: > 0 };
    public string Bank => Member.BankName ?? "";
    public string Account => Member.AccountNo ?? "";
    public string Gross => StaffFormat.Amount(Member.Gross);
    /// Advances not yet clawed back.
    public string AdvanceText => Member.AdvanceOwed > 0
        ? L.T("advance :amount owed", ("amount", StaffFormat.Amount(Member.AdvanceOwed))) : "";
    /// Savings built up in the fund.
    public string FundText => Member.FundBalance is { } f
        ? L.T("fund :amount", ("amount", StaffFormat.Amount(f))) : "";

    public bool CanEdit => canManage;
    /// <summary>
    /// Advances are withheld from staff who have left, even when the caller may record them.
    /// </summary>
    public bool CanAdvance => canAdvance && !Left;
}

/// The teachers and support staff — who they are, what they are paid, and the
/// advances and salary fund the office settles between pay days.
public sealed partial class StaffViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;
    private readonly IServiceProvider services;

    public StaffViewModel(DraraRixApi api, IServiceProvider services)
    {
        this.api = api;
        this.services = services;
    }

    public string Key => "staff";
    public string Title => "Staff directory";
    public string Subtitle =>
        "Teaching and support staff, salary structure and advances — payroll is prepared from these records";

    /// Payroll exists for people who can pay these records out — the same who
    /// record advances.
    public IReadOnlyList<PageAction> Actions => Directory?.CanAdvance == true
        ? [new PageAction("Payroll", "money-wavy",
            new AsyncRelayCommand(() => services.GetRequiredService<ShellViewModel>().OpenAsync("payroll")))]
        : Array.Empty<PageAction>();

    /// <summary>
    /// Replacing the directory re-raises every summary figure and the page actions that read from
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Actions), nameof(CanManage), nameof(Payroll), nameof(ActiveCount), nameof(AdvancesOwed))]
    private StaffDirectory? directory;
    [ObservableProperty] private string? error, status;
    [ObservableProperty] private bool showLeft;
    /// What the office is looking for — a name, an ID card, a phone number.
    [ObservableProperty] private string query = "";
    /// Set while a teacher is being added or edited — the form shows in the
    /// side panel, so the list stays where it was.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSide))]
    private StaffMemberViewModel? form;
    /// Set while an advance is being recorded against this teacher.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSide), nameof(AdvanceTitle))]
    private StaffRow? advanceFor;
    [ObservableProperty] private string advanceAmount = "";
    [ObservableProperty] private string advanceMonthly = "";
    [ObservableProperty] private string advanceNote = "";
    [ObservableProperty] private bool busy;

    /// <summary>
    /// Created on first use so that it is bound to FetchAsync as its loader.
    /// </summary>
    private ListPager? _pager;
    public ListPager Pager => _pager ??= new ListPager(FetchAsync);

    public ObservableCollection<StaffRow> Rows { get; } = [];
    public bool CanManage => Directory?.CanManage ?? false;
    public string Payroll => Pkr.Format(Directory?.Payroll ?? 0);
    public string ActiveCount => (Directory?.Active ?? 0).ToString(CultureInfo.InvariantCulture);
    public string AdvancesOwed => Pkr.Format(Directory?.AdvancesOwed ?? 0);
    public string ListTitle => L.Instance.Get(ShowLeft ? "All staff" : "Active staff");
    public string ToggleText => L.Instance.Get(ShowLeft ? "Only active" : "Include those who left");

    public bool HasSide => Form is not null || AdvanceFor is not null;
    public string AdvanceTitle => AdvanceFor is { } a
        ? L.T("Advance to :name", ("name", a.Name)) : "";

    /// <summary>
    /// False before the first load, so the empty message cannot show while nothing has been fetched
    /// yet.
    /// </summary>
    public bool Empty => Directory is not null && Rows.Count == 0;
    public string EmptyText => Query.Trim().Length > 0
        ? L.Instance.Get("No staff match.")
        : L.Instance.Get("No staff yet — add teachers and support staff to run payroll.");

    /// <summary>
    /// Every change to the search text restarts paging from the first page; the returned task is
    /// not awaited.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = Pager.ResetAsync();

    public Task LoadAsync() => Pager.ReloadAsync();

    /// <summary>
    /// Clears the previous error, then asks for the current page with ShowLeft and the trimmed
    /// search (null when blank). On success it rebuilds every row and then swaps in the new
    /// directory.
    /// </summary>
    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            var data = await api.StaffAsync(ShowLeft,
                Pager.Query with { Q = Query.Trim() is { Length: > 0 } q ? q : null }, ct);
            // A cancelled request returns here, so it does not overwrite the rows of the request
            // that replaced it.
            if (ct.IsCancellationRequested) return;
            Pager.Apply(data.List, data.Staff.Count);
            Rows.Clear();
            foreach (var s in data.Staff) Rows.Add(new StaffRow(s, data.CanManage, data.CanAdvance));
            Directory = data;
            // Empty and EmptyText depend on Rows and Query, which do not raise them, so they are
            // raised by hand after the rows change.
            OnPropertyChanged(nameof(Empty));
            OnPropertyChanged(nameof(EmptyText));
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand]
    private async Task ToggleLeftAsync()
    {
        // The titles read ShowLeft but are not generated properties, so they are notified
        // explicitly before the list is fetched again.
        ShowLeft = !ShowLeft;
        OnPropertyChanged(nameof(ListTitle));
        OnPropertyChanged(nameof(ToggleText));
        await Pager.ResetAsync();
    }

    [RelayCommand]
    public void Add() => OpenForm(null);

    [RelayCommand]
    public void Edit(StaffRow? row)
    {
        if (row is not null) OpenForm(row.Member);
    }

    /// <summary>
    /// A fresh form comes from the container each time. It gets the user list from the last
    /// directory (empty if none has loaded), a save callback, and a cancel callback that closes the
    /// panel.
    /// </summary>
    private void OpenForm(StaffMember? member)
    {
        var f = services.GetRequiredService<StaffMemberViewModel>();
        f.Start(member, Directory?.Users ?? [], SavedAsync, () => Form = null);
        Status = null;
        Form = f;
    }

    /// <summary>
    /// The panel closes and the list reloads before the message is set, so the status appears
    /// alongside the refreshed rows.
    /// </summary>
    private async Task SavedAsync(string message)
    {
        Form = null;
        await LoadAsync();
        Status = message;
    }

    [RelayCommand]
    public void Advance(StaffRow? row)
    {
        if (row is null) return;
        // Clears what was typed for any earlier advance before the panel opens for this row.
        AdvanceAmount = AdvanceMonthly = AdvanceNote = "";
        Status = null;
        AdvanceFor = row;
    }

    [RelayCommand]
    private void CloseAdvance() => AdvanceFor = null;

    [RelayCommand]
    private async Task RecordAdvanceAsync()
    {
        // Ignores the call when no row is targeted or while a request is still running, so a
        // double click cannot send two advances.
        if (AdvanceFor is not { } row || Busy) return;
        Error = null;
        // Both the amount and the monthly recovery must parse; the note is optional and is sent as
        // null when blank.
        if (!StaffFormat.TryParse(AdvanceAmount, out var amount)
            || !StaffFormat.TryParse(AdvanceMonthly, out var monthly))
        {
            Error = L.Instance.Get("Enter the amount and how much to recover each month.");
            return;
        }
        // Busy is cleared in the finally block, so the guard above is released even when the
        // request fails.
        Busy = true;
        try
        {
            var done = await api.GiveAdvanceAsync(row.Id, amount, monthly,
                AdvanceNote.Trim() is { Length: > 0 } n ? n : null);
            // On success the panel closes and the list reloads, so the owed amount shown on the
            // row reflects the new advance; on failure the panel stays open with the values
            // entered.
            AdvanceFor = null;
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }
}
