/*
 * Runs the school store screen in one of two modes: the default "items" mode shows stock, filters,
 * the add/edit item form, stock intake and adjustment, and a cash-sale basket, while "moves" mode
 * shows the full movement history. Both modes load through a single ListPager whose fetch delegate
 * checks Mode on every call, so one instance serves either list. Every write (save item, receive,
 * adjust, sell) calls the API, shows the returned message in Status or the error in
 * Error/FormError, and then reloads the page. While results are copied into the bound collections,
 * the _loading flag keeps filter change handlers from starting another fetch.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Sprint 6 — the running store: stock on hand with the reorder flag, the cash
/// sale, and the stock intake and adjustments that explain every figure on it.
/// </summary>
public sealed partial class StoreViewModel : ObservableObject, IPage
{
    /// <summary>
    /// The page's identifier; title, subtitle and toolbar actions are derived from Mode below.
    /// </summary>
    public string Key => "store";

    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Looked up from the service provider on every access rather than stored in a field.
    /// </summary>
    private ShellViewModel Shell => _services.GetRequiredService<ShellViewModel>();

    public StoreViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
    }

    // ---- header ----------------------------------------------------------

    [ObservableProperty] private string _mode = "items";

    /// <summary>
    /// Title, Subtitle and Actions all depend on Mode, so a mode switch re-raises all three.
    /// </summary>
    partial void OnModeChanged(string value) => Refresh();

    public string Title => Mode == "moves" ? "Store movements" : "School store";

    /// <summary>
    /// In items mode this stays empty until the first stock page has loaded into Page.
    /// </summary>
    public string Subtitle => Mode == "moves"
        ? "Every unit in and out — kept as written, never edited"
        : Page is { } p
            ? L.T(":n items · stock worth :value at cost",
                ("n", (object?)p.Summary.Items),
                ("value", (object?)SvcText.Rs(p.Summary.StockValue)))
            : "";

    /// <summary>
    /// Moves mode offers only a non-primary back action; items mode offers Movements plus the
    /// primary "Add item".
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Mode == "moves"
        ? [new PageAction("Store", "arrow-left", Shell.BackCommand, false)]
        : [new PageAction("Movements", "list-bullets", MovesCommand, false),
            new PageAction("Add item", "plus", AddItemCommand, true)];

    /// <summary>
    /// These header properties are computed, so bindings only update when this raises them by name.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(Actions));
    }

    // ---- data ------------------------------------------------------------

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _status;

    private ListPager? _pager;
    /// <summary>
    /// Created on first use; the lambda reads Mode at each fetch, not at creation, so the same
    /// pager serves whichever mode is current.
    /// </summary>
    public ListPager Pager => _pager ??= new ListPager(ct => Mode == "moves" ? FetchMovesAsync(ct) : FetchItemsAsync(ct));

    public Task LoadAsync() => Pager.ReloadAsync();

    /// <summary>The store movements — their own list, kept apart from the page's recent moves.</summary>
    private async Task FetchMovesAsync(System.Threading.CancellationToken ct)
    {
        Error = null;
        PagedList<StoreMove> page;
        try
        {
            // A blank search is sent as null: "  ab " becomes "ab" and "   " becomes null.
            var q = Pager.Query with { Q = Query.Trim() is { Length: > 0 } s ? s : null };
            page = await _api.StoreMovementsAsync(q, null, ct);
        }
        catch (ApiException ex) when (!ct.IsCancellationRequested) { Error = ApiErrorText.Text(ex); return; }
        // A fetch cancelled after the await discards its result, so an older request cannot
        // overwrite a newer one.
        if (ct.IsCancellationRequested) { return; }
        Pager.Apply(page, page.Items.Count);
        // The history list is replaced in full with the current page's moves.
        AllMoves.Clear();
        foreach (var m in page.Items) { AllMoves.Add(new StoreMoveItem(m)); }
        Refresh();
    }

    public ObservableCollection<StoreItemRow> Items { get; } = [];
    public ObservableCollection<StoreMoveItem> Moves { get; } = [];
    public ObservableCollection<StoreMoveItem> AllMoves { get; } = [];
    public ObservableCollection<SvcOption> KindOptions { get; } = [];
    public ObservableCollection<StoreSellGroup> SellGroups { get; } = [];

    public string SoldMonth => SvcText.Rs(Page?.Summary.SoldMonth ?? 0);
    public string StockValue => SvcText.Rs(Page?.Summary.StockValue ?? 0);
    public string SaleValue => L.T(":amount at sale price",
        ("amount", (object?)SvcText.Rs(Page?.Summary.SaleValue ?? 0)));
    public int Low => Page?.Summary.Low ?? 0;
    public bool HasLow => Low > 0;
    public int ItemCount => Page?.Summary.Items ?? 0;
    public bool CanRecord => Page?.CanRecord ?? false;

    /// <summary>Who pays the supplier — only a role with the finance rights to record outflows.</summary>
    public IReadOnlyList<SvcOption> PaidFromOptions { get; } =
    [
        new("", L.T("Not paid yet")),
        new("cash", L.T("Cash")),
        new("bank", L.T("Bank")),
    ];

    /// <summary>
    /// Despite its name this reloads through the pager, so it fetches whichever mode is active.
    /// </summary>
    private Task LoadItemsAsync() => Pager.ReloadAsync();

    /// <summary>
    /// Any active filter (non-blank search, low-only, or a kind other than "All kinds") gets the
    /// "no match" text instead of the first-run hint.
    /// </summary>
    public string EmptyItemsText => L.Instance.Get(Query.Trim().Length > 0 || LowOnly || !string.IsNullOrEmpty(Kind?.Key)
        ? "No items match."
        : "No items yet. Add the uniform sizes, books and stationery the school sells.");

    /// <summary>The stock page: the items, the recent moves, the kinds and what the counter sells.</summary>
    private async Task FetchItemsAsync(System.Threading.CancellationToken ct)
    {
        Error = null;
        StorePage data;
        try
        {
            var q = Query.Trim();
            // A blank search and the empty "All kinds" key are both sent as null.
            data = await _api.StoreAsync(q is { Length: > 0 } ? q : null,
                string.IsNullOrEmpty(Kind?.Key) ? null : Kind.Key, LowOnly,
                ct, Pager.Query);
        }
        catch (ApiException ex) when (!ct.IsCancellationRequested) { Error = ApiErrorText.Text(ex); return; }
        if (ct.IsCancellationRequested) { return; }

        // Setting Kind below would otherwise trigger OnKindChanged and start a reset while this
        // load is still running; finally clears the flag even if filling throws.
        _loading = true;
        try
        {
            Page = data;
            Pager.Apply(data.List, data.Items.Count);
            Items.Clear();
            // Each row receives the category map along with its item.
            foreach (var i in data.Items) { Items.Add(new StoreItemRow(i, data.Categories)); }
            Moves.Clear();
            foreach (var m in data.Moves) { Moves.Add(new StoreMoveItem(m)); }

            // The kind dropdown is built only on the first load; later loads keep the existing
            // options and the user's selection.
            if (KindOptions.Count == 0)
            {
                KindOptions.Add(new SvcOption("", "All kinds"));
                foreach (var (key, name) in data.Categories) { KindOptions.Add(new SvcOption(key, name)); }
                // Index 0 is the "All kinds" entry with an empty key, meaning no kind filter.
                Kind = KindOptions[0];
            }

            // Sold at the cash counter, grouped by what they are for.
            SellGroups.Clear();
            // Headings use the category's display name, or the raw key when it is unknown,
            // localised and upper-cased, e.g. an unlisted key "uniform" gives "UNIFORM"; each line
            // gets Recount so quantity edits update Total.
            foreach (var g in data.Sellable.GroupBy(i => i.Category))
            {
                SellGroups.Add(new StoreSellGroup(L.Instance.Get(data.Categories.GetValueOrDefault(g.Key, g.Key)).ToUpperInvariant(),
                    g.Select(i => new StoreSellLine(i, Recount)).ToList()));
            }
        }
        finally { _loading = false; }

        // These are computed from Page or SellGroups, which were just replaced, so each must be
        // raised explicitly.
        foreach (var p in new[] { nameof(SoldMonth), nameof(StockValue), nameof(SaleValue), nameof(Low),
            nameof(HasLow), nameof(ItemCount), nameof(CanRecord), nameof(Total), nameof(EmptyItemsText) })
        {
            OnPropertyChanged(p);
        }
        Refresh();
    }

    // ---- stock control ---------------------------------------------------

    [ObservableProperty]
    private StorePage? _page;

    [ObservableProperty]
    private string _query = "";

    [ObservableProperty] private SvcOption? _kind;
    [ObservableProperty] private bool _lowOnly;

    /// <summary>Suppresses the server round-trips while the dropdowns are being filled.</summary>
    private bool _loading;

    // Changing the filters is a new query — the pager resets to page one.
    partial void OnQueryChanged(string value) { if (!_loading) { Pager.ResetAsync(); } }
    /// <summary>
    /// Changing the kind triggers a refetch only when the user changed it, not when the load
    /// assigns it.
    /// </summary>
    partial void OnKindChanged(SvcOption? value) { if (!_loading) { Pager.ResetAsync(); } }

    /// <summary>
    /// LowOnly has no change handler, so this command starts the refetch itself after flipping the
    /// flag.
    /// </summary>
    [RelayCommand]
    private async Task ShowLowAsync()
    {
        LowOnly = !LowOnly;
        await Pager.ResetAsync();
    }

    // ---- add an item -----------------------------------------------------

    [ObservableProperty] private string? _formId;
    /// <summary>
    /// Form fields are kept as text for the inputs; numbers are parsed only when saving.
    /// </summary>
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _formCategory = "uniform";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _salePrice = "";
    [ObservableProperty] private string _costPrice = "";
    [ObservableProperty] private string _unit = "piece";
    [ObservableProperty] private string _reorderLevel = "0";
    [ObservableProperty] private bool _formActive = true;
    [ObservableProperty] private string? _formError;

    /// <summary>
    /// FormTitle is computed from FormId, so it must be raised when FormId changes.
    /// </summary>
    partial void OnFormIdChanged(string? value) => OnPropertyChanged(nameof(FormTitle));

    /// <summary>
    /// A new list is built from the current Page on every read; it is empty before the first load.
    /// </summary>
    public IReadOnlyList<SvcOption> Categories => Page is { } p
        ? [.. p.Categories.Select(c => new SvcOption(c.Key, c.Value))]
        : [];

    public string FormTitle => FormId is null ? "Add item" : "Edit item";

    [RelayCommand]
    private void AddItem()
    {
        OpenItem(null);
    }

    [RelayCommand]
    private void EditItem(StoreItemRow r) { OpenItem(r.I); }

    /// <summary>
    /// The form state lives on this view model, so only one item is edited at a time; a null item
    /// means a new one with default values.
    /// </summary>
    private void OpenItem(StoreItem? i)
    {
        FormId = i?.Id;
        if (i is null)
        {
            (Code, FormCategory, Name, SalePrice, CostPrice, Unit, ReorderLevel, FormActive, FormError) =
                ("", "uniform", "", "", "", "piece", "0", true, null);
        }
        else
        {
            (Code, FormCategory, Name, SalePrice, CostPrice, Unit, ReorderLevel, FormActive) =
                (i.Code, i.Category, i.Name, SvcText.Plain(i.SalePrice), SvcText.Plain(i.CostPrice),
                    i.Unit, i.ReorderLevel.ToString(SvcText.En), i.IsActive);
            FormError = null;
        }
        // Re-raised so the drawer's category list reflects the latest loaded page.
        OnPropertyChanged(nameof(Categories));
        // The drawer binds to this view model, so its inputs edit the fields above directly.
        Shell.Drawer = new StoreItemDrawer { DataContext = this };
    }

    [RelayCommand]
    private async Task SaveItemAsync()
    {
        FormError = null;
        // Input that does not parse leaves reorder at 0: "abc" gives 0, " 5 " gives 5.
        int.TryParse(ReorderLevel.Trim(), out var reorder);
        try
        {
            // The code is trimmed and upper-cased (" ab12 " becomes "AB12"), blank cost and unit
            // become null, and a new item is always sent as active.
            var saved = await _api.SaveStoreItemAsync(FormId, new StoreItemInput(
                Code.Trim().ToUpperInvariant(), Name.Trim(), SalePrice.Trim(),
                FormCategory, Blank(CostPrice), Blank(Unit), reorder,
                FormId is null || FormActive));
            // The drawer closes only on success; on an API error it stays open with the message in
            // FormError.
            Shell.Drawer = null;
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            await LoadItemsAsync();
        }
        catch (ApiException ex) { FormError = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Only flips the row's expanded state; no server call.
    /// </summary>
    [RelayCommand]
    private static void ToggleStock(StoreItemRow r) { r.Open = !r.Open; }

    /// <summary>Stock in — the movement that explains every unit.</summary>
    [RelayCommand]
    private async Task ReceiveAsync(StoreItemRow r)
    {
        // Both messages are cleared so an old result is not shown next to the new one.
        Error = Status = null;
        // A quantity that does not parse as an integer returns silently without calling the API.
        if (!int.TryParse(r.ReceiveQty.Trim(), out var qty)) { return; }
        try
        {
            var saved = await _api.ReceiveStockAsync(r.I.Id, qty, Blank(r.UnitCost),
                Blank(r.Reference),
                CanRecord ? Blank(r.PaidFrom) : null,
                CanRecord ? Blank(r.Supplier) : null);
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            await LoadItemsAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>A physical count that won't balance, with the reason that explains it.</summary>
    [RelayCommand]
    private async Task AdjustAsync(StoreItemRow r)
    {
        Error = Status = null;
        // A typographic minus is turned into a hyphen, so "−3" parses as -3.
        if (!int.TryParse(r.AdjustQty.Trim().Replace('−', '-'), out var qty)) { return; }
        try
        {
            // Unlike the receive fields, the reason is only trimmed and may be sent as an empty
            // string.
            var saved = await _api.AdjustStockAsync(r.I.Id, qty, r.Reason.Trim());
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            await LoadItemsAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Trims the input and turns an empty result into null: "  " gives null, " x " gives "x".
    /// </summary>
    private static string? Blank(string s)
    {
        var v = s.Trim();
        return v.Length == 0 ? null : v;
    }

    // ---- the cash sale ---------------------------------------------------

    [ObservableProperty] private string _admissionNo = "";

    /// <summary>
    /// Counts times sale price over every line, in invariant English grouping: 3 × 450 gives "Rs
    /// 1,350", and 12.5 gives "Rs 12.5".
    /// </summary>
    public string Total => "Rs " + SellGroups.SelectMany(g => g.Lines)
        .Sum(l => l.Count * l.I.SalePrice).ToString("#,0.##", SvcText.En);

    /// <summary>A quantity changed — keep the running total in step with the basket.</summary>
    private void Recount() => OnPropertyChanged(nameof(Total));

    /// <summary>The basket: itemId → quantity, every line with a count.</summary>
    public IReadOnlyDictionary<string, int> Basket =>
        SellGroups.SelectMany(g => g.Lines).Where(l => l.Count > 0).ToDictionary(l => l.I.Id, l => l.Count);

    /// <summary>One admission number, any number of units.</summary>
    [RelayCommand]
    private async Task SellAsync()
    {
        Error = Status = null;
        try
        {
            // The admission number is trimmed and upper-cased before the sale is sent.
            var saved = await _api.SellAsync(AdmissionNo.Trim().ToUpperInvariant(), Basket);
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            // Cleared only after a successful sale; the reload that follows rebuilds the sell
            // lines from the new data.
            AdmissionNo = "";
            await LoadItemsAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    // ---- movement history ------------------------------------------------

    [RelayCommand]
    private async Task MovesAsync()
    {
        // The instance resolved here is switched to moves mode, which refreshes its header, and
        // then handed to the shell to display.
        var list = _services.GetRequiredService<StoreViewModel>();
        list.Mode = "moves";
        await Shell.ShowAsync(list);
    }
}
