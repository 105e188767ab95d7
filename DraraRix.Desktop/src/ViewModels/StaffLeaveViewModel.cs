/*
 * Drives one page that switches between an office inbox of staff leave requests and a staff
 * member's own leave and duty view, chosen by Mode. LoadAsync sends each load to one of two paths.
 * The inbox path goes through a ListPager built on FetchInboxAsync. The own-leave path is
 * LoadMineAsync. Each path refills the observable collections from the API and then raises change
 * notifications by hand for the computed properties. Every write command calls the API, reloads
 * its half of the page, and only then sets Status, so the message appears over fresh data. An
 * ApiException becomes Error text; other exceptions are not caught here.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Staff leave, from the side of whoever handles it.
///
/// One page with two ways in: the **inbox** is for the principal, who reads each
/// request and approves or refuses it; **my leave** is for the member of staff, who
/// asks and watches the answer come back — and approved leave goes into staff
/// attendance and payroll.</summary>
public sealed partial class StaffLeaveViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    /// <summary>Which of the two jobs this page is doing: `inbox` (the office,
    /// reading the requests) or `mine` (a member of staff, asking for their own).</summary>
    [ObservableProperty]
    public partial string Mode { get; set; } = "inbox";

    /// <summary>
    /// Cleared at the start of every load and command, and set only from an ApiException's text or
    /// the refusal-note check.
    /// </summary>
    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial string? Status { get; set; }

    /// <summary>
    /// Guards the page-wide commands (record, check in or out, apply, withdraw). Decide and cancel
    /// use each row's own Busy flag instead, so those two are not blocked by this flag.
    /// </summary>
    [ObservableProperty]
    public partial bool Busy { get; set; }

    public string Key => "staff-leave";

    /// <summary>
    /// Title, Subtitle and Actions are computed, not observable, so LoadAsync raises their changes
    /// after every load.
    /// </summary>
    public string Title => Mode == "mine" ? "My leave" : "Staff leave";

    /// <summary>
    /// In inbox mode this stays empty until the first inbox has arrived.
    /// </summary>
    public string Subtitle => Mode == "mine"
        ? "Apply for leave; the office approves it and it goes straight into your attendance and payslip"
        : Inbox is null ? "" : L.T(":n waiting for a decision · approved leave goes into staff attendance and payroll", ("n", Inbox.Pending.Count));

    /// <summary>
    /// Each read builds new command objects. The office side offers a jump to staff attendance and
    /// a switch to "mine"; the "mine" side offers a switch back.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Mode == "mine"
        ? [new PageAction("Staff leave", "airplane", new AsyncRelayCommand(() => ShowAsync("inbox")))]
        : [
              new PageAction("Staff attendance", "clock-user", new AsyncRelayCommand(
                  () => services.GetRequiredService<ShellViewModel>().OpenAsync("staff-attendance"))),
              new PageAction("My leave", "airplane", new AsyncRelayCommand(() => ShowAsync("mine"))),
          ];

    /// <summary>
    /// The notifications below run even when the load failed and set Error.
    /// </summary>
    public async Task LoadAsync()
    {
        if (Mode == "mine")
            await LoadMineAsync();
        else
            await LoadInboxAsync();

        Changed(nameof(Title), nameof(Subtitle), nameof(Actions));
    }

    /// <summary>
    /// Raises PropertyChanged for each name, for properties that have no generated setter.
    /// </summary>
    private void Changed(params string[] names)
    {
        foreach (var n in names)
            OnPropertyChanged(n);
    }

    /// <summary>The sidebar opens a page; the two subitems open the same page on
    /// the other half of it.</summary>
    public async Task ShowAsync(string mode)
    {
        // Cleared first so a message from the other half does not carry over after the switch.
        Status = null;
        Mode = mode;
        await LoadAsync();
    }

    // ── The office's side ─────────────────────────────────────────────────────

    public ObservableCollection<StaffLeaveRow> Pending { get; } = [];
    public ObservableCollection<StaffLeaveRow> Recent { get; } = [];
    public ObservableCollection<StaffChoice> Staff { get; } = [];
    public ObservableCollection<LeaveKindChoice> Kinds { get; } = [];

    /// <summary>
    /// Both flags stay false until an inbox has loaded, so the empty states do not show before the
    /// first fetch.
    /// </summary>
    public bool NothingWaiting => Inbox is not null && Pending.Count == 0;
    public bool NothingDecided => Inbox is not null && Recent.Count == 0;

    [ObservableProperty]
    public partial string Query { get; set; } = "";

    [ObservableProperty]
    public partial StaffChoice? ForStaff { get; set; }

    [ObservableProperty]
    public partial DateTime? From { get; set; } = AttendanceFormat.Now.Date;

    [ObservableProperty]
    public partial DateTime? To { get; set; } = AttendanceFormat.Now.Date;

    /// <summary>The picked leave kind.</summary>
    [ObservableProperty]
    public partial LeaveKindChoice? Kind { get; set; }

    [ObservableProperty]
    public partial string Reason { get; set; } = "";

    /// <summary>
    /// Created on first use, because a field initializer cannot refer to the instance method
    /// FetchInboxAsync.
    /// </summary>
    public ListPager Pager => _pager ??= new(ct => FetchInboxAsync(ct));

    private ListPager? _pager;

    /// <summary>The empty states read wrong when a filter is what hid the rows.</summary>
    public string NothingDecidedText => L.Instance.Get(Query.Trim().Length > 0 ? "Nothing matches." : "Nothing decided yet.");

    [RelayCommand]
    private async Task RecordAsync()
    {
        // Silently does nothing unless every form field is filled. The request is recorded for the
        // picked staff member through ForStaff.Id.
        if (Busy || ForStaff is null || Kind is null || From is null || To is null)
            return;

        Error = null;
        Busy = true;
        try
        {
            var done = await api.ApplyStaffLeaveAsync(
                DateOnly.FromDateTime(From.Value), DateOnly.FromDateTime(To.Value),
                Kind.Key, Reason.Trim(), ForStaff.Id);
            // Reason is cleared only on success, before the reload.
            Reason = "";
            await LoadInboxAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }

        // Runs after the finally block, so Subtitle is refreshed on failure too.
        Changed(nameof(Subtitle));
    }

    private async Task DecideAsync(StaffLeaveRow row, bool approve)
    {
        if (row.Busy)
            return;

        Error = null;
        // A refusal needs a note of at least 3 characters after trimming. For example, "  no "
        // trims to "no" (length 2) and is rejected. An approval sends null for the note.
        if (!approve && row.Note.Trim().Length < 3)
        {
            Error = L.Instance.Get("Write why (at least 3 letters) — the staff member sees this.");
            return;
        }

        row.Busy = true;
        try
        {
            var done = await api.DecideStaffLeaveAsync(row.Row.Id, approve, approve ? null : row.Note.Trim());
            await LoadInboxAsync();
            // In Urdu, when the reply has parts, each part is localized and the results are joined
            // with spaces; otherwise the server's Message is shown as it came.
            Status = L.Instance.IsUrdu && done.Parts.Count > 0
                ? string.Join(" ", done.Parts.Select(p => L.Error(p.Message, p.Template!, p.Args)))
                : done.Message;
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            row.Busy = false;
        }

        Changed(nameof(Subtitle));
    }

    private async Task CancelAsync(StaffLeaveRow row)
    {
        if (row.Busy)
            return;

        Error = null;
        row.Busy = true;
        try
        {
            var done = await api.CancelStaffLeaveAsync(row.Row.Id);
            await LoadInboxAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            row.Busy = false;
        }
    }

    /// <summary>
    /// Reloading goes through the pager, which fetches through FetchInboxAsync.
    /// </summary>
    private Task LoadInboxAsync() => Pager.ReloadAsync();

    private async Task FetchInboxAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            // The search text is trimmed and sent as Q; a blank search sends null rather than an
            // empty string.
            var inbox = await api.StaffLeaveInboxAsync(Pager.Query with { Q = Query.Trim() is { Length: > 0 } q ? q : null }, ct);
            // A cancelled fetch applies nothing, so an older response cannot overwrite a newer
            // one.
            if (ct.IsCancellationRequested)
                return;

            Pager.Apply(inbox.Recent, inbox.Recent.Items.Count);
            Pending.Clear();
            foreach (var r in inbox.Pending)
                Pending.Add(new StaffLeaveRow(r, inbox.Kinds, DecideAsync, CancelAsync));
            Recent.Clear();
            foreach (var r in inbox.Recent.Items)
                Recent.Add(new StaffLeaveRow(r, inbox.Kinds, DecideAsync, CancelAsync));

            // The selected staff id is saved before the list is cleared. Afterwards the same id is
            // picked again, else the first entry, else null. For example, if id 7 is still listed
            // it stays selected; if it is gone, the first staff member is picked.
            var keep = ForStaff?.Id;
            Staff.Clear();
            foreach (var s in inbox.Staff)
                Staff.Add(s);
            ForStaff = Staff.FirstOrDefault(s => s.Id == keep) ?? Staff.FirstOrDefault();

            var kind = Kind?.Key;
            Kinds.Clear();
            foreach (var k in inbox.Kinds)
                Kinds.Add(new LeaveKindChoice(k.Key, k.Value, Selected: false));
            Kind = Kinds.FirstOrDefault(k => k.Key == kind) ?? Kinds.FirstOrDefault();

            // Set last, so NothingWaiting and NothingDecided flip only after the collections are
            // filled.
            Inbox = inbox;
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }

        // Runs after the catch as well, so the empty-state flags and Subtitle update even on
        // error.
        Changed(nameof(NothingWaiting), nameof(NothingDecided), nameof(Subtitle));
    }

    [ObservableProperty]
    public partial StaffLeaveInbox? Inbox { get; set; }

    /// <summary>
    /// Every change of the search text resets the pager. The task returned by ResetAsync is not
    /// awaited.
    /// </summary>
    partial void OnQueryChanged(string value)
    {
        OnPropertyChanged(nameof(NothingDecidedText));
        Pager.ResetAsync();
    }

    // ── The member of staff's side ────────────────────────────────────────────

    [ObservableProperty]
    public partial MyLeavePage? Mine { get; set; }

    [ObservableProperty]
    public partial MyAttendanceToday? Today { get; set; }

    [ObservableProperty]
    public partial DateTime? MyFrom { get; set; } = AttendanceFormat.Now.Date.AddDays(1);

    [ObservableProperty]
    public partial DateTime? MyTo { get; set; } = AttendanceFormat.Now.Date.AddDays(1);

    [ObservableProperty]
    public partial string MyKind { get; set; } = "leave";

    [ObservableProperty]
    public partial string MyReason { get; set; } = "";

    public ObservableCollection<MyLeaveItem> MyRequests { get; } = [];
    public ObservableCollection<LeaveKindChoice> MyKinds { get; } = [];

    /// <summary>
    /// Linked and NotLinked are both false until Mine has loaded.
    /// </summary>
    public bool Linked => Mine?.Me is not null;
    public bool NotLinked => Mine is not null && Mine.Me is null;

    /// <summary>
    /// Each balance figure falls back to 0, or to an empty year label, when the page has no
    /// balance.
    /// </summary>
    public string BalanceYear => Mine?.Balance is { } b ? L.T("Paid leave left in :year", ("year", b.Year)).ToUpperInvariant() : "";
    public string BalanceLeft => (Mine?.Balance?.Left ?? 0).ToString(CultureInfo.InvariantCulture);
    public string BalanceOf => L.T("of :n days a year", ("n", Mine?.Balance?.Allowance ?? 0));
    public string BalanceUsed => (Mine?.Balance?.Used ?? 0).ToString(CultureInfo.InvariantCulture);
    public string BalanceWaiting => (Mine?.Balance?.Waiting ?? 0).ToString(CultureInfo.InvariantCulture);
    public bool NoMyRequests => Mine is not null && Mine.Me is not null && MyRequests.Count == 0;

    // ── Their own duty ────────────────────────────────────────────────────────
    public bool ShowDuty => Today is not null && Today.Off is null;

    /// <summary>
    /// True for the three statuses that mean the office marked the day away.
    /// </summary>
    private bool Away => Today?.Mark?.Status is "absent" or "leave" or "unpaid_leave";

    public string DutyText
    {
        get
        {
            var mark = Today?.Mark;
            // With no mark, or a mark with no check-in that is not an away status, the text is
            // "Not checked in yet."
            if (mark is null || (mark.CheckIn is null && !Away))
                return L.Instance.Get("Not checked in yet.");

            if (Away)
            {
                // Given Away, the default arm can only be reached by "unpaid_leave".
                var kind = mark.Status switch { "absent" => "Absent", "leave" => "Paid leave", _ => "Unpaid leave" };
                return L.Instance.IsUrdu ? L.Instance.Get(kind) : $"The office marked you {kind.ToLowerInvariant()}.";
            }

            // Builds, for example, "Checked in at 9:05 AM (late) · out at 2:00 PM." Each part
            // after the time appears only when it applies.
            return (L.Instance.IsUrdu ? "" : "Checked in at ")
                   + AttendanceFormat.ClockAmPm(mark.CheckIn)
                   + (mark.Status == "late" ? " (late)" : "")
                   + (mark.CheckOut is { } o ? " · out at " + AttendanceFormat.ClockAmPm(o) : "")
                   + ".";
        }
    }

    /// <summary>
    /// The button shows only before check-out on a duty day that is not away. Once CheckIn exists
    /// the same button checks out, and after CheckOut it disappears.
    /// </summary>
    public bool CanCheck => ShowDuty && !Away && Today?.Mark?.CheckOut is null;
    public bool CheckingOut => Today?.Mark?.CheckIn is not null;

    public string CheckText => L.Instance.Get(CheckingOut ? "Check out" : "Check in");
    public string CheckIcon => CheckingOut ? "sign-out" : "sign-in";

    [RelayCommand]
    private async Task CheckAsync()
    {
        if (Busy)
            return;

        Error = null;
        Busy = true;
        try
        {
            // Takes no arguments, so whether this checks in or out is left to the server; the
            // reload then updates the button.
            var done = await api.CheckInOutAsync();
            await LoadMineAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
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

    /// <summary>
    /// Today is fetched in a second request, and only when the page links a staff record.
    /// </summary>
    private async Task LoadMineAsync()
    {
        Error = null;
        try
        {
            var page = await api.MyLeaveAsync();
            MyRequests.Clear();
            foreach (var r in page.Requests)
                MyRequests.Add(new MyLeaveItem(r, page.Kinds));

            MyKinds.Clear();
            foreach (var k in page.Kinds)
                MyKinds.Add(new LeaveKindChoice(k.Key, k.Value, Selected: k.Key == MyKind));
            Mine = page;

            // If this second call throws, Mine is already replaced but Today keeps its previous
            // value.
            Today = page.Me is null ? null : await api.MyAttendanceAsync();
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }

        Changed(nameof(Linked), nameof(NotLinked),
            nameof(BalanceYear), nameof(BalanceLeft), nameof(BalanceOf), nameof(BalanceUsed), nameof(BalanceWaiting),
            nameof(NoMyRequests), nameof(ShowDuty), nameof(DutyText), nameof(CanCheck), nameof(CheckingOut), nameof(CheckText), nameof(CheckIcon));
    }

    /// <summary>
    /// Keeps MyTo no earlier than MyFrom. For example, moving From to the 10th while To is the 8th
    /// sets To to the 10th. Moving To before From is not corrected here.
    /// </summary>
    partial void OnMyFromChanged(DateTime? value)
    {
        if (value is not { } from)
            return;
        if (MyTo is { } to && to < from)
            MyTo = from;
    }

    /// <summary>Backs the kind tiles' `Command`.</summary>
    [RelayCommand]
    private void PickKind(string? key)
    {
        // A null key leaves the current kind unchanged.
        if (key is not null)
            MyKind = key;
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        if (Busy || MyFrom is null || MyTo is null)
            return;

        Error = null;
        Busy = true;
        try
        {
            // Unlike RecordAsync, no staff id is passed.
            var done = await api.ApplyStaffLeaveAsync(
                DateOnly.FromDateTime(MyFrom.Value), DateOnly.FromDateTime(MyTo.Value), MyKind, MyReason.Trim());
            MyReason = "";
            await LoadMineAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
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

    /// <summary>
    /// Sends the same cancel call as CancelAsync, but is guarded by the page-wide Busy flag rather
    /// than a row flag.
    /// </summary>
    [RelayCommand]
    private async Task WithdrawAsync(MyLeaveItem? item)
    {
        if (item is null || Busy)
            return;

        Error = null;
        Busy = true;
        try
        {
            var done = await api.CancelStaffLeaveAsync(item.Row.Id);
            await LoadMineAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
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
}
