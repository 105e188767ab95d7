/*
 * Shows an income and expenditure statement for one campus, or a side-by-side version for every
 * campus the user may see. LoadAsync asks the API for whichever view AllCampuses selects and
 * stores the reply in Data or Consolidated. Each change handler rebuilds its row collections,
 * resets the date pickers and presets through Dates, and then calls Refresh. Refresh re-announces
 * the computed properties, which would otherwise never notify the view. Commands only change From,
 * To or AllCampuses before calling LoadAsync again, so the page always shows what the server last
 * returned.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The income & expenditure statement — what the school earned and what it spent over a period.
/// It can be switched to all the campuses the user may see, side by side, on the same definitions.</summary>
public sealed partial class AccountsStatementViewModel(DraraRixApi api, DocumentPrinter printer, IServiceProvider services) : ObservableObject, IPage
{
    public string Key => "accounts-statement";
    public string Title => AllCampuses ? "Income & expenditure · all campuses" : "Income & expenditure";

    /// <summary>
    /// Stays empty until the loaded page has both a from and a to date; in all-campus mode the
    /// count comes from the consolidated reply, or 0 before one has arrived.
    /// </summary>
    public string Subtitle => FromText is { Length: > 0 } && ToText is { Length: > 0 }
        ? (AllCampuses ? L.T(":from – :to · :n campuses side by side, same definitions as each campus’s statement", ("from", FromText), ("to", ToText), ("n", Consolidated?.Consolidated.Campuses.Count ?? 0))
            : L.T(":from – :to · what the school earned and spent", ("from", FromText), ("to", ToText)))
        : string.Empty;

    /// <summary>
    /// The all-campus view offers only the way back. The single view adds "All campuses" only when
    /// the loaded page reports Multi as true.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => AllCampuses
        ? [new PageAction("This campus", "arrow-left", ThisCampusCommand)]
        : Data is not { Multi: true } ? [new PageAction("Income & expenses", "arrow-left", BackCommand), new PageAction("Print", "printer", PrintCommand)]
        : [new PageAction("Income & expenses", "arrow-left", BackCommand), new PageAction("All campuses", "buildings", AllCampusesCommand), new PageAction("Print", "printer", PrintCommand)];

    /// <summary>
    /// These are the yyyy-MM-dd strings sent to the API; they may be null, and are then passed
    /// through unchanged.
    /// </summary>
    public string? From { get; set; }
    public string? To { get; set; }
    [ObservableProperty] private StatementPage? _data;
    [ObservableProperty] private ConsolidatedPage? _consolidated;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _allCampuses;
    [ObservableProperty] private DateTime? _fromDate, _toDate;

    private string FromText => (AllCampuses ? Consolidated?.From : Data?.From) is { } f ? AccountsFormat.D(f, "d MMM yyyy") : "";

    private string ToText => (AllCampuses ? Consolidated?.To : Data?.To) is { } t ? AccountsFormat.D(t, "d MMM yyyy") : "";

    public ObservableCollection<AccountsPreset> Presets { get; } = [];

    public ObservableCollection<StatementItem> Fees { get; } = [];

    public ObservableCollection<StatementItem> Other { get; } = [];

    public ObservableCollection<StatementItem> Expenses { get; } = [];

    public ObservableCollection<CampusFigure> CampusFigures { get; } = [];

    public ObservableCollection<string> CampusNames { get; } = [];

    public ObservableCollection<string> ColumnHeads { get; } = [];

    public ObservableCollection<ConsolidatedRow> Rows { get; } = [];

    private IncomeStatement? S => Data?.Statement;
    public bool ShowSingle => !AllCampuses && Data is not null;

    public bool ShowAll => AllCampuses && Consolidated is not null;

    /// <summary>
    /// Replacing Data rebuilds all three lists from scratch. Other and expense lines carry their N
    /// count as a suffix, and expenses also carry their share of income.
    /// </summary>
    partial void OnDataChanged(StatementPage? value)
    {
        Fees.Clear();
        Other.Clear();
        Expenses.Clear();
        if (value is not null)
        {
            IncomeStatement s = value.Statement;
            foreach (StatementLine one in s.Fees) Fees.Add(new StatementItem(one.Name, "", "", AccountsFormat.N(one.Amount)));
            foreach (StatementHeadLine one in s.Other) Other.Add(new StatementItem(one.Name, " · " + one.N.ToString(CultureInfo.InvariantCulture), "", AccountsFormat.N(one.Amount)));
            foreach (StatementHeadLine one in s.Expenses) Expenses.Add(new StatementItem(one.Name, " · " + one.N.ToString(CultureInfo.InvariantCulture), Pct(one.Amount, s.Income, 1) + "%", AccountsFormat.N(one.Amount)));
            Dates(value.From, value.To);
        }
        Refresh();
    }

    /// <summary>
    /// The figures below read the statement through S, so each is empty or false until a
    /// single-campus page has loaded.
    /// </summary>
    public string IncomeFigure => S is { } s ? AccountsFormat.N(s.Income) : "";

    public string FeeTotal => S is { } s ? AccountsFormat.N(s.FeeTotal) : "";

    public string OtherTotal => S is { } s ? AccountsFormat.N(s.OtherTotal) : "";

    public string ExpenseTotal => S is { } s ? AccountsFormat.N(s.ExpenseTotal) : "";

    public bool NoFees => S is { Fees.Count: 0 };

    public bool NoOther => S is { Other.Count: 0 };

    public bool NoExpenses => S is { Expenses.Count: 0 };

    public bool Deficit => S is { } s && s.Surplus < 0;

    public string SurplusLabel => L.Instance.Get(Deficit ? "Deficit — expenditure over income" : "Surplus — income over expenditure");

    public string SurplusFigure => S is { } s ? AccountsFormat.Rs(s.Surplus) : "";

    /// <summary>
    /// Percent of income spent, rounded half away from zero and capped at 999; it is 0 when income
    /// is zero or negative. Example: income 200000 and expenses 150000 give 75, shown as "Rs 75" of
    /// every Rs 100.
    /// </summary>
    private int Spent => S is { } s && s.Income > 0 ? (int)Math.Min(999, Math.Round(s.ExpenseTotal / s.Income * 100, MidpointRounding.AwayFromZero)) : 0;

    public string SpentFigure => "Rs " + Spent.ToString(CultureInfo.InvariantCulture);

    public bool Overspent => Spent > 100;

    /// <summary>
    /// Both star widths are clamped to 0–100 and kept above zero. Example: Spent 120 gives a bar of
    /// 100 and a rest of 0.0001, so the bar fills the row.
    /// </summary>
    public GridLength SpentBar => new(Math.Max(Math.Min(100, Spent), 0.0001), GridUnitType.Star);

    public GridLength SpentRest => new(Math.Max(100 - Math.Min(100, Spent), 0.0001), GridUnitType.Star);

    public bool HasBiggest => S is { Expenses.Count: > 0 };

    /// <summary>
    /// Takes the first expense line. The translated sentence keeps its ":head" placeholder so the
    /// view can split around the head name and style it separately. With no expenses it is just
    /// ":head", so the before and after parts are both empty.
    /// </summary>
    private string Biggest => S is { Expenses.Count: > 0 } s ? L.T("Biggest cost: :head, Rs :n of every Rs 100.", ("n", Pct(s.Expenses[0].Amount, s.Income, 0))) : ":head";

    public string BiggestBefore => Biggest.Split(":head")[0];

    public string BiggestHead => S is { Expenses.Count: > 0 } s ? s.Expenses[0].Name : "";

    /// <summary>
    /// 5 is the length of ":head"; the text after the placeholder is kept.
    /// </summary>
    public string BiggestAfter => Biggest.Contains(":head") ? Biggest[(Biggest.IndexOf(":head", StringComparison.Ordinal) + 5)..] : "";

    public bool HasDeposits => S is { } s && s.DepositsHeld > 0;

    public string DepositsFigure => S is { } s ? AccountsFormat.Rs(s.DepositsHeld) : "";

    /// <summary>
    /// Rounds half away from zero, to whole numbers or one decimal place. Example: 12345 of 100000
    /// at one digit gives 12.345, then "12.3". It returns "0" when income is not positive.
    /// </summary>
    private static string Pct(decimal a, decimal income, int digits)
        => income > 0 ? Math.Round(a / income * 100, digits, MidpointRounding.AwayFromZero).ToString(digits == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) : "0";
    /// <summary>
    /// Runs after every load, so the pickers and the highlighted preset follow the period the
    /// server actually returned rather than what the user typed.
    /// </summary>
    private void Dates(string from, string to)
    {
        From = from;
        To = to;
        FromDate = AccountsFormat.Parse(from);
        ToDate = AccountsFormat.Parse(to);
        Presets.Clear();
        DateTime today = DateTime.Today;
        DateTime month = new(today.Year, today.Month, 1);
        // The session starts 1 April and the financial year 1 July. Before that month the start
        // falls in the previous year, so in February both begin the year before.
        DateTime session = new(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
        DateTime fy = new(today.Month >= 7 ? today.Year : today.Year - 1, 7, 1);
        foreach ((string label, DateTime start, DateTime end) in new[]
                 {
                     ("This month", month, today),
                     ("Last month", month.AddMonths(-1), month.AddDays(-1)),
                     ("Session (from April)", session, today),
                     ("Financial year (from July)", fy, today),
                 })
        {
            // Each preset stores "start|end", which PresetAsync splits again. A preset is marked
            // selected only when both ends match the loaded period exactly.
            Presets.Add(new AccountsPreset(label, AccountsFormat.Ymd(start) + "|" + AccountsFormat.Ymd(end))
            { Selected = AccountsFormat.Ymd(start) == from && AccountsFormat.Ymd(end) == to });
        }
    }

    /// <summary>
    /// Every computed property the view binds to has to be listed here, or it will show stale
    /// values after a load or a mode switch.
    /// </summary>
    private void Refresh()
    {
        foreach (string name in new[]
        {
            nameof(Title), nameof(Subtitle), nameof(Actions),
            nameof(ShowSingle), nameof(ShowAll), nameof(IncomeFigure), nameof(FeeTotal), nameof(OtherTotal), nameof(ExpenseTotal),
            nameof(NoFees), nameof(NoOther), nameof(NoExpenses), nameof(Deficit), nameof(SurplusLabel), nameof(SurplusFigure),
            nameof(SpentFigure), nameof(Overspent), nameof(SpentBar), nameof(SpentRest), nameof(HasBiggest),
            nameof(BiggestBefore), nameof(BiggestHead), nameof(BiggestAfter), nameof(HasDeposits), nameof(DepositsFigure),
            nameof(CampusColumns), nameof(ConsolidatedFootnote),
        }) OnPropertyChanged(name);
    }

    partial void OnConsolidatedChanged(ConsolidatedPage? value)
    {
        CampusFigures.Clear();
        CampusNames.Clear();
        ColumnHeads.Clear();
        Rows.Clear();
        if (value is not null)
        {
            ConsolidatedStatement c = value.Consolidated;
            // The order of campuses in the reply fixes the column order; every row is built as one
            // cell per campus in this order, then a Total cell.
            List<string> ids = c.Campuses.Select(x => x.Id).ToList();
            // The first figure is the all-campus total, and it is the only one with the first flag
            // set; campus figures set the second flag when their surplus is negative.
            CampusFigures.Add(new CampusFigure(L.Instance.Get("All campuses · surplus").ToUpper(L.Instance.Culture), AccountsFormat.Rs(c.Surplus.Total), Summary(c.Income, c.ExpenseTotal, null), true, false));
            foreach (CampusRef one in c.Campuses)
            {
                // A campus missing from a By map counts as 0, here and in every cell below.
                decimal surplus = c.Surplus.By.GetValueOrDefault(one.Id);
                CampusFigures.Add(new CampusFigure(one.Name.ToUpper(L.Instance.Culture), AccountsFormat.Rs(surplus), Summary(c.Income, c.ExpenseTotal, one.Id), false, surplus < 0));
                CampusNames.Add(one.Name);
                ColumnHeads.Add(one.Name.ToUpper(L.Instance.Culture));
            }
            ColumnHeads.Add(L.Instance.Get("Total").ToUpper(L.Instance.Culture));
            (string Title, IReadOnlyList<ConsolidatedLine> Lines, ConsolidatedColumn Total, string TotalKey)[] sections =
            [
                ("Fees received (after refunds, excluding refundable deposits)", c.Fees, c.FeeTotal, "Total fees"),
                ("Other income", c.Other, c.OtherTotal, "Total other income"),
                ("Expenses", c.Expenses, c.ExpenseTotal, "Total expenses"),
            ];
            // Each section adds a heading row, an "empty" row when it has no lines, one row per
            // line, and then a total row.
            foreach ((string title, IReadOnlyList<ConsolidatedLine> lines, ConsolidatedColumn total, string totalKey) in sections)
            {
                Rows.Add(new ConsolidatedRow("section", L.Instance.Get(title).ToUpper(L.Instance.Culture), []));
                if (lines.Count == 0) Rows.Add(new ConsolidatedRow("empty", L.Instance.Get("Nothing in this period."), []));
                foreach (ConsolidatedLine one in lines)
                {
                    // Line cells show zero as a dash through Money; total and surplus rows format
                    // zero as a number.
                    Rows.Add(new ConsolidatedRow("line", one.Name, [.. ids.Select(id => new ConsolidatedCell(Money(one.By.GetValueOrDefault(id)), false, false)).Append(new ConsolidatedCell(AccountsFormat.N(one.Total), false, true))]));
                }
                Rows.Add(new ConsolidatedRow("total", L.Instance.Get(totalKey), [.. ids.Select(id => new ConsolidatedCell(AccountsFormat.N(total.By.GetValueOrDefault(id)), false, true)).Append(new ConsolidatedCell(AccountsFormat.N(total.Total), false, true))]));
            }
            // Only the surplus row sets the second cell flag, and only on negative values.
            Rows.Add(new ConsolidatedRow("surplus", L.Instance.Get("Surplus (income − expenses)"), [.. ids.Select(id => new ConsolidatedCell(AccountsFormat.N(c.Surplus.By.GetValueOrDefault(id)), c.Surplus.By.GetValueOrDefault(id) < 0, true)).Append(new ConsolidatedCell(AccountsFormat.N(c.Surplus.Total), c.Surplus.Total < 0, true))]));
            Rows.Add(new ConsolidatedRow("deposits", L.Instance.Get("Refundable deposits held (not income)"), [.. ids.Select(id => new ConsolidatedCell(Money(c.DepositsHeld.By.GetValueOrDefault(id)), false, false)).Append(new ConsolidatedCell(Money(c.DepositsHeld.Total), false, false))]));
            Dates(value.From, value.To);
        }
        Refresh();
    }

    private static string Summary(ConsolidatedColumn income, ConsolidatedColumn expense, string? id)
        => L.T("income :in · spent :out", ("in", AccountsFormat.N(id is null ? income.Total : income.By.GetValueOrDefault(id))),
            ("out", AccountsFormat.N(id is null ? expense.Total : expense.By.GetValueOrDefault(id))));

    private static string Money(decimal v) => v == 0 ? "—" : AccountsFormat.N(v);

    /// <summary>
    /// One extra column holds the totals.
    /// </summary>
    public int CampusColumns => CampusNames.Count + 1;

    public string ConsolidatedFootnote => L.Instance.Get("Lines with the same name on different campuses are shown on one row. Only campuses whose accounts you may see are included.");

    /// <summary>
    /// Switching mode re-announces the properties at once, so the other view shows only if its data
    /// is already loaded; LoadAsync then brings it up to date.
    /// </summary>
    partial void OnAllCampusesChanged(bool value) => Refresh();

    [RelayCommand]
    private async Task PresetAsync(AccountsPreset p)
    {
        string[] bits = p.Value.Split('|');
        From = bits[0];
        To = bits[1];
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ShowAsync()
    {
        // A cleared picker sends null for that end of the period.
        From = FromDate is { } from ? AccountsFormat.Ymd(from) : null;
        To = ToDate is { } to ? AccountsFormat.Ymd(to) : null;
        await LoadAsync();
    }

    [RelayCommand]
    private Task BackAsync() => services.GetRequiredService<ShellViewModel>().OpenAsync("accounts");

    [RelayCommand]
    public async Task AllCampusesAsync()
    {
        AllCampuses = true;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ThisCampusAsync()
    {
        AllCampuses = false;
        await LoadAsync();
    }

    [RelayCommand]
    private Task PrintAsync() => PrintStatementAsync();

    /// <summary>
    /// Prints the period of the loaded page, not any dates still pending in the pickers. It returns
    /// null when nothing is loaded or when the API fails, and then sets Error. Other exception
    /// types are not caught.
    /// </summary>
    public async Task<DocumentWindow?> PrintStatementAsync()
    {
        if (Data is not { } page) return null;
        Error = null;
        try { return await AccountsFormat.OpenDocumentAsync(printer, await api.PrintIncomeStatementAsync(page.From, page.To)); }
        catch (ApiException e) { Error = ApiErrorText.Text(e); return null; }
    }

    /// <summary>
    /// An API error keeps the previous Data or Consolidated on screen and only sets Error.
    /// </summary>
    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            if (AllCampuses) Consolidated = await api.ConsolidatedStatementAsync(From, To);
            else Data = await api.IncomeStatementAsync(From, To);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }
}
