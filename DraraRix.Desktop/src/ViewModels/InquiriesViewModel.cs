/*
 * Runs the admission-inquiry screen in three modes held in Mode: the pipeline list, one inquiry's
 * record, and the form that admits the inquiry's child as a student. LoadAsync dispatches on Mode.
 * In list mode the ListPager calls FetchListAsync, which rebuilds the rows, stage chips, filter
 * options and summary tables from one InquiriesPage. Opening a record or the admit form resolves
 * an InquiriesViewModel from the service provider, sets its Mode and InquiryId, then hands it to
 * the shell, so both must be set before it is shown. Assigning Detail rebuilds the record's track,
 * timeline and detail lines and reseeds the follow-up form, and the save commands post through the
 * API and turn ApiException into error text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One screen, three modes: the pipeline, a record, and admitting the
/// inquiry's child as a student.
/// </summary>
public sealed partial class InquiriesViewModel : ObservableObject, IPage
{
    /// <summary>
    /// The open pipeline statuses, in order. The stage chips, the follow-up stage picker and the
    /// record's progress track all follow this order. Array.IndexOf against it gives a status's
    /// position, which is -1 for "admitted" and "lost".
    /// </summary>
    static readonly string[] Open = ["new", "contacted", "visit", "test", "offered"];

    // The view chips, in the order they are shown.
    static readonly (string Key, string Label)[] ViewKeys =
    [
        ("open", "Open"),
        ("due", "Follow-up due"),
        ("admitted", "Admitted"),
        ("lost", "Lost"),
        ("all", "All"),
    ];

    // Option lists are server data (the sources and classes this school
    // runs); the rest are this screen's closed sets.

    private readonly DraraRixApi api;
    /// <summary>
    /// Used to resolve the shell and the page view models this screen opens.
    /// </summary>
    private readonly IServiceProvider services;

    /// <summary>
    /// The last list payload, null until the first fetch, so the summary-based properties fall back
    /// to 0 or an empty string.
    /// </summary>
    private InquiriesPage? _page;

    public InquiriesViewModel(DraraRixApi api, IServiceProvider services)
    {
        this.api = api;
        this.services = services;
        // Only "detail" and "admit" are tested for, and every other value behaves as the list.
        _mode = "list";
    }

    public string Key => "inquiries";
    /// <summary>
    /// Detail and admit loading dereference this with `!`, so a caller must set it before showing
    /// the page in those modes.
    /// </summary>
    public string? InquiryId { get; set; }

    public string Title => Mode switch
    {
        "detail" => Detail?.Inquiry.ChildName ?? "",
        "admit" => "New admission",
        _ => "Admission inquiries",
    };

    // The subtitle is the list's number line: how many inquiries since when,
    // and how many of those were admitted.
    public string Subtitle
    {
        get
        {
            if (Mode == "admit")
            {
                return "A child needs no phone, email or login. Guardians are linked explicitly — never by phone number.";
            }

            if (Mode == "detail")
            {
                // Empty until the record loads. The source label falls back to the raw source key
                // when the server sends no label for it, and the class and created date are left
                // out when absent.
                if (Detail is not { } d) return "";
                var i = d.Inquiry;
                return i.Number
                    + (d.Class is { Length: > 0 } cls ? " · " + L.T("for :class", ("class", cls)) : "")
                    + " · " + L.Instance.Get(d.Sources.GetValueOrDefault(i.Source, i.Source))
                    + (i.CreatedAt is { } c ? " · " + SvcText.Local(c).ToString("d MMM yyyy", L.Instance.Culture) : "");
            }

            if (_page is not { } page)
            {
                return "";
            }
            // When SvcText.Day cannot read Since, the raw server string is shown instead. The rate
            // uses "0.#", so 42.56 prints as "42.6" and 40 prints as "40".
            var since = SvcText.Day(page.Summary.Since)?.ToString("MMM yyyy", L.Instance.Culture) ?? page.Summary.Since;
            return L.T(":total since :month · :admitted admitted (:rate%)",
                ("total", page.Summary.Total), ("month", since),
                ("admitted", page.Summary.Admitted), ("rate", page.Summary.Rate.ToString("0.#", SvcText.En)));
        }
    }

    /// <summary>
    /// Admit is offered only when the server sets CanAdmit and the inquiry is neither admitted nor
    /// lost.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Mode switch
    {
        "detail" => [
            new PageAction("Inquiries", "arrow-left", Shell.BackCommand),
            .. (Detail is { CanAdmit: true } d && d.Inquiry.Status != "admitted" && d.Inquiry.Status != "lost"
                ? [new PageAction("Admit", "user-plus", AdmitCommand, Primary: true)]
                : Array.Empty<PageAction>()),
        ],
        "admit" => [new PageAction("Inquiries", "arrow-left", Shell.BackCommand)],
        _ => [new PageAction("New inquiry", "plus", NewCommand, Primary: true)],
    };

    /// <summary>
    /// Resolved on each access rather than held in a field.
    /// </summary>
    private ShellViewModel Shell => services.GetRequiredService<ShellViewModel>();

    /// <summary>
    /// Title, Subtitle and Actions are computed from Mode and Detail, so both of their change
    /// handlers call this to update the header.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(Actions));
    }

    partial void OnModeChanged(string value) => Refresh();

    /// <summary>
    /// Only ApiException is turned into Error text, and any other exception propagates to the
    /// caller.
    /// </summary>
    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            switch (Mode)
            {
                case "detail":
                    await LoadDetailAsync();
                    break;
                case "admit":
                    await LoadAdmitAsync();
                    break;
                default:
                    // Goes through the pager, which calls FetchListAsync with its own paging query
                    // and token.
                    await Pager.ReloadAsync();
                    break;
            }
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    // The list's tables and filter options.
    public ObservableCollection<InquiryRowItem> Rows { get; } = [];
    public ObservableCollection<InquiryStage> Stages { get; } = [];
    public ObservableCollection<SvcOption> SourceOptions { get; } = [];
    public ObservableCollection<InquirySourceItem> BySource { get; } = [];
    public ObservableCollection<InquiryReasonItem> LostReasons { get; } = [];
    public ObservableCollection<SvcOption> ClassOptions { get; } = [];

    // Chips in the view's order, labels through the dictionary; in Urdu
    // "Open" reads as "Open inquiries".
    public IReadOnlyList<InquiryStage> ViewTabs =>
        ViewKeys.Select(v => new InquiryStage(
            v.Key,
            L.Instance.IsUrdu && v.Key == "open" ? L.Instance.Get("Open inquiries") : L.Instance.Get(v.Label),
            0,
            StageFilter == null && View == v.Key)).ToList();

    public int Due => _page?.Summary.Due ?? 0;
    public string OverdueText => L.T(":n overdue from earlier days", ("n", _page?.Summary.Overdue ?? 0));

    public string SinceText => _page is { } p
        ? L.T("since :month", ("month", SvcText.Day(p.Summary.Since)?.ToString("MMM yyyy", L.Instance.Culture) ?? ""))
        : "";

    public bool HasLostReasons => LostReasons.Count > 0;

    public string ActiveView => StageFilter != null ? "" : View;

    /// <summary>
    /// Created on first use because a field initializer cannot refer to the instance method
    /// FetchListAsync.
    /// </summary>
    public ListPager Pager => _pager ??= new ListPager(FetchListAsync);
    private ListPager? _pager;

    /// <summary>
    /// Depends on Query, so OnQueryChanged raises its change.
    /// </summary>
    public string EmptyText => L.Instance.Get(Query.Trim().Length > 0
        ? "No inquiries match."
        : "No inquiries here.");

    private async Task FetchListAsync(CancellationToken ct)
    {
        Error = null;
        InquiriesPage page;
        try
        {
            // The "All sources" option has an empty key, which becomes null to mean no source
            // filter. A blank search becomes null too, and the `with` keeps the pager's paging
            // fields while replacing only Q.
            page = await api.InquiriesAsync(View, StageFilter,
                string.IsNullOrEmpty(Source?.Key) ? null : Source!.Key,
                Pager.Query with { Q = Query.Trim() is { Length: > 0 } q ? q : null }, ct);
        }
        catch (ApiException ex)
        {
            // On failure the previous rows and summary stay on screen.
            Error = ApiErrorText.Text(ex);
            return;
        }

        // A fetch cancelled while the request was in flight discards its response, so it cannot
        // overwrite the page of a newer fetch.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        // Raised while the collections are rebuilt so that assigning Source below does not fire
        // OnSourceChanged and start another fetch. The finally clears it even if a rebuild throws.
        _loading = true;
        try
        {
            _page = page;
            // Hands the server's paging data and this page's row count to the pager.
            Pager.Apply(page.List, page.Rows.Count);
            Rows.Clear();
            foreach (var row in page.Rows)
            {
                Rows.Add(new InquiryRowItem(row, page.Sources, page.Statuses));
            }

            Stages.Clear();
            // A stage missing from the summary counts as 0. The chip for the current StageFilter
            // is marked selected.
            foreach (var stage in Open)
            {
                Stages.Add(new InquiryStage(stage, L.Instance.Get(
                    page.Statuses.GetValueOrDefault(stage, stage)).ToUpperInvariant(),
                    page.Summary.Stages.GetValueOrDefault(stage), StageFilter == stage));
            }

            // 'All sources' sits in front of the server's list.
            if (SourceOptions.Count == 0)
            {
                // Filled only on the first successful fetch, so later fetches never change the
                // source list or reset the chosen source.
                SourceOptions.Add(new SvcOption("", "All sources"));
                foreach (var (name, label) in page.Sources)
                {
                    SourceOptions.Add(new SvcOption(name, label));
                }
                Source = SourceOptions[0];
            }

            // The empty-key "—" entry means no class. The new-inquiry form defaults to it.
            if (ClassOptions.Count == 0)
            {
                ClassOptions.Add(new SvcOption("", "—"));
                foreach (var c in page.Classes)
                {
                    ClassOptions.Add(new SvcOption(c.Id, c.Name));
                }
            }

            BySource.Clear();
            foreach (var row in page.Summary.BySource)
            {
                // Source names go through the server's label map, falling back to the key, then
                // the dictionary.
                BySource.Add(new InquirySourceItem(
                    L.Instance.Get(page.Sources.GetValueOrDefault(row.Source, row.Source)),
                    row.Total, row.Admitted, row.Rate.ToString("0.#", SvcText.En) + "%"));
            }

            LostReasons.Clear();
            foreach (var (reason, n) in page.Summary.LostReasons)
            {
                LostReasons.Add(new InquiryReasonItem(reason, n));
            }
        }
        finally
        {
            _loading = false;
        }

        // Raised after the loading flag is cleared, for the properties computed from the new
        // summary and filters.
        foreach (var name in new[] { nameof(Due), nameof(OverdueText), nameof(SinceText), nameof(HasLostReasons), nameof(ActiveView), nameof(ViewTabs), nameof(Subtitle) })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Guard that keeps filter change handlers from resetting the pager during FetchListAsync.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    private string _mode;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private bool _busy;

    // List filters.
    [ObservableProperty]
    private string _view = "open";

    [ObservableProperty]
    private string? _stageFilter;

    [ObservableProperty]
    private SvcOption? _source;

    [ObservableProperty]
    private string _query = "";

    /// <summary>
    /// A user change of source starts a new first-page fetch without awaiting it.
    /// </summary>
    partial void OnSourceChanged(SvcOption? value)
    {
        if (!_loading)
        {
            _ = Pager.ResetAsync();
        }
    }

    /// <summary>
    /// Each edit of the search text restarts the list from the first page unless a fetch is
    /// populating the filters.
    /// </summary>
    partial void OnQueryChanged(string value) { OnPropertyChanged(nameof(EmptyText)); if (!_loading) { _ = Pager.ResetAsync(); } }

    [RelayCommand]
    private async Task ShowViewAsync(string view)
    {
        // Choosing a view drops any stage filter, so the view chip becomes the highlighted one.
        View = view;
        StageFilter = null;
        await Pager.ResetAsync();
    }

    [RelayCommand]
    private async Task ShowStageAsync(string stage)
    {
        // Stage chips are all open statuses, so the view is forced to "open" for the filter to
        // apply.
        View = "open";
        StageFilter = stage;
        await Pager.ResetAsync();
    }

    [RelayCommand]
    private Task OpenInquiryAsync(string id) => ShowInquiryAsync(id);

    /// <summary>Opens a record's page — also how a new inquiry lands.</summary>
    public async Task ShowInquiryAsync(string id, string? status = null)
    {
        // Mode and InquiryId are set before ShowAsync so that the page loads as the named record.
        var page = services.GetRequiredService<InquiriesViewModel>();
        page.Mode = "detail";
        page.InquiryId = id;
        await Shell.ShowAsync(page);
        // Assigned only after ShowAsync returns. A save message passed in from SaveNewAsync
        // therefore lands on the record page that was just shown.
        page.Status = status;
    }

    // The side drawer's new-inquiry form. Sources are the server's set.
    public IReadOnlyList<SvcOption> Genders { get; } =
        [new("", "—"), new("F", "Girl"), new("M", "Boy")];

    /// <summary>
    /// Empty until a list page has loaded, and New raises its change when the drawer opens.
    /// </summary>
    public IReadOnlyList<SvcOption> NewSources =>
        _page?.Sources.Select(s => new SvcOption(s.Key, s.Value)).ToList() ?? [];

    [ObservableProperty]
    private string _newChild = "";

    [ObservableProperty]
    private SvcOption? _newClass;

    [ObservableProperty]
    private string _newGender = "";

    [ObservableProperty]
    private DateTime? _newBorn;

    [ObservableProperty]
    private string _newPreviousSchool = "";

    [ObservableProperty]
    private string _newParent = "";

    [ObservableProperty]
    private string _newPhone = "";

    [ObservableProperty]
    private string _newArea = "";

    [ObservableProperty]
    private string _newSource = "walk_in";

    public bool IsReferral => NewSource == "referral";

    /// <summary>
    /// Shows or hides the referred-by field as the source changes.
    /// </summary>
    partial void OnNewSourceChanged(string value) => OnPropertyChanged(nameof(IsReferral));

    [ObservableProperty]
    private string _newReferredBy = "";

    [ObservableProperty]
    private DateTime? _newFollowUp;

    [ObservableProperty]
    private string _newNotes = "";

    [RelayCommand]
    private void New()
    {
        // Resets every field so a reopened drawer does not carry the last entry.
        NewChild = "";
        NewGender = "";
        NewBorn = null;
        NewPreviousSchool = "";
        NewParent = "";
        NewPhone = "";
        NewArea = "";
        NewSource = "walk_in";
        NewReferredBy = "";
        NewNotes = "";
        NewError = null;
        // Picks the "—" no-class option when the list has loaded, otherwise null.
        NewClass = ClassOptions.FirstOrDefault();
        // The follow-up defaults to the day after SvcText.Today.
        NewFollowUp = SvcText.Today.AddDays(1);
        OnPropertyChanged(nameof(NewSources));
        // The drawer binds to this same view model, so its fields are the New* properties above.
        Shell.Drawer = new InquiryNewDrawer { DataContext = this };
    }

    [ObservableProperty]
    private string? _newError;

    [RelayCommand]
    private async Task SaveNewAsync()
    {
        NewError = null;
        Busy = true;
        try
        {
            // Blank turns whitespace-only fields into null. The referred-by name is sent only when
            // the source is "referral", and an empty class key or gender also goes as null.
            var saved = await api.CreateInquiryAsync(new NewInquiry(
                NewChild.Trim(), NewParent.Trim(), NewPhone.Trim(), NewSource,
                string.IsNullOrEmpty(NewClass?.Key) ? null : NewClass!.Key,
                NewGender.Length > 0 ? NewGender : null,
                NewBorn is { } b ? SvcText.Ymd(b) : null,
                null,
                Blank(NewArea),
                Blank(NewPreviousSchool),
                NewSource == "referral" ? Blank(NewReferredBy) : null,
                Blank(NewNotes),
                SvcText.Ymd(NewFollowUp)));
            // The drawer closes only after a successful save. On ApiException it stays open with
            // NewError set.
            Shell.Drawer = null;
            await ShowInquiryAsync(saved.Id, SvcText.Msg(saved.Message, saved.Template, saved.Args));
        }
        catch (ApiException ex)
        {
            NewError = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// "  " becomes null and " Ali " becomes "Ali".
    /// </summary>
    private static string? Blank(string s) => s.Trim() is { Length: > 0 } t ? t : null;

    // The record's page.
    [ObservableProperty]
    private InquiryPage? _detail;

    public ObservableCollection<InquiryTrackCell> Track { get; } = [];
    public ObservableCollection<InquiryEventItem> Events { get; } = [];
    public ObservableCollection<InquiryDetailLine> Lines { get; } = [];

    public IReadOnlyList<SvcOption> Kinds { get; } =
        [new("call", "Call"), new("message", "Message"), new("visit", "Visit"), new("test", "Test"), new("note", "Note")];

    /// <summary>
    /// Offers the open statuses plus "lost" but not "admitted", since admitting goes through the
    /// admit form. The list is empty until the record has statuses.
    /// </summary>
    public IReadOnlyList<SvcOption> StageOptions => Detail?.Statuses is { } s
        ? Open.Append("lost").Select(k => new SvcOption(k, s.GetValueOrDefault(k, k))).ToList()
        : [];

    // Suggested reasons for a lost inquiry; picking one fills LostReason.
    public IReadOnlyList<string> LostSuggestions { get; } =
        ["Fee too high", "Too far / no van on route", "Chose another school",
         "Did not pass the entry test", "No seat in the class", "Could not be reached"];

    [ObservableProperty] private string _kind = "call";
    [ObservableProperty] private string _body = "";
    [ObservableProperty] private string _stage = "new";
    [ObservableProperty] private DateTime? _followUp;
    [ObservableProperty] private string _lostReason = "";
    [ObservableProperty] private DateTime? _visitDay;
    [ObservableProperty] private string _visitTime = "";
    [ObservableProperty] private DateTime? _testDay;
    [ObservableProperty] private string _testTime = "";
    [ObservableProperty] private string _testScore = "";

    public bool IsAdmitted => Detail?.Inquiry.Status == "admitted";
    public bool IsLost => Detail?.Inquiry.Status == "lost";
    /// <summary>
    /// The follow-up log is hidden once the child is admitted but stays for lost inquiries, so
    /// their stage can still be changed.
    /// </summary>
    public bool ShowLog => Detail is not null && !IsAdmitted;

    public string AdmittedText => Detail?.Student is { } s
        ? L.T("Admitted as :no", ("no", s.AdmissionNo))
        : "";

    public string AdmittedSub => Detail?.Student is { } s
        ? L.T(":name — open the student’s record", ("name", s.FullName))
        : "";

    public string TimelineCount => L.T(":n entries · cannot be edited", ("n", Events.Count));
    public string? Notes => Detail?.Inquiry.Notes;
    public string? LostBecause => IsLost ? Detail?.Inquiry.LostReason : null;
    /// <summary>
    /// Mirrors Stage, and OnStageChanged raises its change.
    /// </summary>
    public string? StageText => Stage;

    /// <summary>
    /// Splits a server timestamp into its local date and a 24-hour "HH:mm" time for the date and
    /// time pickers. No timestamp gives (null, "").
    /// </summary>
    private static (DateTime?, string) Split(DateTimeOffset? t) => t is { } v
        ? (SvcText.Local(v).Date, SvcText.Local(v).ToString("HH:mm", SvcText.En))
        : (null, "");

    /// <summary>
    /// Rebuilds a timestamp string as the day, "T", and the time. A typed "14:30" gives "…T14:30",
    /// while an empty or unreadable time falls back to "10:00". Without a day the result is null
    /// and the time is ignored.
    /// </summary>
    private static string? Join(DateTime? day, string time) => day is { } d
        ? SvcText.Ymd(d) + "T" + (System.TimeOnly.TryParse(time.Trim(), SvcText.En, out var t)
            ? t.ToString("HH:mm", SvcText.En)
            : "10:00")
        : null;

    /// <summary>
    /// Every render of the record builds fresh rows and the active state
    /// from the decoded payload — nothing captured out of markup.
    /// </summary>
    partial void OnDetailChanged(InquiryPage? value)
    {
        // Cleared even when the new value is null, so no stale record stays on screen.
        Track.Clear();
        Events.Clear();
        Lines.Clear();
        if (value is { } d)
        {
            var inq = d.Inquiry;
            // The track is the open statuses followed by one final cell, "lost" for a lost inquiry
            // and otherwise "admitted".
            var path = Open.Append(inq.Status == "lost" ? "lost" : "admitted").ToList();
            var at = Array.IndexOf(Open, inq.Status);
            for (var i = 0; i < path.Count; i++)
            {
                var step = path[i];
                var active = inq.Status == step;
                // For status "visit" (index 2), new and contacted are "reached", visit is "here",
                // and test, offered and admitted are "ahead". "admitted" marks every cell reached.
                // For "lost", at is -1, so only the lost cell is set and all others stay "ahead".
                var done = inq.Status == "admitted" || active || at > i;
                Track.Add(new InquiryTrackCell(
                    L.Instance.Get(d.Statuses.GetValueOrDefault(step, step)),
                    active ? (step == "lost" ? "lost" : "here") : done ? "reached" : "ahead"));
            }

            foreach (var e in d.Events)
            {
                // Kinds outside this set get the generic dot icon.
                var icon = e.Kind switch
                {
                    "note" => "note-pencil",
                    "call" => "phone",
                    "message" => "chat-circle-text",
                    "visit" => "door-open",
                    "test" => "exam",
                    "status" => "flag",
                    _ => "dot",
                };
                // The ledger prints its kinds capitalized through the
                // dictionary, then who logged it and when.
                Events.Add(new InquiryEventItem(
                    icon,
                    e.Body,
                    L.Instance.Get(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(e.Kind))
                        + " · " + e.ByName + " · " + SvcText.When(e.At, "ddd d MMM, h:mm tt")));
            }

            var child = inq.ChildName;
            // Any gender other than "F" reads as boy. A null gender leaves the part out.
            var gender = inq.Gender is { } g ? " · " + L.Instance.Get(g == "F" ? "girl" : "boy") : "";
            var born = SvcText.Day(inq.DateOfBirth) is { } bd ? " · " + L.T("born :date", ("date", bd.ToString("d MMM yyyy", L.Instance.Culture))) : "";
            var childLine = child + gender + born;
            Lines.Add(new InquiryDetailLine("Child", childLine));
            Lines.Add(new InquiryDetailLine("Class wanted", value.Class ?? "—"));
            Lines.Add(new InquiryDetailLine("Parent", inq.ParentName));
            Lines.Add(new InquiryDetailLine("Mobile", SvcText.Phone(inq.Phone) + (inq.AltPhone is { Length: > 0 } alt ? " · " + SvcText.Phone(alt) : "")));
            Lines.Add(new InquiryDetailLine("Area", inq.Area ?? "—"));
            Lines.Add(new InquiryDetailLine("Previous school", inq.PreviousSchool ?? "—"));
            Lines.Add(new InquiryDetailLine("Source", L.Instance.Get(value.Sources.GetValueOrDefault(inq.Source, inq.Source)) + (inq.ReferredBy is { Length: > 0 } by ? " — " + by : "")));
            Lines.Add(new InquiryDetailLine("Visit", SvcText.When(inq.VisitAt, "ddd d MMM, h:mm tt")));
            Lines.Add(new InquiryDetailLine("Entry test", SvcText.When(inq.TestAt, "ddd d MMM, h:mm tt")
                + (inq.TestScore is { } sc ? " · " + sc.ToString("0.##", SvcText.En) + "%" : "")));
            Lines.Add(new InquiryDetailLine("Next follow-up", SvcText.DayText(inq.FollowUpOn, "ddd d MMM yyyy")));

            // The form opens on what the record says.
            Kind = "call";
            Body = "";
            // "admitted" is not among StageOptions, so an admitted record's picker opens on
            // "offered".
            Stage = inq.Status == "admitted" ? "offered" : inq.Status;
            // The stored follow-up day becomes midnight of that day for the date picker.
            FollowUp = SvcText.Day(inq.FollowUpOn) is { } fd ? fd.ToDateTime(TimeOnly.MinValue) : null;
            LostReason = inq.LostReason ?? "";
            (VisitDay, VisitTime) = Split(inq.VisitAt);
            (TestDay, TestTime) = Split(inq.TestAt);
            TestScore = inq.TestScore is { } ts ? ts.ToString("0.##", SvcText.En) : "";
        }

        // These properties are computed from Detail, so their changes are raised here, then
        // Refresh updates the header.
        foreach (var name in new[] { nameof(IsAdmitted), nameof(IsLost), nameof(ShowLog), nameof(AdmittedText), nameof(AdmittedSub), nameof(TimelineCount), nameof(Notes), nameof(LostBecause), nameof(StageOptions) })
        {
            OnPropertyChanged(name);
        }
        Refresh();
    }

    partial void OnStageChanged(string value) => OnPropertyChanged(nameof(StageText));

    [RelayCommand]
    private void PickLost(string reason) => LostReason = reason;

    [RelayCommand]
    private async Task SaveFollowUpAsync()
    {
        if (Detail is not { } d)
        {
            return;
        }
        Status = null;
        Error = null;
        Busy = true;
        try
        {
            // Which fields are sent depends on Stage. Lost sends no follow-up date but sends the
            // reason. Visit and test send only their own joined time. A score is sent only for
            // test or offered and only when not blank.
            var saved = await api.UpdateInquiryAsync(d.Inquiry.Id, new InquiryFollowUp(
                Kind, Body.Trim() is { Length: > 0 } b ? b : null, Stage,
                Stage == "lost" ? null : SvcText.Ymd(FollowUp),
                Stage == "visit" ? Join(VisitDay, VisitTime) : null,
                Stage == "test" ? Join(TestDay, TestTime) : null,
                Stage is "test" or "offered" && TestScore.Trim().Length > 0 ? TestScore.Trim() : null,
                Stage == "lost" ? LostReason.Trim() : null));
            // The response carries the updated record. Assigning it rebuilds the view and reseeds
            // the form through OnDetailChanged.
            Detail = saved.Page;
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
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
    /// Only called in detail mode, which requires InquiryId.
    /// </summary>
    private async Task LoadDetailAsync() => Detail = await api.InquiryAsync(InquiryId!);

    [RelayCommand]
    private void Call()
    {
        if (Detail is { } d)
        {
            // Prepends "+" to the stored number for the tel: link. The WhatsApp link below uses
            // the number as stored.
            SvcText.Open("tel:+" + d.Inquiry.Phone);
        }
    }

    [RelayCommand]
    private void WhatsApp()
    {
        if (Detail is { } d)
        {
            SvcText.Open("https://wa.me/" + d.Inquiry.Phone);
        }
    }

    [RelayCommand]
    private async Task OpenStudentAsync()
    {
        if (Detail?.Student is not { } s)
        {
            return;
        }
        // Opens the student this inquiry was admitted as. Nothing happens before admission.
        var page = services.GetRequiredService<StudentViewModel>();
        page.StudentId = s.Id;
        await Shell.ShowAsync(page);
    }

    // The admit form — seeded from the inquiry, still a form: the classes,
    // medium groups and relations are the server's own lists, and the
    // guardian comes from the inquiry.
    public ObservableCollection<SvcOption> Sections { get; } = [];
    public ObservableCollection<SvcOption> Groups { get; } = [];
    public ObservableCollection<InquiryRight> Rights { get; } = [];
    public ObservableCollection<SvcOption> Relations { get; } = [];

    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _fullNameUr = "";
    [ObservableProperty] private string _fatherName = "";
    [ObservableProperty] private string _gender = "";
    public IReadOnlyList<SvcOption> AdmitGenders { get; } = [new("M", "Boy"), new("F", "Girl")];
    [ObservableProperty] private DateTime? _born;
    [ObservableProperty] private string _bForm = "";
    [ObservableProperty] private string _previousSchool = "";
    [ObservableProperty] private SvcOption? _section;

    partial void OnSectionChanged(SvcOption? value)
    {
        // Rebuilds the group choices for the chosen section. "None" with an empty key comes first
        // and is selected, and an unknown or null section leaves only "None".
        Groups.Clear();
        Groups.Add(new SvcOption("", "None"));
        foreach (var g in _sections.FirstOrDefault(s => s.Id == value?.Key)?.Groups ?? [])
        {
            Groups.Add(new SvcOption(g, g));
        }
        Group = Groups[0];
    }
    [ObservableProperty] private string _rollNo = "";
    [ObservableProperty] private SvcOption? _group;
    [ObservableProperty] private DateTime? _admittedOn;
    [ObservableProperty] private string _familyName = "";
    [ObservableProperty] private string _guardianName = "";
    [ObservableProperty] private string _relation = "father";
    [ObservableProperty] private string _guardianPhone = "";
    [ObservableProperty] private string _guardianCnic = "";

    /// <summary>
    /// Raw sections from the admission form, kept so OnSectionChanged can look up each section's
    /// groups.
    /// </summary>
    private IReadOnlyList<AdmissionSection> _sections = [];

    [RelayCommand]
    private async Task AdmitAsync()
    {
        if (Detail is null)
        {
            return;
        }
        // Opens a separate page in admit mode for this inquiry rather than switching this one.
        var page = services.GetRequiredService<InquiriesViewModel>();
        page.Mode = "admit";
        page.InquiryId = Detail.Inquiry.Id;
        await Shell.ShowAsync(page);
    }

    private async Task LoadAdmitAsync()
    {
        // Two requests in sequence. An ApiException from either is caught in LoadAsync.
        var a = await api.InquiryAdmissionAsync(InquiryId!);
        var form = await api.AdmissionFormAsync();
        // Stored before Section is set below, so the group lookup in OnSectionChanged can find the
        // chosen section.
        _sections = form.Sections;
        Sections.Clear();
        foreach (var s in form.Sections)
        {
            Sections.Add(new SvcOption(s.Id,
                s.Label + " · " + L.Instance.Get(s.Medium == "urdu" ? "Urdu medium" : "English medium")));
        }
        Relations.Clear();
        foreach (var r in form.Relations)
        {
            // The stored key stays as the server sends it, and only the label is title-cased.
            Relations.Add(new SvcOption(r, System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(r)));
        }
        Rights.Clear();
        var captions = new Dictionary<string, string>
        {
            ["can_view_attendance"] = "See attendance",
            ["can_view_fees"] = "See fees & receipts",
            ["can_view_results"] = "See results",
            ["can_pay"] = "Pay fees",
            ["can_apply_leave"] = "Apply for leave",
        };
        foreach (var r in form.Rights)
        {
            // A right without a caption shows its key, and every right starts switched on.
            Rights.Add(new InquiryRight(r, captions.GetValueOrDefault(r, r), true));
        }

        (FullName, FatherName, Gender, PreviousSchool, FamilyName, GuardianName, GuardianPhone, Relation) =
            (a.FullName, a.FatherName, a.Gender ?? "M", a.PreviousSchool ?? "",
             a.FamilyName, a.GuardianName, a.GuardianPhone, a.GuardianRelation);
        // Gender defaults to "M" when the inquiry has none, and the guardian fields come from the
        // inquiry.
        Born = SvcText.Day(a.DateOfBirth)?.ToDateTime(TimeOnly.MinValue);
        // Uses the inquiry's section when it is among the options, otherwise the first. Setting it
        // also fills Groups.
        Section = Sections.FirstOrDefault(s => s.Key == a.SectionId) ?? Sections.FirstOrDefault();
        // Prefers the server's date for today and falls back to the local SvcText.Today.
        AdmittedOn = SvcText.Day(form.Today)?.ToDateTime(TimeOnly.MinValue) ?? SvcText.Today;
    }

    [RelayCommand]
    private async Task AdmitStudentAsync()
    {
        // A section is required, so without one the command does nothing.
        if (InquiryId is null || Section is null)
        {
            return;
        }
        Error = null;
        Busy = true;
        try
        {
            // An empty group key goes as null, and only the keys of rights still switched on are
            // sent.
            var saved = await api.AdmitFromInquiryAsync(InquiryId, new NewAdmission(
                FullName.Trim(), Section.Key,
                Blank(FullNameUr), Blank(FatherName), Gender,
                Born is { } b ? SvcText.Ymd(b) : null,
                Blank(BForm), Blank(PreviousSchool), Blank(RollNo),
                string.IsNullOrEmpty(Group?.Key) ? null : Group!.Key,
                SvcText.Ymd(AdmittedOn),
                null,
                Blank(FamilyName),
                null,
                new AdmissionGuardian(GuardianName.Trim(), Relation, Blank(GuardianPhone), Blank(GuardianCnic)),
                Rights.Where(x => x.On).Select(x => x.Key).ToList()));
            // On success the admission-done page opens for the new student. On ApiException this
            // form stays with Error set.
            var page = services.GetRequiredService<AdmissionDoneViewModel>();
            page.StudentId = saved.StudentId;
            await Shell.ShowAsync(page);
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
