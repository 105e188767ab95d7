/*
 * A view model that loads one financial year's fixed-asset register from the API, one searchable
 * page at a time, and turns each page into bindable rows, category filters, year choices and
 * formatted totals. The pager calls FetchAsync, which stores the page in Data. OnDataChanged then
 * rebuilds the collections and raises change notices for every figure derived from Data. Year,
 * search and category changes all go back through the pager. Add, relabel and dispose reload the
 * page before showing the server's message in Status.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

// The fixed-asset register for one financial year. A depreciation book, like tax
// or overtime; the lines being the assets bought or sold during the year. Two
// sums and one schedule: what is owned at closing, what that's worth once used,
// and what the depreciation has cost across the year.
public sealed partial class FixedAssetsViewModel(DraraRixApi api, DocumentPrinter printer) : ObservableObject, IPage
{
    public string Key => "assets";
    public string Title => "Fixed assets";
    public string Subtitle => Data is { } v
        ? L.T("Register and depreciation · financial year :label", ("label", v.Label)) : "";
    /// <summary>
    /// A new array is built on each read; PrintCommand is generated from PrintAsync by
    /// RelayCommand.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => new[]
    {
        new PageAction("Print register", "printer", PrintCommand, false),
    };

    /// <summary>
    /// Assigning Data runs OnDataChanged, which rebuilds Assets, Filters and Years from the page.
    /// </summary>
    [ObservableProperty] public partial FixedAssetsPage? Data { get; set; }
    [ObservableProperty] public partial string? Error { get; set; }
    [ObservableProperty] public partial string? Status { get; set; }
    [ObservableProperty] public partial bool Busy { get; set; }

    /// <summary>
    /// Null means no category filter. FilterAsync sets it, and both fetching and printing send it.
    /// </summary>
    public string? Category { get; set; }
    public ObservableCollection<AccountsYear> Years { get; } = [];
    [ObservableProperty] public partial AccountsYear? Year { get; set; }
    /// <summary>
    /// Set while OnDataChanged refills Years, so selecting the year there does not start another
    /// fetch through OnYearChanged.
    /// </summary>
    private bool _loading;

    [ObservableProperty] public partial string Query { get; set; } = "";
    private ListPager? _pager;
    /// <summary>
    /// The year asked for through LoadYearAsync. While it is null, FetchAsync reuses the year of
    /// the page already shown, and sends null on the very first load.
    /// </summary>
    private int? _fy;

    public ObservableCollection<AccountsPreset> Filters { get; } = [];

    public ObservableCollection<AssetItem> Assets { get; } = [];

    public ObservableCollection<KeyValuePair<string, string>> Categories { get; } = [];
    public IReadOnlyList<KeyValuePair<string, string>> Methods { get; } =
    [
        new("reducing", L.Instance.Get("Reducing")),
        new("straight", L.Instance.Get("Straight line")),
    ];

    public IReadOnlyList<KeyValuePair<string, string>> Books { get; } =
    [
        new("cash", L.Instance.Get("Cash")),
        new("bank", L.Instance.Get("Bank")),
    ];

    /// <summary>
    /// Null until a page has loaded, so every figure built from it reads as an empty string until
    /// then.
    /// </summary>
    private AssetRegisterTotals? T => Data?.Register.Totals;
    public string BookLabel => Data is { } v
        ? L.T("Book value · 30 June :year", ("year", v.Register.Fy)).ToUpper(L.Instance.Culture) : "";
    public string BookFigure  => T is { } t ? "Rs " + AccountsFormat.W(t.Closing) : "";
    public string InUse       => Data is { } v ? L.T(":n assets in use", ("n", v.InUse)) : "";
    public string DepreciationFigure => T is { } t ? "Rs " + AccountsFormat.W(t.Depreciation) : "";
    public string AdditionsFigure    => T is { } t ? "Rs " + AccountsFormat.W(t.Additions) : "";
    public string OpeningValue => T is { } t ? L.T("opening value :amount", ("amount", AccountsFormat.W(t.Opening))) : "";
    public string DisposedFigure => T is { } t ? "Rs " + AccountsFormat.W(t.Disposed) : "";
    public string TotalOpening      => T is { } t ? AccountsFormat.W(t.Opening) : "";
    public string TotalDepreciation => T is { } t ? AccountsFormat.W(t.Depreciation) : "";
    public string TotalClosing      => T is { } t ? AccountsFormat.W(t.Closing) : "";

    public bool HasRows => Assets.Count > 0;
    /// <summary>
    /// Stays false before the first load, so the empty message cannot appear while nothing has been
    /// fetched.
    /// </summary>
    public bool NoRows  => Data is not null && Assets.Count == 0;
    public string EmptyText => L.Instance.Get(
        Query.Trim().Length > 0 ? "No assets match." : "No assets on the register for this year yet.");

    /// <summary>
    /// Created on first use, with FetchAsync as the callback the pager runs to get each page.
    /// </summary>
    public ListPager Pager => _pager ??= new ListPager(FetchAsync);

    [ObservableProperty] public partial string NewName { get; set; } = "";
    [ObservableProperty] public partial string NewCategory { get; set; } = "furniture";
    [ObservableProperty] public partial string NewLocation { get; set; } = "";
    [ObservableProperty] public partial DateTime? BoughtOn { get; set; } = DateTime.Today;
    [ObservableProperty] public partial string Cost { get; set; } = "";
    [ObservableProperty] public partial string Method { get; set; } = "reducing";
    /// <summary>
    /// Kept as text, and replaced by the category's default rate whenever NewCategory changes to a
    /// category the page knows.
    /// </summary>
    [ObservableProperty] public partial string Rate { get; set; } = "15";
    [ObservableProperty] public partial string Residual { get; set; } = "";
    [ObservableProperty] public partial string Supplier { get; set; } = "";
    [ObservableProperty] public partial string Pay { get; set; } = "none";

    public bool CanRecord => Data?.CanRecord ?? false;

    public Task LoadAsync() => Pager.ReloadAsync();

    // Switching the financial year, so the page comes back for it.
    public Task LoadYearAsync(int? fy)
    {
        _fy = fy;
        return Pager.ResetAsync();
    }

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            // The search text is trimmed, and an all-blank search is sent as null rather than as
            // an empty string.
            var page = await api.FixedAssetsAsync(
                _fy ?? Data?.Register.Fy, Category, ct,
                Pager.Query with { Q = Query.Trim() is { Length: > 0 } q ? q : null });
            // A cancelled fetch leaves both the pager and Data untouched.
            if (ct.IsCancellationRequested) return;
            // The pager receives the list and its item count before Data changes and the rows are
            // rebuilt.
            Pager.Apply(page.List, page.List.Items.Count);
            Data = page;
        }
        catch (ApiException ex) when (!ct.IsCancellationRequested) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private Task FilterAsync(AccountsPreset p)
    {
        // The "All" preset has an empty value, which clears the category filter.
        Category = p.Value.Length > 0 ? p.Value : null;
        return Pager.ResetAsync();
    }

    partial void OnDataChanged(FixedAssetsPage? value)
    {
        // Both lists are cleared even when the new value is null, so no rows from the previous
        // page remain.
        Assets.Clear();
        Filters.Clear();

        if (value is not null)
        {
            foreach (var a in value.List.Items)
                Assets.Add(new AssetItem(a, value.Categories, value.CanRecord, value.CanApprove));

            Filters.Add(new AccountsPreset("All", "", null)
            {
                Selected = value.Category is null,
            });
            foreach (var (key, category) in value.Categories)
            {
                // A category is skipped when the register has no totals for it, unless it is the
                // active filter. The selected chip stays visible with a count of "0".
                if (!value.Register.Categories.TryGetValue(key, out var totals) && value.Category != key)
                    continue;

                Filters.Add(new AccountsPreset(category.Label, key, (totals?.N ?? 0).ToString(CultureInfo.InvariantCulture))
                {
                    Selected = value.Category == key,
                });
            }

            // Filled only once, from the first page that arrives. Setting NewCategory here runs
            // OnNewCategoryChanged, which sets Method and Rate. On an empty map the default pair
            // has a null key, so "furniture" is used.
            if (Categories.Count == 0)
            {
                foreach (var (key, category) in value.Categories)
                    Categories.Add(new KeyValuePair<string, string>(key, L.Instance.Get(category.Label)));
                NewCategory = Categories.FirstOrDefault().Key ?? "furniture";
            }

            _loading = true;
            Years.Clear();
            // Seven years, from the current year back six. For example, Current 2025 gives 2025
            // down to 2019. Year becomes null when the register's year falls outside that range.
            for (var y = value.Current; y >= value.Current - 6; y--) Years.Add(new AccountsYear(y));
            Year = Years.FirstOrDefault(y => y.Fy == value.Register.Fy);
            _loading = false;
        }

        // These properties are computed from Data and Assets, so the generated notifications do
        // not cover them.
        foreach (var p in new[] {
            nameof(Subtitle), nameof(BookLabel), nameof(BookFigure), nameof(InUse), nameof(DepreciationFigure),
            nameof(AdditionsFigure), nameof(OpeningValue), nameof(DisposedFigure), nameof(TotalOpening),
            nameof(TotalDepreciation), nameof(TotalClosing), nameof(HasRows), nameof(NoRows),
            nameof(CanRecord), nameof(EmptyText)
        })
            OnPropertyChanged(p);
    }

    partial void OnYearChanged(AccountsYear? value)
    {
        // Re-selecting the year already shown does nothing, so the reload that follows cannot loop
        // back into another fetch.
        if (_loading || value is null || value.Fy == Data?.Register.Fy) return;
        Status = null;
        _ = LoadYearAsync(value.Fy);
    }

    /// <summary>
    /// Each change to the search text resets the pager and fetches again.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = Pager.ResetAsync();

    // Picking a category fills in the method and the rate that usually goes with
    // it; the accountant changes them if this one differs.
    partial void OnNewCategoryChanged(string value)
    {
        // If no page is loaded or the category is unknown, Method and Rate are left as they are.
        if (Data?.Categories.TryGetValue(value, out var c) != true) return;
        Method = c.Method;
        // "0.##" drops trailing zeros: 15 gives "15" and 12.5 gives "12.5".
        Rate = c.Rate.ToString("0.##", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void ToggleManage(AssetItem a)
    {
        // Only one manage panel is open at a time; toggling a row that is already open closes it.
        var open = !a.ManageOpen;
        foreach (var x in Assets) x.ManageOpen = false;
        a.ManageOpen = open;
    }

    /// <summary>
    /// Shared by the per-row actions. It runs the call, reloads the page, then shows the returned
    /// message. An API error on the call skips the reload.
    /// </summary>
    private async Task Act(Func<Task<(string Message, string Template, IReadOnlyDictionary<string, string>? Args)>> run)
    {
        Error = null; Status = null; Busy = true;
        try
        {
            var (message, template, args) = await run();
            await LoadAsync();
            Status = L.Error(message, template, args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private Task RelabelAsync(AssetItem a) => Act(async () =>
    {
        // The name is trimmed but always sent. A blank location is sent as null.
        var r = await api.RelabelFixedAssetAsync(a.Row.Asset.Id, a.NewName.Trim(), a.NewLocation.Trim() is { Length: > 0 } loc ? loc : null);
        return (r.Message, r.Template, r.Args);
    });

    [RelayCommand]
    private Task DisposeAsync(AssetItem a) => Act(async () =>
    {
        // The disposal date defaults to today. Blank proceeds are sent as null instead of being
        // parsed.
        var r = await api.DisposeFixedAssetAsync(
            a.Row.Asset.Id, AccountsFormat.Ymd(a.OffOn ?? DateTime.Today),
            a.Fetched.Trim().Length > 0 ? AccountsFormat.Amount(a.Fetched) : null,
            a.WhatHappened.Trim(), a.Into);
        return (r.Message, r.Template, r.Args);
    });

    [RelayCommand]
    private Task PrintAsync() => PrintRegisterAsync();

    public async Task<Views.DocumentWindow?> PrintRegisterAsync()
    {
        Error = null;
        try
        {
            // Prints the shown year and active category; the search text is not passed.
            return await AccountsFormat.OpenDocumentAsync(
                printer,
                await api.PrintFixedAssetsAsync(Data?.Register.Fy, Category));
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); return null; }
    }

    public DateTime Today => DateTime.Today;

    [RelayCommand]
    private Task AddAsync() => AddAssetAsync();

    public async Task<AssetSaved?> AddAssetAsync()
    {
        Error = null; Status = null; Busy = true;
        try
        {
            // Cost is parsed without Blank, so a blank cost is still sent as parsed. Residual is
            // parsed first and then blanked. Rate, location and supplier are blanked as raw text.
            var r = await api.AddFixedAssetAsync(new NewFixedAsset(
                NewName.Trim(), NewCategory,
                AccountsFormat.Ymd(BoughtOn ?? DateTime.Today),
                AccountsFormat.Amount(Cost), Blank(AccountsFormat.Amount(Residual)),
                Method, Blank(Rate), Blank(NewLocation), Blank(Supplier), Pay));
            // Only these fields are cleared. Category, method, rate and purchase date keep their
            // values for the next entry.
            NewName = ""; NewLocation = ""; Cost = ""; Residual = ""; Supplier = ""; Pay = "none";
            await LoadAsync();
            Status = L.Error(r.Message, r.Template, r.Args);
            return r;
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); return null; }
        finally { Busy = false; }
    }

    /// <summary>
    /// Trims the text and turns blank text into null: "  12 " gives "12", and "   " gives null.
    /// </summary>
    internal static string? Blank(string s) => s.Trim().Length > 0 ? s.Trim() : null;
}
