namespace DraraRix.Core.Staff;

/// <summary>
/// Pakistan salary income tax for a teacher / non-teaching staff member.
///
/// Tax years are named by their later calendar year and run 1 July – 30 June,
/// so TY2026 covers Jul-2025 – Jun-2026 and TY2025 covers Jul-2024 – Jun-2025.
///
///   Slabs:
///     TY2026:
///         income  0 – 6,00,000                 nil
///         income  6,00,001 – 12,00,000          1%  of the amount above 6,00,000
///         income 12,00,001 – 22,00,000         PKR 6,000    + 11%  above 12,00,000
///         income 22,00,001 – 32,00,000         PKR 1,16,000 + 23%  above 22,00,000
///         income 32,00,001 – 41,00,000         PKR 3,46,000 + 30%  above 32,00,000
///         income 41,00,001 and above           PKR 6,16,000 + 35%  above 41,00,000
///     TY2025:
///         income  0 – 6,00,000                 nil
///         income  6,00,001 – 12,00,000          5%  of the amount above 6,00,000
///         income 12,00,001 – 22,00,000         PKR 30,000   + 15%  above 12,00,000
///         income 22,00,001 – 32,00,000         PKR 1,80,000 + 25%  above 22,00,000
///         income 32,00,001 – 41,00,000         PKR 4,30,000 + 30%  above 32,00,000
///         income 41,00,001 and above           PKR 7,00,000 + 35%  above 41,00,000
///
///   Surcharge: when the taxable income strictly exceeds Rs.1,00,00,000, a
///   surcharge of the computed tax times the year's rate is added
///   (TY2026 9%, TY2025 10%). At or below the threshold the surcharge is nil.
///
///   The annual tax is deducted evenly across the year's 12 salary months.
///   Intermediate products are truncated to 4 decimal places; the final annual
///   amount is rounded by Money.Round.
/// </summary>
public static class IncomeTax
{
    /// <summary>A graduated bracket — tax above the bracket floor is Fixed plus Rate.</summary>
    public sealed record Slab(decimal From, decimal Fixed, decimal Rate);

    /// <summary>
    /// Tax year (named by its later calendar year) covering a given month; July
    /// starts the next tax year.
    /// </summary>
    public static int TaxYear(DateOnly month) => month.Month < 7 ? month.Year : month.Year + 1;

    /// <summary>
    /// Each year's slabs must be listed in ascending From order, since Annual relies on reversing
    /// them to find the highest bracket.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, IReadOnlyList<Slab>> Slabs =
        new Dictionary<int, IReadOnlyList<Slab>>
        {
            [2026] = new[]
            {
                new Slab(0m,         0m, 0.00m),
                new Slab(600_000m,   0, .01m),
                new Slab(1_200_000m, 6_000m, .11m),
                new Slab(2_200_000m, 116_000m, .23m),
                new Slab(3_200_000m, 346_000m, .30m),
                new Slab(4_100_000m, 616_000m, .35m),
            },
            [2025] = new[]
            {
                new Slab(0m,         0m, 0.00m),
                new Slab(600_000m,   0,  .05m),
                new Slab(1_200_000m, 30_000m, .15m),
                new Slab(2_200_000m, 180_000m, .25m),
                new Slab(3_200_000m, 430_000m, .30m),
                new Slab(4_100_000m, 700_000m, .35m),
            },
        };

    /// <summary>
    /// Slabs for the requested year; the highest published year's slabs when
    /// the requested year has none.
    /// </summary>
    public static IReadOnlyList<Slab> SlabsFor(int year) =>
        Slabs.TryGetValue(year, out var slabs) ? slabs : Slabs[Slabs.Keys.Max()];

    /// <summary>
    /// The requested year when it is published; otherwise the highest published year.
    /// </summary>
    public static int ShownYear(int year) =>
        Slabs.ContainsKey(year) ? year : Slabs.Keys.Max();

    /// <summary>Taxable income (Rs.) above which the annual surcharge applies, and its rate on the tax.</summary>
    public static readonly IReadOnlyDictionary<int, (decimal Threshold, decimal Rate)> Surcharge =
        new Dictionary<int, (decimal, decimal)>
        {
            // A year without an entry here gets no surcharge, because the lookup uses ShownYear
            // and then falls through.
            [2026] = (1_00_00_000m, 0.09m),
            [2025] = (1_00_00_000m, 0.10m),
        };

    /// <summary>Annual progressive tax on a taxable income, in PKR.</summary>
    public static decimal Annual(decimal income, int year)
    {
        // Income is cut to paise before comparison, so fractions beyond two decimals never push it
        // over a slab floor or the surcharge threshold.
        income = Bc(income, 2);
        var tax = 0m;
        // Walks slabs from the highest floor down and stops at the first floor the income strictly
        // exceeds, so an income exactly on a floor falls in the lower slab. Income at or below
        // zero matches no slab and leaves tax at zero.
        foreach (var b in SlabsFor(year).Reverse())
            if (income > b.From)
            {
                // For TY2026 and an income of 15,00,000: 6,000 + (15,00,000 − 12,00,000) × 0.11 =
                // 39,000.
                tax = Bc(b.Fixed + Bc((income - b.From) * b.Rate, 4), 4);
                break;
            }
        // Surcharge is nil at or below the threshold; above it, tax·rate is added.
        if (Surcharge.TryGetValue(ShownYear(year), out var s) && income > s.Threshold)
            tax = Bc(tax + Bc(tax * s.Rate, 4), 4);
        return Money.Round(tax);
    }

    /// <summary>
    /// Annualises the month's taxable pay (× 12), taxes it under the tax year holding that month,
    /// then spreads it back evenly. A monthly 1,25,000 gives 15,00,000 yearly, and in TY2026 that
    /// is 39,000, or 3,250 a month.
    /// </summary>
    public static decimal Monthly(decimal monthlyTaxable, DateOnly month)
        => Money.Of(Math.Round(Bc(Annual(Bc(monthlyTaxable * 12m, 2), TaxYear(month)) / 12m, 4),
                               MidpointRounding.AwayFromZero));

    /// <summary>
    /// Truncates toward zero to the given number of decimal places, never rounding up:
    /// Bc(1234.56789, 2) is 1234.56 and Bc(-1.239, 2) is -1.23. Scale 0 leaves only the integer
    /// part. Without a scale it keeps 4 places, as the tax arithmetic here does.
    /// </summary>
    internal static decimal Bc(decimal v, int scale = 4)
    {
        var p = 1m;
        for (var i = 0; i < scale; i++) p *= 10m;
        return decimal.Truncate(v * p) / p;
    }
}
