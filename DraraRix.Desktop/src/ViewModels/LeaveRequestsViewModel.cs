using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One leave row — admin's approve/decline actions live on the row itself
/// (per-row BUSY state).</summary>
public sealed partial class LeaveRequestRow(
    StudentLeaveRow l, Func<LeaveRequestRow, bool, Task> decide
) : ObservableObject
{
    public StudentLeaveRow Row => l;

    /// <summary>Inclusive day count — the day-pill on the row's date block.</summary>
    public int Days { get; } = AttendanceFormat.Date(l.ToDate).DayNumber
                             - AttendanceFormat.Date(l.FromDate).DayNumber + 1;
    public string DaysText => Days.ToString(CultureInfo.InvariantCulture);

    /// <summary>Localised "day" / "days" for the pill below the count.</summary>
    public string DaysLabel => L.Instance.Get(Days == 1 ? "day" : "days").ToUpper(L.Instance.Culture);

    public string Name => l.FullName;

    /// <summary>"· Class · admission no" — the small meta line under the name.</summary>
    public string Meta => $"· {l.Class} · {l.AdmissionNo}";

    /// <summary>"Fri 01 May" (single day) or "Fri 01 May – Sat 02 May" (range),
    /// followed by the muted "asked by :name :ago" tail.</summary>
    public string Dates =>
        AttendanceFormat.Format(l.FromDate, "ddd dd MMM")
        + (Days > 1 ? " – " + AttendanceFormat.Format(l.ToDate, "ddd dd MMM") : "")
        + " · " + L.T("asked by :name :ago",
            ("name", l.Requester),
            ("ago", l.CreatedAt is { } a ? AttendanceFormat.Ago(a) : ""));

    public string Reason => l.Reason;
    public string Class => l.Class;

    /// <summary>"dd MMM – dd MMM" date pill (start / end stack) on the row.</summary>
    public string Span =>
        AttendanceFormat.Format(l.FromDate, "dd MMM")
        + " – " + AttendanceFormat.Format(l.ToDate, "dd MMM");

    /// <summary>The decided row's status tag flips between "approved" and
    /// "declined" tone.</summary>
    public bool Approved => l.Status == "approved";

    public string StatusText => L.Instance.Get(
        l.Status.Length == 0 ? "" : char.ToUpperInvariant(l.Status[0]) + l.Status[1..]);

    /// <summary>The decided row sub-meta — "decider — note" or just the decider
    /// when there's no note.</summary>
    public string DecisionMeta =>
        l.Decider + (string.IsNullOrEmpty(l.DecisionNote) ? "" : " — " + l.DecisionNote);

    [ObservableProperty] private string _note = "";
    [ObservableProperty] private bool _busy;

    /// <summary>Decline needs a note of at least three characters and no decision in
    /// flight, so the Decline button can disable rather than surface a late API error.</summary>
    public bool CanDecline => Note.Trim().Length >= 3 && !Busy;

    /// <summary>Refreshes the row's reactive companion after the underlying note changes.</summary>
    partial void OnNoteChanged(string value) => OnPropertyChanged(nameof(CanDecline));

    /// <summary>Refreshes the row's reactive companion after busy toggles on/off.</summary>
    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanDecline));

    [RelayCommand] private Task ApproveAsync() => decide(this, true);
    [RelayCommand] private Task DeclineAsync() => decide(this, false);
}

/// <summary>Student-leave requests applied for by families — the admin inbox. Approve marks
/// "leave" in the registers for those days, Decline resolves the request.</summary>
public sealed partial class LeaveRequestsViewModel(DraraRixApi api, IServiceProvider services)
    : ObservableObject, IPage
{
    public string Key => "leave";
    public string Title => "Leave requests";
    public string Subtitle => "Applied for by families on parent web — approve to mark “leave” in the registers for those days";

    public ObservableCollection<LeaveRequestRow> Pending { get; } = [];
    public ObservableCollection<LeaveRequestRow> Done { get; } = [];

    /// <summary>Pill shown alongside the pending heading.</summary>
    public string PendingCount => Pending.Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>True once loaded with nothing left pending.</summary>
    public bool NothingWaiting => Loaded && Pending.Count == 0;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private string _query = "";

    /// <summary>
    /// Any change to the search text restarts the decided list from its first page; the returned
    /// task is not awaited.
    /// </summary>
    partial void OnQueryChanged(string value) => Pager.ResetAsync();

    /// <summary>The shared pager drives the decided list; pending always lists in full.</summary>
    private ListPager? _pager;
    public ListPager Pager => _pager ??= new ListPager(FetchAsync);

    /// <summary>
    /// History stays visible while a search is typed, even when it matches nothing, so the search
    /// box does not vanish.
    /// </summary>
    public bool HasHistory => Pager.Total > 0 || Query.Trim().Length > 0;

    private PageQuery DecidedQuery
    {
        get
        {
            // A shallow copy keeps the pager's own query untouched; the search term is added only
            // to the request copy, so a cleared search sends no Q at all.
            var q = Pager.Query with { };
            var search = Query.Trim();
            if (search.Length > 0) q = q with { Q = search };
            return q;
        }
    }

    public Task LoadAsync() => Pager.ReloadAsync();

    /// <summary>Fetches the page; surfaces any API error inline.</summary>
    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            var page = await api.StudentLeaveAsync(DecidedQuery, ct);
            // A superseded fetch (new search or page change) is dropped here so stale results
            // never overwrite the newer page.
            if (ct.IsCancellationRequested) return;
            // The pager takes the decided page only; pending rows are not paged and always arrive
            // in full with each fetch.
            Pager.Apply(page.Decided, page.Decided.Items.Count);
            // Both lists are rebuilt from scratch on every fetch, so a row object never outlives
            // one load and its typed note is lost on reload.
            Pending.Clear();
            Done.Clear();
            foreach (var l in page.Pending) Pending.Add(new LeaveRequestRow(l, DecideAsync));
            foreach (var l in page.Decided.Items)
                Done.Add(new LeaveRequestRow(l, DecideAsync));
            Loaded = true;
            // These are computed from the collections and Loaded, so they need explicit
            // notification after the rebuild.
            OnPropertyChanged(nameof(PendingCount));
            OnPropertyChanged(nameof(NothingWaiting));
            OnPropertyChanged(nameof(HasHistory));
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>Drives the shared decide route for one row, passing the trimmed note (or
    /// none). Success reloads via <see cref="LoadAsync"/> so the split between pending
    /// and decided lines up with whatever the API says.</summary>
    private async Task DecideAsync(LeaveRequestRow row, bool approve)
    {
        // Guards against a double click starting a second decision for the same row while one is
        // in flight.
        if (row.Busy) return;
        row.Busy = true;
        Error = null;
        try
        {
            var done = await api.DecideStudentLeaveAsync(row.Row.Id, approve,
                string.IsNullOrWhiteSpace(row.Note) ? null : row.Note.Trim());
            // Reloading before setting Status means the message appears only after the lists
            // reflect the decision; a failed reload leaves Status unchanged.
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { row.Busy = false; }
    }

    /// <summary>Opens the student behind the row in the full profile.</summary>
    [RelayCommand] private async Task OpenStudentAsync(LeaveRequestRow? row)
    {
        // The command can be invoked with no row bound; that is a no-op.
        if (row is null) return;
        var detail = services.GetRequiredService<StudentViewModel>();
        detail.StudentId = row.Row.StudentId;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(detail);
    }
}
