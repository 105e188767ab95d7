using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One row of the salary income-tax slab table, ready to display.</summary>
public sealed record TaxSlabRow(string Range, string Tax);

/// <summary>
/// Payroll home: a "Prepare" card per eligible month, the runs prepared in earlier months, and the
/// office's payroll rules.
/// </summary>
public sealed partial class PayrollViewModel(DraraRixApi api, IServiceProvider services)
    : ObservableObject, IPage
{
    [ObservableProperty] private PayrollHome? _data;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _busy;

    /// <summary>One card per eligible month, in the server's order.</summary>
    public ObservableCollection<PayrollMonthCard> Months { get; } = [];
    /// <summary>Runs prepared in earlier months.</summary>
    public ObservableCollection<PayrollRunRow> Earlier { get; } = [];
    /// <summary>The office's income-tax slabs for the payroll tax year, for the tax card.</summary>
    public ObservableCollection<TaxSlabRow> Slabs { get; } = [];

    // The PF rates are edited as text and only parsed on save. They are never blank after a load.
    [ObservableProperty, NotNull] private string? _pfEmployee = "";
    [ObservableProperty, NotNull] private string? _pfEmployer = "";

    public string Key { get; } = "payroll";

    public string Title { get; } = "Payroll";

    public string Subtitle { get; } =
        "Prepare from staff records → adjust unpaid days and bonuses → approve (payslips become "
        + "final) → mark paid";

    public IReadOnlyList<PageAction> Actions =>
        [new PageAction("Staff directory", "identification-badge", StaffCommand)];

    public bool CanApprove => Data?.CanApprove == true;

    public bool HasEarlier => Earlier.Count > 0;

    /// <summary>"Income tax on salaries · tax year 2026".</summary>
    public string TaxTitle => L.T("Income tax on salaries · tax year :year",
        ("year", Data?.TaxYear ?? 0));

    /// <summary>Amount without a currency word, for the table and the bill-split box.</summary>
    internal static string N(decimal v) => Pkr.Format(v).Replace("Rs ", "");

    /// <summary>"2026-03-01" → "March 2026", in whatever format the caller asks for.</summary>
    internal static string MonthText(string ymd, string format)
    {
        // Only the first ten characters are parsed, so a full timestamp still works. Text that
        // does not parse is returned unchanged and not dropped.
        if (!DateTime.TryParseExact(ymd[..Math.Min(10, ymd.Length)], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return ymd;
        return d.ToString(format, L.Instance.Culture);
    }

    /// <summary>"prepared" → the localized status word shown on the cards.</summary>
    internal static string StatusText(string status) => L.Instance.Get(
        status.Length <= 0 ? status : char.ToUpperInvariant(status[0]) + status[1..]);

    /// <summary>
    /// The invariant culture keeps the grouping as "1,200,000" whatever the display culture is.
    /// </summary>
    private static string Num(decimal v) => v.ToString("#,0", CultureInfo.InvariantCulture);

    private static string Pct(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    public async Task LoadAsync()
    {
        Error = null;
        try { Data = await api.PayrollAsync(); }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>Prepare or open one month and stand on it.</summary>
    public async Task<PayrollRunViewModel?> PrepareMonthAsync(string ym)
    {
        // Busy stays set until the run page is shown or the call fails, which keeps the prepare
        // buttons from running twice.
        Error = null; Status = null; Busy = true;
        try
        {
            var r = await api.PreparePayrollAsync(ym);
            var run = services.GetRequiredService<PayrollRunViewModel>();
            run.RunId = r.Page.Run.Id;
            // The prepare message goes to the run page, since this page is left as soon as the run
            // page opens.
            run.Status = L.Error(r.Message, r.Template, r.Args);
            await Shell.ShowAsync(run);
            return run;
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); return null; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private Task PrepareAsync(string ym) => PrepareMonthAsync(ym);

    [RelayCommand]
    private async Task OpenAsync(PayrollRun? run)
    {
        if (run is null) return;
        var vm = services.GetRequiredService<PayrollRunViewModel>();
        vm.RunId = run.Id;
        await Shell.ShowAsync(vm);
    }

    [RelayCommand]
    private async Task SaveRulesAsync()
    {
        Error = null; Status = null; Busy = true;
        try
        {
            var r = await api.SavePayrollRulesAsync(Dec(PfEmployee), Dec(PfEmployer));
            // Re-read so the card shows the rates the server actually stored.
            await LoadAsync();
            Status = L.Error(r.Message, r.Template, r.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    /// <summary>"7.5" → 7.50. Anything that will not parse becomes -1 so the server refuses it
    /// loudly and the operator's own number comes back on the error.</summary>
    internal static decimal Dec(string s) =>
        decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : -1m;

    private ShellViewModel Shell => services.GetRequiredService<ShellViewModel>();

    [RelayCommand]
    private Task StaffAsync() => Shell.OpenAsync("staff");

    partial void OnDataChanged(PayrollHome? value)
    {
        Months.Clear();
        Earlier.Clear();
        Slabs.Clear();
        if (value is null) return;

        // The first run per month, so each card can show what is already prepared there.
        var perMonth = value.Runs.GroupBy(r => r.Month[..7]).ToDictionary(g => g.Key, g => g.First());
        foreach (var m in value.Months)
            Months.Add(new PayrollMonthCard(m, perMonth.GetValueOrDefault(m)));
        // Runs whose month has no card are listed as earlier; runs in a carded month belong to
        // that month's card.
        foreach (var r in value.Runs.Where(r => !value.Months.Contains(r.Month[..7])))
            Earlier.Add(new PayrollRunRow(r));

        // Here a load overwrites any unsaved edits to the rates, so after saving, the boxes show
        // what the server stored.
        PfEmployee = Pct(value.Rules.PfEmployeePct);
        PfEmployer = Pct(value.Rules.PfEmployerPct);

        // The slab table, one line per slab, each running up to where the next one starts. The top
        // slab is open ended, and its description says so.
        for (var i = 0; i < value.Slabs.Count; i++)
        {
            var from = value.Slabs[i].From;
            // A slab ends where the next starts, and the last has no end. With slabs from 0 and
            // 600,000, the first row reads "Up to Rs 600,000" and the second "Rs 600,001 and
            // above".
            var to = i + 1 < value.Slabs.Count ? (decimal?)value.Slabs[i + 1].From : null;
            // Each lower bound is shown one rupee higher, because the following slab begins just
            // above the previous one's end.
            var range = from <= 0m
                ? (to is { } a ? L.T("Up to Rs :to", ("to", Num(a))) : "Up to and above")
                : to is { } b ? "Rs " + Num(from + 1m) + " – " + Num(b)
                              : L.T("Rs :from and above", ("from", Num(from + 1m)));
            var slab = value.Slabs[i];
            // A zero rate shows "Nil" whatever the fixed amount. Otherwise a slab of 30,000 fixed
            // plus 12.5 percent above 1,200,000 reads "Rs 30,000 + 12.5% above Rs 1,200,000".
            string tax = slab.RatePercent == 0
                ? L.Instance.Get("Nil")
                : (slab.Fixed > 0 ? "Rs " + Num(slab.Fixed) + " + " : "")
                    + L.T(":rate% above Rs :from",
                        ("rate", slab.RatePercent.ToString("0.##", CultureInfo.InvariantCulture)),
                        ("from", Num(from)));
            Slabs.Add(new TaxSlabRow(range, tax));
        }

        // These properties are computed from Data or Earlier, so they raise no change on their own
        // and must be raised once the collections are filled.
        OnPropertyChanged(nameof(CanApprove));
        OnPropertyChanged(nameof(HasEarlier));
        OnPropertyChanged(nameof(TaxTitle));
    }
}

/// <summary>Banking facts the operator pays a staff member's salary into.</summary>
public sealed class PayToView(PayTo p, bool compact = false)
{
    public PayTo P { get; } = p;
    public bool HasBank => P.HasBank;
    public string BankLine => P.BankName + " · " + P.AccountTitle;
    public string AccountNo => P.AccountNo;
    public string IbanText => P.Iban == "" ? "" : " · " + P.IbanGrouped;
    public bool HasJazzcash => P.Jazzcash != "";
    public string JazzcashTitle => P.JazzcashTitle == "" ? "" : " · " + P.JazzcashTitle;
    public bool HasEasypaisa => P.Easypaisa != "";
    public string EasypaisaTitle => P.EasypaisaTitle == "" ? "" : " · " + P.EasypaisaTitle;
    /// <summary>Omitted on the compact card.</summary>
    public string Instructions => compact ? "" : P.Instructions;
}

/// <summary>One entry in the print button's dropdown.</summary>
public sealed record PrintChoice(string Value, string Text);
