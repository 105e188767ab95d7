/*
 * View model for the transport screens, working in one of two modes held in Mode: a list of route
 * cards with fleet totals, or a single route with its stops, riders, a stop editor and a search
 * for students to add. Both modes load through one lazily built ListPager, whose fetch delegate
 * checks Mode on every call and passes the search box as the server query. Each fetch replaces the
 * cached page (_routes or Route). Derived read-only properties are plain getters, so the code
 * raises their change notifications by hand after each load. Add/edit, stop saving, assigning,
 * ending and printing go to DraraRixApi, report the server message in Status (or FormError in the
 * drawer), and then reload the pager.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Transport — routes and vehicles ("routes"), or one route ("route"): its stops, its riders with their trips
/// and fees, and the students without transport who can be added.</summary>
public sealed partial class TransportViewModel(DraraRixApi api, IServiceProvider services, DocumentPrinter printer) : ObservableObject, IPage
{
    /// <summary>
    /// Either "routes" or "route"; it picks which fetch the pager runs and which title, subtitle
    /// and actions are shown.
    /// </summary>
    [ObservableProperty] public partial string Mode { get; set; } = "routes";
    [ObservableProperty] public partial string? Error { get; set; }
    [ObservableProperty] public partial string? Status { get; set; }
    [ObservableProperty] public partial bool Busy { get; set; }
    /// <summary>The search box — on the card list it filters the routes; on a route page it filters her riders.
    /// A change always resets the pager.</summary>
    [ObservableProperty] public partial string Search { get; set; } = "";

    /// <summary>
    /// Primary-constructor parameters kept in fields.
    /// </summary>
    private readonly DraraRixApi _api = api;
    private readonly IServiceProvider _services = services;
    private readonly DocumentPrinter _printer = printer;
    /// <summary>
    /// Built on first use of Pager.
    /// </summary>
    private ListPager? _pager;
    /// <summary>
    /// Last routes page from the server; null until the first load, so the totals below read as
    /// zero and NoRoutes as false.
    /// </summary>
    private TransportRoutes? _routes;

    // ---- the routes screen ----
    public ObservableCollection<TransportRouteCard> Cards { get; } = [];

    /// <summary>
    /// Built from the full Routes list rather than the searched List.Items, so the totals and
    /// subtitle ignore the search box while the cards follow it.
    /// </summary>
    private List<TransportRoute> ActiveRoutes
        => _routes?.Routes.Where(r => r.IsActive).ToList() ?? [];

    public int Seats => ActiveRoutes.Sum(r => r.Capacity);
    public int Riding => ActiveRoutes.Sum(r => r.Riders);
    public string FeesText => SvcText.Rs(ActiveRoutes.Sum(r => r.Fees));
    /// <summary>
    /// Rounded share of seats taken. For example, 30 riders in 40 seats gives 75; with no seats it
    /// shows 0 and does not divide.
    /// </summary>
    public string FullText => L.T(":pct% full", ("pct", Seats > 0 ? (int)Math.Round(Riding * 100d / Seats) : 0));
    public int Vehicles => ActiveRoutes.Count;
    public string NotRunning => L.T(":n route(s) not running", ("n", _routes?.Routes.Count(r => !r.IsActive) ?? 0));
    /// <summary>
    /// True only after a load that returned no routes at all, not while nothing has loaded yet.
    /// </summary>
    public bool NoRoutes => _routes is { Routes.Count: 0 };
    /// <summary>Routes exist but the search matches none of them — the search box stays put above.</summary>
    public bool NoRoutesMatch => _routes is { Routes.Count: > 0 } r && r.List.Items.Count == 0;

    // ---- one route ----
    [ObservableProperty] public partial TransportRoutePage? Route { get; set; }
    /// <summary>
    /// The walker search on a route page, separate from Search (which filters riders); changes are
    /// debounced in OnQueryChanged.
    /// </summary>
    [ObservableProperty] public partial string Query { get; set; } = "";
    /// <summary>
    /// One block per stop with that stop's riders, rebuilt in OnRouteChanged.
    /// </summary>
    public ObservableCollection<TransportStopBlock> Blocks { get; } = [];
    /// <summary>
    /// Students without transport who match Query, filled by FillWalkers.
    /// </summary>
    public ObservableCollection<TransportWalkerItem> Walkers { get; } = [];
    /// <summary>The stops form — one editable row per stop.</summary>
    public ObservableCollection<TransportStopEdit> StopEdits { get; } = [];
    /// <summary>
    /// Stop choices for assigning a walker, labelled with sequence, name and effective fee.
    /// </summary>
    public ObservableCollection<SvcOption> StopOptions { get; } = [];

    /// <summary>
    /// Recomputed on each read from the route's trip dictionary (key and label).
    /// </summary>
    public IReadOnlyList<SvcOption> TripOptions
        => Route?.Trips.Select(t => new SvcOption(t.Key, t.Value)).ToList() ?? [];

    /// <summary>
    /// Picks singular or plural wording from the count of free seats.
    /// </summary>
    public string FreeText => L.T(_free == 1 ? ":n seat free" : ":n seats free", ("n", _free));
    /// <summary>
    /// Capacity minus riders, floored at zero. For example, capacity 20 with 23 riders shows 0, not
    /// −3.
    /// </summary>
    private int _free => Route is { } r ? Math.Max(0, r.Route.Capacity - r.Count) : 0;
    public bool Searched => Query.Trim().Length > 0;
    public string NoMatch => L.T("No student without transport matches “:q”.", ("q", Query.Trim()));
    public bool NoStops => Route is { Stops.Count: 0 };
    /// <summary>The route has stops, but the search matches none of her riders.</summary>
    public bool NoRidersMatch => Route is { Stops.Count: > 0 } r && r.List.Items.Count == 0 && SearchText is not null;
    public string StopsHelp => L.T("Pick-up · drop (24-hour) · fee for far stops; leave the fee blank to use the route’s :fee.",
        ("fee", SvcText.Rs(Route?.Route.MonthlyFee ?? 0m)));
    private CancellationTokenSource? _find;

    /// <summary>Refill the students found by the walker search — none while the search is blank.</summary>
    private void FillWalkers(TransportRoutePage p)
    {
        // Cleared first so a blank query leaves the list empty even though the page still carries
        // walkers.
        Walkers.Clear();
        if (Query.Trim().Length > 0)
            foreach (var w in p.Walkers)
                Walkers.Add(new TransportWalkerItem(w) { Stop = StopOptions.FirstOrDefault() });
        // These getters read Query, so they are notified here after each refill.
        OnPropertyChanged(nameof(Searched));
        OnPropertyChanged(nameof(NoMatch));
    }

    // ---- the page surface ----

    public string Key => "transport";
    /// <summary>
    /// Set by OpenRouteAsync before the page is shown; route mode needs it to fetch.
    /// </summary>
    public string? RouteId { get; set; }
    /// <summary>
    /// Looked up from the container on every access.
    /// </summary>
    private ShellViewModel Shell => _services.GetRequiredService<ShellViewModel>();

    /// <summary>
    /// In route mode this is the route name, or empty before the route loads.
    /// </summary>
    public string Title => Mode == "route" ? Route?.Route.Name ?? "" : "Transport";
    public string Subtitle
    {
        get
        {
            if (Mode == "route")
            {
                if (Route is not { } p) return "";
                var r = p.Route;
                // The vehicle kind key is turned into its label through the page's Kinds map
                // (falling back to the raw key) and then localized. An empty vehicle number is
                // left out, and "not running" is added only for inactive routes.
                return L.Instance.Get(p.Kinds.GetValueOrDefault(r.VehicleKind, r.VehicleKind))
                    + (r.VehicleNo is { Length: > 0 } n ? " " + n : "") + " · "
                    + L.T(":n of :capacity seats · :fees a month", ("n", p.Count), ("capacity", r.Capacity), ("fees", SvcText.Rs(p.Fees)))
                    + (r.IsActive ? "" : " · " + L.Instance.Get("not running"));
            }
            // In list mode this stays blank until the first load, then counts only active routes.
            return _routes is null ? "" : L.T(":routes routes · :riding students riding · :seats seats",
                ("routes", ActiveRoutes.Count), ("riding", Riding), ("seats", Seats));
        }
    }

    /// <summary>
    /// Route mode offers back, edit and print; list mode offers only adding a route.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Mode == "route"
        ? [new("Transport", "arrow-left", Shell.BackCommand, false), new("Edit route", "pencil-simple", EditRouteCommand, false),
           new("Driver’s list", "printer", PrintCommand, false)]
        : [new("Add route", "plus", AddRouteCommand, true)];

    /// <summary>
    /// The delegate reads Mode at each call, so one pager serves whichever mode is current when it
    /// reloads.
    /// </summary>
    public ListPager Pager => _pager ??= new ListPager(ct => Mode == "route" ? FetchRouteAsync(ct) : FetchRoutesAsync(ct));
    /// <summary>
    /// Null when the search box is blank or only spaces.
    /// </summary>
    private string? SearchText { get { var t = Search.Trim(); return t.Length > 0 ? t : null; } }
    public Task LoadAsync() => Pager.ReloadAsync();

    // The route page shows *her roster* (the walker list is separate): send Q = the search.

    private async Task FetchRouteAsync(CancellationToken ct)
    {
        Error = null;
        TransportRoutePage page;
        // The walker query and the roster search go in one request, so a reload also refreshes the
        // walker results. An ApiException raised after cancellation is not caught here.
        try { page = await _api.TransportRouteAsync(RouteId!, Query.Trim(), ct, Pager.Query with { Q = SearchText }); }
        catch (ApiException e) when (!ct.IsCancellationRequested) { Error = ApiErrorText.Text(e); return; }
        // A superseded fetch returns without touching the pager or Route.
        if (ct.IsCancellationRequested) return;
        // The pager is updated before Route, because setting Route rebuilds blocks, stop edits and
        // options through OnRouteChanged.
        Pager.Apply(page.List, page.List.Items.Count);
        Route = page;
    }

    /// <summary>
    /// Title, Subtitle and Actions depend on Mode, Route and _routes, so they are re-announced
    /// together.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(Actions));
    }

    // ---- card index ----

    private async Task FetchRoutesAsync(CancellationToken ct)
    {
        Error = null;
        TransportRoutes page;
        try { page = await _api.TransportRoutesAsync(ct, Pager.Query with { Q = SearchText }); }
        catch (ApiException e) when (!ct.IsCancellationRequested) { Error = ApiErrorText.Text(e); return; }
        if (ct.IsCancellationRequested) return;
        // Cached before the cards are built, because the totals and Kinds are read from it.
        _routes = page;
        Pager.Apply(page.List, page.List.Items.Count);
        Cards.Clear();
        // Cards come from the searched page items, and each gets the kind labels map.
        foreach (var r in _routes.List.Items) Cards.Add(new TransportRouteCard(r, _routes.Kinds));
        // These totals are computed getters over _routes, so each is notified after the cache
        // changes.
        foreach (var n in new[] { nameof(Seats), nameof(Riding), nameof(FeesText), nameof(FullText), nameof(Vehicles), nameof(NotRunning), nameof(NoRoutes), nameof(NoRoutesMatch) }) OnPropertyChanged(n);
        Refresh();
    }

    [RelayCommand]
    private async Task OpenRouteAsync(string? id)
    {
        // A TransportViewModel is taken from the container and switched to route mode for the id
        // before the shell shows it.
        var page = _services.GetRequiredService<TransportViewModel>();
        page.Mode = "route"; page.RouteId = id;
        await Shell.ShowAsync(page);
    }

    // ---- add / edit the route ----

    public IReadOnlyList<SvcOption> KindOptions
    {
        get
        {
            // Prefers the kinds sent with the current route, then those from the routes list, and
            // falls back to a fixed set when neither has loaded.
            var kinds = Route?.Kinds ?? _routes?.Kinds
                ?? new Dictionary<string, string> { ["van"] = "Van", ["coaster"] = "Coaster", ["bus"] = "Bus", ["rickshaw"] = "Rickshaw" };
            return kinds.Select(k => new SvcOption(k.Key, k.Value)).ToList();
        }
    }

    /// <summary>Null while adding a route, her id while editing one.</summary>
    [ObservableProperty] public partial string? FormId { get; set; }
    /// <summary>
    /// Follows FormId; OnFormIdChanged raises its notification.
    /// </summary>
    public string FormTitle => FormId is null ? "Add route" : "Edit route";
    [ObservableProperty] public partial string FormName { get; set; } = "";
    [ObservableProperty] public partial string FormKind { get; set; } = "van";
    [ObservableProperty] public partial string FormVehicleNo { get; set; } = "";
    [ObservableProperty] public partial string FormSeats { get; set; } = "";
    [ObservableProperty] public partial string FormFee { get; set; } = "";
    [ObservableProperty] public partial string FormDriver { get; set; } = "";
    [ObservableProperty] public partial string FormDriverPhone { get; set; } = "";
    [ObservableProperty] public partial string FormDriverCnic { get; set; } = "";
    [ObservableProperty] public partial string FormAttendant { get; set; } = "";
    [ObservableProperty] public partial bool FormActive { get; set; } = true;
    [ObservableProperty] public partial string? FormError { get; set; }

    [RelayCommand]
    private void AddRoute()
    {
        // Resets every form field to the defaults for a new route, including active and the van
        // kind.
        FormId = null; FormName = ""; FormKind = "van"; FormVehicleNo = ""; FormSeats = ""; FormFee = "";
        FormDriver = ""; FormDriverPhone = ""; FormDriverCnic = ""; FormAttendant = ""; FormActive = true; FormError = null;
        // Kinds may have arrived since the last open, so the options are re-announced before the
        // drawer binds to them.
        OnPropertyChanged(nameof(KindOptions));
        Shell.Drawer = new TransportRouteDrawer { DataContext = this };
    }

    [RelayCommand]
    private void EditRoute()
    {
        // Does nothing before the route page has loaded.
        if (Route?.Route is not { } r) return;
        // Seats are formatted with SvcText.En so the text box holds a plain number.
        FormId = r.Id; FormName = r.Name; FormKind = r.VehicleKind; FormVehicleNo = r.VehicleNo ?? ""; FormSeats = r.Capacity.ToString(SvcText.En);
        FormFee = SvcText.Plain(r.MonthlyFee); FormDriver = r.DriverName ?? ""; FormDriverPhone = r.DriverPhoneDisplay ?? ""; FormDriverCnic = r.DriverCnic ?? "";
        FormAttendant = r.AttendantName ?? ""; FormActive = r.IsActive; FormError = null;
        OnPropertyChanged(nameof(KindOptions));
        Shell.Drawer = new TransportRouteDrawer { DataContext = this };
    }

    [RelayCommand]
    private async Task SaveRouteAsync()
    {
        FormError = null;
        // Seats that cannot be parsed are sent as 0, and validation is left to the server.
        int.TryParse(FormSeats.Trim(), out var seats);
        try
        {
            // Blank optional fields are sent as null, and the vehicle number is upper-cased. A new
            // route is always sent as active, whatever the checkbox says.
            var saved = await _api.SaveRouteAsync(FormId, new TransportRouteInput(FormName.Trim(), seats, FormFee.Trim(), FormKind, Blank(FormVehicleNo)?.ToUpperInvariant(),
                Blank(FormDriver), Blank(FormDriverPhone), Blank(FormDriverCnic), Blank(FormAttendant), FormId is null || FormActive));
            // The drawer closes only on success; on an ApiException it stays open with FormError
            // set.
            Shell.Drawer = null;
            var message = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            // After adding, the new route page is opened and the message is placed on it, if the
            // shell is now showing a transport page. After editing, the current view reloads and
            // Refresh picks up a changed name.
            if (FormId is null && saved.Id is { } id) { await OpenRouteAsync(id); if (Shell.Page is TransportViewModel p) p.Status = message; }
            else { await LoadAsync(); Status = message; Refresh(); }
        }
        catch (ApiException e) { FormError = ApiErrorText.Text(e); }
    }

    // ---- the stops form ----

    [RelayCommand]
    private void AddStop() { StopEdits.Add(new TransportStopEdit()); Renumber(); }

    /// <summary>
    /// Renumber keeps the first/last flags correct after the row is removed.
    /// </summary>
    [RelayCommand]
    private void RemoveStop(TransportStopEdit? s)
    {
        if (s is null) return;
        StopEdits.Remove(s);
        Renumber();
    }

    [RelayCommand]
    private void MoveUp(TransportStopEdit? s)
    {
        if (s is null) return;
        var i = StopEdits.IndexOf(s);
        // Moving the first row up is ignored.
        if (i > 0) StopEdits.Move(i, i - 1);
        Renumber();
    }

    [RelayCommand]
    private void MoveDown(TransportStopEdit? s)
    {
        if (s is null) return;
        var i = StopEdits.IndexOf(s);
        // Moving the last row down, or a row not in the list, is ignored.
        if (i >= 0 && i < StopEdits.Count - 1) StopEdits.Move(i, i + 1);
        Renumber();
    }

    /// <summary>Keep the "first"/"last" flags true on exactly the first and the last stop, whatever moved where.</summary>
    private void Renumber()
    {
        // For example, with three rows the flags come out as first on row 0, last on row 2, and
        // neither on row 1. A single row is both first and last.
        for (var i = 0; i < StopEdits.Count; i++)
        {
            StopEdits[i].First = i == 0;
            StopEdits[i].Last = i == StopEdits.Count - 1;
        }
    }

    [RelayCommand]
    private async Task SaveStopsAsync()
    {
        // Does nothing outside a loaded route page.
        if (RouteId is null) return;
        Error = Status = null;
        try
        {
            // Rows with a blank name are dropped, so clearing a name deletes that stop. The rest
            // are sent in the form's current order, with blank times and fees as null.
            var stops = StopEdits.Where(s => s.Name.Trim().Length > 0)
                .Select(s => new TransportStopInput(s.Id, s.Name.Trim(), Blank(s.PickupAt), Blank(s.DropAt), Blank(s.MonthlyFee))).ToList();
            var saved = await _api.SaveStopsAsync(RouteId, stops);
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            // The reload sets Route again, which rebuilds StopEdits from the server's stops.
            await Pager.ReloadAsync();
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    // ---- the walkers — find (debounced search on Query), toggle, assign ----

    public string AddToText => L.T("Add to :name", ("name", Route?.Route.Name ?? ""));

    /// <summary>
    /// Opens or closes a walker's assign panel.
    /// </summary>
    [RelayCommand]
    private static void ToggleWalker(TransportWalkerItem? w) { if (w is not null) w.Open = !w.Open; }

    [RelayCommand]
    private async Task AssignAsync(TransportWalkerItem? w)
    {
        // Needs a route and a chosen stop.
        if (RouteId is null || w?.Stop is null) return;
        Error = Status = null;
        try
        {
            // The start date is sent as SvcText.Ymd text and a blank fee as null.
            var saved = await _api.AssignTransportAsync(RouteId, w.W.Id, w.Stop.Key, w.Trip, SvcText.Ymd(w.StartsOn), Blank(w.Fee));
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            // Clearing Query starts a debounced search that empties the walker list.
            Query = ""; // the walker is a rider now
            // The reload sends the now-blank Query, so the walker results come back empty as well.
            await Pager.ReloadAsync();
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    // ---- each rider — end her transport — and print the driver's list ----

    [RelayCommand]
    private static void AskEnd(TransportRiderItem? x) { if (x is not null) x.Confirming = true; }

    /// <summary>
    /// AskEnd and KeepRider only toggle the confirmation flag; EndAsync does not check it.
    /// </summary>
    [RelayCommand]
    private static void KeepRider(TransportRiderItem? x) { if (x is not null) x.Confirming = false; }

    /// <summary>
    /// Ends the rider's transport by the rider record id, then reloads so the rider leaves the
    /// block and the seat count.
    /// </summary>
    [RelayCommand]
    private async Task EndAsync(TransportRiderItem? x)
    {
        if (x is null) return;
        Error = Status = null;
        try
        {
            var saved = await _api.EndTransportAsync(x.X.Id);
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            await Pager.ReloadAsync();
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>
    /// The server makes the driver's list document; its id is then opened in a document window
    /// owned by the main window.
    /// </summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        if (RouteId is null) return;
        Error = null;
        try
        {
            var result = await _api.PrintDriverListAsync(RouteId);
            await DocumentWindow.OpenAsync(System.Windows.Application.Current.MainWindow, _printer, result.Document.Id);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    // ---- model changes ----

    partial void OnModeChanged(string value) => Refresh();

    /// <summary>
    /// Any change, even one of whitespace only, resets paging; the returned task is not awaited.
    /// </summary>
    partial void OnSearchChanged(string value) => Pager.ResetAsync();

    /// <summary>
    /// The three stop-driven collections are cleared even when the route becomes null.
    /// </summary>
    partial void OnRouteChanged(TransportRoutePage? value)
    {
        Blocks.Clear();
        StopEdits.Clear();
        StopOptions.Clear();
        if (value is not null)
        {
            // Her riders, grouped by the stop they were assigned.
            var byStop = value.List.Items.GroupBy(x => x.StopId)
                .ToDictionary(g => g.Key, g => g.ToList());
            // With no riders and no search, every stop shows as an empty block.
            var noRiders = value.Count == 0 && SearchText is null;
            // Stops are taken in server order. Riders whose StopId matches none of these stops are
            // not shown in any block.
            foreach (var s in value.Stops)
            {
                // For example, with three stops, no riders and no search, all three blocks appear
                // empty. With a search matching riders only at stop 2, only that block appears.
                var riders = (byStop.GetValueOrDefault(s.Id) ?? [])
                    .Select(x => new TransportRiderItem(x, value.Trips)).ToList();
                if (noRiders || riders.Count > 0) Blocks.Add(new TransportStopBlock(s, value.Route.MonthlyFee, riders));
                StopEdits.Add(new TransportStopEdit { Id = s.Id, Name = s.Name, PickupAt = s.PickupAt ?? "", DropAt = s.DropAt ?? "",
                    MonthlyFee = s.MonthlyFee is { } f ? SvcText.Plain(f) : "" });
                // A stop without its own fee shows the route's monthly fee.
                StopOptions.Add(new SvcOption(s.Id, s.Sequence + ". " + s.Name + " — " + SvcText.Rs(s.MonthlyFee ?? value.Route.MonthlyFee)));
            }
            // Sets the first/last flags on the rebuilt stop rows.
            Renumber();
            FillWalkers(value);
        }
        // These getters read Route, so they are notified by name.
        foreach (var n in new[] { nameof(FreeText), nameof(NoStops), nameof(StopsHelp), nameof(TripOptions), nameof(KindOptions), nameof(AddToText), nameof(NoRidersMatch) })
            OnPropertyChanged(n);
        Refresh();
    }

    partial void OnFormIdChanged(string? value) => OnPropertyChanged(nameof(FormTitle));

    /// <summary>Debounce the walker search on the route page — waits 300ms so we fetch once per pause, not keypress.</summary>
    async partial void OnQueryChanged(string value)
    {
        // Only a route page with an id searches.
        if (Mode != "route" || RouteId is null) return;
        // Each keystroke cancels the previous wait or request, so only the last pause fetches.
        _find?.Cancel();
        var cts = _find = new CancellationTokenSource();
        try
        {
            await Task.Delay(300, cts.Token);
            // The same route endpoint is asked with no paging query, and only its walkers are
            // used; Route and the rider list are left as they are.
            var page = await _api.TransportRouteAsync(RouteId, value.Trim(), cts.Token, null);
            // Cancellation during the delay or the request ends up in the empty catch below.
            FillWalkers(page);
        }
        catch (OperationCanceledException) { }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>
    /// Trims the text and returns null when nothing is left. For example, "  " gives null and " ab
    /// " gives "ab".
    /// </summary>
    private static string? Blank(string s) => s.Trim() is { Length: > 0 } t ? t : null;
}
