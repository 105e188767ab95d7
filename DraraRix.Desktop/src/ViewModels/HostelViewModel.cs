/*
 * Drives the hostel screen. Two ListPagers load the room page (rooms, bed candidates, guardians,
 * out-passes) and the out-pass history from the API. OnPageChanged rebuilds the bound collections
 * and raises the computed summary properties whenever a room page arrives. Each command success
 * sets Status and reloads both lists through LoadAsync, while API failures go to Error, or to
 * FormError for the room drawer. Setting OutFor opens the out-pass form for one boarder and is
 * also sent with every room fetch.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The hostel workspace: the rooms, who's boarding and who signed out.
/// Room editor slides out; give-a-bed asks for a room, bed and start date.</summary>
public sealed partial class HostelViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;

    public HostelViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
    }

    public string Key => "hostel";
    public string Title => "Hostel";

    /// <summary>
    /// Resolved from the container on each access rather than held from the constructor.
    /// </summary>
    private ShellViewModel Shell => _services.GetRequiredService<ShellViewModel>();

    [ObservableProperty] private HostelPage? _page;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private string _query = "";

    public string Subtitle => Page is null ? "" : L.T(":boarders boarders · :beds beds in :rooms rooms",
        ("boarders", Boarders), ("beds", BedsCount), ("rooms", Active.Count));

    public IReadOnlyList<PageAction> Actions =>
        [new("Add room", "plus", AddRoomCommand, Primary: true)];

    public ObservableCollection<HostelRoomCard> Rooms { get; } = [];

    // Out-passes
    [ObservableProperty] private string? _outFor;
    [ObservableProperty] private string _roomQuery = "";
    [ObservableProperty] private string _passQuery = "";
    /// <summary>
    /// Created lazily by the Pager and PassPager getters on first use.
    /// </summary>
    private ListPager? _pager, _passPager;
    /// <summary>
    /// Token of the latest pending debounce; each Query change cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? _find;
    public ObservableCollection<HostelPassItem> Passes { get; } = [];

    // Out-pass form
    [ObservableProperty] private string _takenBy = "";
    [ObservableProperty] private string _takenByName = "";
    [ObservableProperty] private string _takenByCnic = "";
    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private DateTime? _outDay;
    [ObservableProperty] private string _outTime = "";
    [ObservableProperty] private DateTime? _backDay;
    [ObservableProperty] private string _backTime = "18:00";
    public ObservableCollection<HostelCandidateItem> Candidates { get; } = [];
    public ObservableCollection<SvcOption> TakenByOptions { get; } = [];

    /// <summary>Live list + page.</summary>
    public ListPager Pager => _pager ??= new ListPager(FetchAsync);
    public ListPager PassPager => _passPager ??= new ListPager(FetchPassesAsync);
    /// <summary>
    /// Both fetches run concurrently, and the returned task finishes only when both have finished.
    /// </summary>
    public System.Threading.Tasks.Task LoadAsync() =>
        System.Threading.Tasks.Task.WhenAll(Pager.ReloadAsync(), PassPager.ReloadAsync());

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            // A blank Query is sent as null. RoomQuery rides in the pager's own query record
            // through `with`, so the pager's paging settings are kept while only Q changes.
            var page = await _api.HostelAsync(Query.Trim().Length > 0 ? Query.Trim() : null, OutFor, ct,
                Pager.Query with { Q = RoomQuery.Trim() is { Length: > 0 } q ? q : null });
            // A cancelled fetch drops its result, so a slower, older response can't overwrite a
            // newer page.
            if (ct.IsCancellationRequested) return;
            Pager.Apply(page.List, page.List.Items.Count);
            Page = page;
        }
        catch (ApiException ex) when (!ct.IsCancellationRequested) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Every page change clears the three collections first, so a null page leaves them empty.
    /// </summary>
    partial void OnPageChanged(HostelPage? value)
    {
        Rooms.Clear();
        Candidates.Clear();
        TakenByOptions.Clear();
        if (value is not null)
        {
            foreach (var r in value.List.Items) Rooms.Add(new HostelRoomCard(r));
            foreach (var c in value.Candidates)
            {
                // A candidate with no gender is offered every active room. Gender "F" matches only
                // "girls" rooms, and any other value matches only non-"girls" rooms. For example,
                // "M" against a "boys" room compares false with false and is offered.
                var options = value.Rooms.Where(r => r.IsActive && (c.Gender is null || (c.Gender == "F") == (r.Gender == "girls")))
                    .Select(r => new SvcOption(r.Id, r.Name + " — " + L.T(":n free", ("n", r.Beds - r.Stays.Count)))).ToList();
                Candidates.Add(new HostelCandidateItem(c, options));
            }
            foreach (var g in value.Guardians) TakenByOptions.Add(new SvcOption(g.Id, g.FullName + " (" + g.Relation + ")"));
            // The empty key is what SomeoneElse tests for. Because it is appended last, TakenBy
            // defaults to the first guardian, or to this option when there are no guardians.
            TakenByOptions.Add(new SvcOption("", L.Instance.Get("Someone else…")));
            TakenBy = TakenByOptions[0].Key;
        }
        // The computed properties below have no backing fields, so they are raised by hand here. A
        // new computed property that depends on Page must be added to this list.
        foreach (var p in new[] { nameof(Subtitle), nameof(BedsCount), nameof(Boarders), nameof(FreeBeds), nameof(OutCount), nameof(LateCount), nameof(HasLate), nameof(Fees), nameof(NoRooms), nameof(OutForName), nameof(NoRoomsMatch) }) OnPropertyChanged(p);
    }

    // ---- computed ----
    private List<HostelRoom> Active => Page?.Rooms.Where(r => r.IsActive).ToList() ?? [];
    /// <summary>
    /// Summary figures count only active rooms, while NoRooms and NoRoomsMatch look at all rooms.
    /// </summary>
    public int BedsCount => Active.Sum(r => r.Beds);
    public int Boarders => Active.Sum(r => r.Stays.Count);
    /// <summary>
    /// For example, 20 beds with 17 boarders gives "3 beds free".
    /// </summary>
    public string FreeBeds => L.T(":n beds free", ("n", BedsCount - Boarders));
    /// <summary>
    /// A pass counts as out until BackAt is set. LateCount counts only those open passes that are
    /// also flagged Overdue.
    /// </summary>
    public int OutCount => Page?.Outpasses.Count(o => !o.BackAt.HasValue) ?? 0;
    public int LateCount => Page?.Outpasses.Count(o => !o.BackAt.HasValue && o.Overdue) ?? 0;
    public bool HasLate => LateCount > 0;
    public string Fees => SvcText.Rs(Active.SelectMany(r => r.Stays).Sum(s => s.MonthlyFee));
    public bool NoRooms => Page is { Rooms.Count: 0 };
    /// <summary>
    /// True when rooms exist but the filtered list page came back empty, as opposed to the hostel
    /// having no rooms at all.
    /// </summary>
    public bool NoRoomsMatch => Page is { Rooms.Count: > 0 } && Page.List.Items.Count == 0;
    public bool HasOutFor => OutFor is not null;
    /// <summary>
    /// Looks the boarder up across every room's stays and gives "" when none match.
    /// </summary>
    public string OutForName => Page?.Rooms.SelectMany(r => r.Stays).FirstOrDefault(s => s.StudentId == OutFor)?.FullName ?? "";

    partial void OnQueryChanged(string value)
    {
        // Cancelling the old token makes its pending delay throw, so only the last keystroke
        // within 300 ms triggers a reload.
        _find?.Cancel();
        var cts = _find = new CancellationTokenSource();
        _ = DebounceAsync(cts.Token);
    }
    partial void OnOutForChanged(string? value) => OnPropertyChanged(nameof(HasOutFor));
    /// <summary>
    /// Unlike Query, the room and pass filters skip the debounce and reset their pager on every
    /// change.
    /// </summary>
    partial void OnRoomQueryChanged(string value) => _ = Pager.ResetAsync();
    partial void OnPassQueryChanged(string value) => _ = PassPager.ResetAsync();
    partial void OnTakenByChanged(string value) => OnPropertyChanged(nameof(SomeoneElse));
    partial void OnFormIdChanged(string? value) => OnPropertyChanged(nameof(FormTitle));

    public string NoPassesText => L.Instance.Get(PassQuery.Trim().Length > 0 ? "No out-passes match." : "No out-passes yet.");

    private async Task FetchPassesAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            var q = PassPager.Query with { Q = PassQuery.Trim() is { Length: > 0 } s ? s : null };
            var page = await _api.HostelOutpassesAsync(q, ct);
            if (ct.IsCancellationRequested) return;
            PassPager.Apply(page, page.Items.Count);
            Passes.Clear();
            foreach (var p in page.Items) Passes.Add(new HostelPassItem(p));
            OnPropertyChanged(nameof(NoPassesText));
        }
        catch (ApiException ex) when (!ct.IsCancellationRequested) { Error = ApiErrorText.Text(ex); }
    }

    private async Task DebounceAsync(CancellationToken ct)
    {
        // Only the delay watches the token. Once 300 ms have passed, the reload runs to the end
        // even if Query changes again.
        try { await Task.Delay(300, ct); await Pager.ReloadAsync(); } catch (OperationCanceledException) { }
    }

    [RelayCommand]
    private static void ToggleCandidate(HostelCandidateItem c) => c.Open = !c.Open;

    [RelayCommand]
    private async Task GiveBedAsync(HostelCandidateItem c)
    {
        if (c.Room is null) return;
        Error = Status = null;
        try
        {
            // The bed number is optional: a blank or non-numeric entry is sent as null.
            var saved = await _api.GiveBedAsync(c.C.Id, c.Room.Key,
                int.TryParse(c.Bed.Trim(), out var b) ? b : null, SvcText.Ymd(c.StartsOn));
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            // Clearing Query also schedules a debounced reload through OnQueryChanged.
            Query = "";
            await LoadAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Leaving is two-step: this only flags the bed, LeaveAsync does the work and KeepBoarder backs
    /// out.
    /// </summary>
    [RelayCommand]
    private static void AskLeave(HostelBedItem b) => b.Confirming = true;

    [RelayCommand]
    private static void KeepBoarder(HostelBedItem b) => b.Confirming = false;

    [RelayCommand]
    private async Task LeaveAsync(HostelBedItem b)
    {
        // A bed without a stay record has nothing to end.
        if (b.X is null) return;
        Error = Status = null;
        try
        {
            var saved = await _api.LeaveHostelAsync(b.X.Id);
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            await LoadAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    public bool SomeoneElse => TakenBy == "";

    [RelayCommand]
    private async Task OutpassForAsync(HostelBedItem b)
    {
        if (b.X is null) return;
        // Setting OutFor opens the form. The defaults are "out now" and "back next Sunday at
        // 18:00".
        OutFor = b.X.StudentId;
        var now = SvcText.Local(DateTimeOffset.UtcNow);
        OutDay = now.Date;
        OutTime = now.ToString("HH:mm", SvcText.En);
        // Days until the next Sunday. On a Wednesday, (0 − 3 + 7) % 7 = 4. On a Sunday it gives 0,
        // which the next line turns into 7 so the return falls a week later.
        var daysToSunday = ((int)DayOfWeek.Sunday - (int)now.DayOfWeek + 7) % 7;
        BackDay = now.Date.AddDays(daysToSunday == 0 ? 7 : daysToSunday);
        BackTime = "18:00";
        Reason = "";
        TakenByName = "";
        TakenByCnic = "";
        // Reloads so the room fetch carries the new OutFor.
        await Pager.ReloadAsync();
    }

    /// <summary>"yyyy-MM-dd HH:mm" from a date picker + time field.</summary>
    private static string? At(DateTime? day, string time) =>
        day is null ? null : $"{SvcText.Ymd(day)} {(TimeOnly.TryParse(time.Trim(), SvcText.En, out var t) ? t.ToString("HH:mm", SvcText.En) : "00:00")}";

    [RelayCommand]
    private async Task IssueOutpassAsync()
    {
        // Without a chosen boarder there is no form to submit.
        if (OutFor is null) return;
        Error = Status = null;
        try
        {
            // A chosen guardian is sent by id with name and CNIC null. With "Someone else…" (empty
            // key), the free-text name and CNIC are sent instead. A missing back day is sent as
            // "". An unparsable time becomes 00:00 inside At.
            var saved = await _api.IssueOutpassAsync(new HostelOutpassInput(OutFor, Reason.Trim(),
                At(BackDay, BackTime) ?? "", TakenBy.Length > 0 ? TakenBy : null,
                TakenBy.Length > 0 ? null : TakenByName.Trim(), TakenBy.Length > 0 ? null : TakenByCnic.Trim(), At(OutDay, OutTime)));
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            // Clearing OutFor closes the form before the reload.
            OutFor = null;
            await LoadAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private async Task MarkBackAsync(HostelPassItem p)
    {
        Error = Status = null;
        try
        {
            var saved = await _api.MarkBackAsync(p.O.Id);
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            await LoadAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    // ---- room editor ----
    public IReadOnlyList<SvcOption> Genders { get; } = [new("boys", "Boys"), new("girls", "Girls")];
    /// <summary>
    /// Null means the drawer is adding a room, and a value is the id of the room being edited. Its
    /// change updates FormTitle.
    /// </summary>
    [ObservableProperty] private string? _formId;
    [ObservableProperty] private string _roomName = "", _block = "";
    [ObservableProperty] private string _gender = "boys", _beds = "4", _monthlyFee = "";
    [ObservableProperty] private bool _formActive = true;
    [ObservableProperty] private string? _formError;

    public string FormTitle => FormId is null ? "Add room" : "Edit room";

    [RelayCommand]
    private void AddRoom()
    {
        // Resets the form to new-room defaults: boys, 4 beds, active, with no leftover error from
        // an earlier edit.
        FormId = null; RoomName = Block = ""; Gender = "boys"; Beds = "4"; MonthlyFee = ""; FormActive = true; FormError = null;
        Shell.Drawer = new HostelRoomDrawer { DataContext = this };
    }

    [RelayCommand]
    private void EditRoom(HostelRoomCard c)
    {
        var r = c.R;
        FormId = r.Id; RoomName = r.Name; Block = r.Block ?? ""; Gender = r.Gender;
        // Numbers are formatted with the invariant English culture so they read back the same way
        // when saved.
        Beds = r.Beds.ToString(SvcText.En); MonthlyFee = SvcText.Plain(r.MonthlyFee); FormActive = r.IsActive; FormError = null;
        Shell.Drawer = new HostelRoomDrawer { DataContext = this };
    }

    [RelayCommand]
    private async Task SaveRoomAsync()
    {
        FormError = null;
        // A blank or non-numeric bed count is sent as 0.
        int.TryParse(Beds.Trim(), out var beds);
        try
        {
            var saved = await _api.SaveRoomAsync(FormId, new HostelRoomInput(RoomName.Trim(), Gender, beds,
                MonthlyFee.Trim(), Block.Trim() is { Length: > 0 } b ? b : null, FormId is null || FormActive));
            // The drawer closes only on success. On failure it stays open with FormError shown.
            Shell.Drawer = null;
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            await LoadAsync();
        }
        catch (ApiException ex) { FormError = ApiErrorText.Text(ex); }
    }
}
