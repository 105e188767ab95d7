/*
 * Wraps one budget line for display, turning its state string into tone, badge and bar colour, and
 * its amounts into formatted text. Input is the editable budget field; the rest are computed from
 * the fixed Line and raise no change notifications.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class BudgetLineItem : ObservableObject
{
    public BudgetLineItem(BudgetLine l, bool expense)
    {
        Line = l;
        Expense = expense;
        // Example: a budget of 1500.5 shows "1500.5", 2000 shows "2000"; no budget leaves the box
        // empty.
        _input = l.Budget?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
    }

    public DraraRix.Client.BudgetLine Line { get; }

    public bool Expense { get; }

    /// <summary>
    /// Only the "fees" line's name goes through localisation.
    /// </summary>
    public string Name => Line.Key == "fees" ? L.Instance.Get(Line.Name) : Line.Name;

    [ObservableProperty] private string _input;

    public string Tone => Line.State switch
    {
        "over" => "danger",
        "ahead" or "behind" => "warning",
        "met" => "success",
        _ => "none",
    };

    public string BadgeText => L.Instance.Get(Line.State switch
    {
        "over" => "Over budget", "ahead" => "Spending ahead", "behind" => "Behind",
        "met" => "Reached", _ => "",
    });

    public bool HasBadge => Tone != "none";

    public string ExpectedText => Line.Expected is { } e && Line.State != "none"
        ? L.T("expected by now :amount", ("amount", Math.Round(e, MidpointRounding.AwayFromZero).ToString("#,0", CultureInfo.InvariantCulture))) : "";

    public string BudgetText => Line.Budget is { } b ? AccountsFormat.N(b) : "—";
    public string ActualText => Line.Actual > 0 ? AccountsFormat.N(Line.Actual) : "—";
    public string UsedText => Line.Used is { } u ? u.ToString("0.#", CultureInfo.InvariantCulture) + "%" : "";

    /// <summary>
    /// Used is clamped to 0–100, and the 0.0001 floor keeps each star width above zero: 30 gives
    /// 30* and 70*, 120 gives 100* and 0.0001*.
    /// </summary>
    public System.Windows.GridLength Bar => new(Math.Max(Math.Min(100, Line.Used ?? 0), 0.0001), System.Windows.GridUnitType.Star);
    public System.Windows.GridLength Rest => new(Math.Max(100 - Math.Min(100, Line.Used ?? 0), 0.0001), System.Windows.GridUnitType.Star);

    /// <summary>
    /// Income turns amber only when behind; an expense turns red above 100% used, then amber when
    /// ahead.
    /// </summary>
    public string BarTone => !Expense
        ? (Line.State == "behind" ? "amber" : "teal")
        : Line.Used > 100 ? "red" : Line.State == "ahead" ? "amber" : "teal";

    public string LastYearText => Line.LastYear > 0 ? AccountsFormat.N(Line.LastYear) : "—";

    /// <summary>
    /// Rounds last year up to the next thousand: 12,300 gives "13000".
    /// </summary>
    public string? LastFill => Line.LastYear > 0
        ? (Math.Ceiling(Line.LastYear / 1000m) * 1000m).ToString("0", CultureInfo.InvariantCulture)
        : null;
}
