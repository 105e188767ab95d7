using System.Data;
using System.Globalization;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Accounts;

/// <summary>Budgets against the financial year's heads.</summary>
public sealed class Budgets(CampusSession db)
{
    // --- Year (1 July → 30 June) ---

    /// <summary>The financial year a date falls in, labelled by the year it ends: 1 March 2026 is FY 2026.</summary>
    public static int FyOf(DateOnly d) => d.Month < 7 ? d.Year : d.Year + 1;

    /// <summary>The year's span: 1 July of fy−1 through 30 June of fy.</summary>
    public static (DateOnly from, DateOnly to) Range(int fy) => (new DateOnly(fy - 1, 7, 1), new DateOnly(fy, 6, 30));

    /// <summary>
    /// For example, FY 2026 is labelled "2025–26".
    /// </summary>
    public static string Label(int fy) => (fy - 1).ToString(CultureInfo.InvariantCulture) + "–" + (fy % 100).ToString("00", CultureInfo.InvariantCulture);

    // --- Year picture ---

    public sealed record Line(string key, string name, string kind, decimal? budget, decimal actual,
        decimal? expected, decimal last_year, double? used, string state, bool active);

    /// <param name="has_budget">Anything set for this year at all — an empty year is the cue to start budgeting.</param>
    public sealed record Year(int fy, string label, DateOnly from, DateOnly to, double elapsed,
        IReadOnlyList<Line> income, IReadOnlyList<Line> expenses, Totals totals, bool has_budget);

    public sealed record Totals(decimal income_budget, decimal income_actual, decimal expense_budget,
        decimal expense_actual, decimal income_last, decimal expense_last);

    private sealed record BudgetRow(System.Guid id, System.Guid? head_id, string line, decimal amount);

    /// <summary>
    /// A fees row carries no head id. Every other row must have one, or this throws.
    /// </summary>
    private static string KeyOf(BudgetRow b) => b.line == "fees" ? "fees" : b.head_id!.Value.ToString();

    /// <summary>
    /// One year, beside the last one: every line of the year — the active heads, plus anything dormant that
    /// was nonetheless bought or budgeted this year — with what the year is expected to be.
    /// </summary>
    /// <remarks>
    /// Expected is the part of the budget the year has earned: the whole budget times the share of the year
    /// elapsed — so over the first five months of a twelve-month year, about 42% of a line. Used is actual
    /// against the whole budget. A variance under ten percent either way is only "ok". "Last year" is the
    /// same full year last time.
    /// </remarks>
    public async Task<Year> YearAsync(int fy, DateOnly? today = null)
    {
        await new Authorizer(db).RequireAsync("accounts.view");
        DateOnly td = today ?? Clock.Today();
        var (from, to) = Range(fy);

        // Counting is inclusive of both ends, so 1 July alone is 1/365 of the year. Once the year
        // is over, the cut stays at 30 June and elapsed reaches 1.
        DateOnly cut = td < to ? td : to;
        // A year that has not begun has elapsed 0, so every line's expected is 0.
        double elapsed = td < from ? 0
            : Math.Min(1, (double)(cut.DayNumber - from.DayNumber + 1) / (to.DayNumber - from.DayNumber + 1));

        Books books = new(db);
        // A year that has not started gets no statement, and its actuals read as zero.
        Books.Statement? actual = td < from ? null : await books.StatementAsync(from, cut);
        var rows = (await db.QueryAsync<BudgetRow>(
            "SELECT id, head_id, line, amount FROM account_budgets WHERE campus_id = @c AND fy = @fy",
            new { c = db.Campus, fy = (short)fy })).ToDictionary(KeyOf);

        var (lf, lt) = Range(fy - 1);
        Books.Statement lastYear = await books.StatementAsync(lf, lt);

        Books.HeadLists heads = await books.HeadsAsync(all: true);

        // Elapsed is fixed to six places here so every line uses the same share.
        decimal rounded = (decimal)Math.Round(elapsed, 6);

        Line Make(string key, string name, string kind, decimal act, decimal last, bool active = true)
        {
            decimal? budget = rows.TryGetValue(key, out var b) ? Money.Of(b.amount) : null;
            // Expected is truncated to six places before money rounding. Example: 1 December 2025
            // in FY 2026 is 154/365 ≈ 0.421918; a 12,000 budget gives 5,063.016, which then goes
            // to Money.Round.
            decimal? expected = budget == null ? null : Money.Round(decimal.Truncate(budget.Value * rounded * 1_000_000m) / 1_000_000m);

            string state = "none";
            if (budget is { } v)
            {
                if (kind == "expense")
                    state = act > v ? "over" : Money.IsPositive(expected!.Value) && act > Money.Round(expected.Value * 1.10m) ? "ahead" : "ok";
                else
                    state = act >= v ? "met" : Money.IsPositive(expected!.Value) && act < Money.Round(expected.Value * .9m) ? "behind" : "ok";
            }

            // Used is left null for a zero budget rather than dividing by zero. Example: 450
            // against 1,200 is 37.5.
            double? used = budget is { } g && Money.IsPositive(g) ? Math.Round((double)act * 100 / (double)g, 1, MidpointRounding.AwayFromZero) : null;
            return new Line(key, name, kind, budget, act, expected, last, used, state, active);
        }

        List<Line> income = [Make("fees", "Fee income", "income", actual?.fee_total ?? 0, lastYear.fee_total)];
        income.AddRange(heads.income.Select(h => Make(h.id.ToString(), h.name, "income", AmountOf(actual?.other, h.id), AmountOf(lastYear.other, h.id), h.is_active)));
        List<Line> expenses = heads.expense.Select(h => Make(h.id.ToString(), h.name, "expense", AmountOf(actual?.expenses, h.id), AmountOf(lastYear.expenses, h.id), h.is_active)).ToList();

        // Dormant heads are dropped unless they have a budget or a positive actual this year.
        income = [.. income.Where(r => Show(r))];
        expenses = [.. expenses.Where(r => Show(r))];

        Totals t = new(income.Sum(r => r.budget ?? 0), income.Sum(r => r.actual),
            expenses.Sum(r => r.budget ?? 0), expenses.Sum(r => r.actual),
            income.Sum(r => r.last_year), expenses.Sum(r => r.last_year));

        // has_budget counts every row for the year, including rows whose lines the filter above
        // hid.
        return new Year(fy, Label(fy), from, to, elapsed, income, expenses, t, rows.Count > 0);
    }

    /// <summary>Shown: active, or set for the year, or the year has actuals against it.</summary>
    internal static bool Show(Line r) => r.active || r.budget is not null || Money.IsPositive(r.actual);

    /// <summary>A head's amount among one year's rows; zero when it has none.</summary>
    internal static decimal AmountOf(IEnumerable<Books.HeadAmount>? rows, Guid id) => rows?.FirstOrDefault(r => r.id == id)?.amount ?? 0;

    // --- Creating the year ---

    /// <summary>
    /// Set the year's budgets. Each posted line is exactly what the campus wants it to be: a line posted
    /// empty is deleted. Only lines that change are touched — saving an unchanged year is free, and says
    /// nothing in the log. "Fees" is the fee line, whose key is not a head's id; keys that are neither are
    /// skipped. Returns the number of lines changed.
    /// </summary>
    public async Task<int> SaveAsync(int fy, IReadOnlyDictionary<string, string?> amounts)
    {
        await new Authorizer(db).RequireAsync("accounts.approve");
        // A year is accepted from 2020 up to the year after the current financial year.
        if (fy < 2020 || fy > FyOf(Clock.Today()) + 1)
            throw new DomainError("invalid", "Budgets can be set for this financial year and the next one.", 422);

        HashSet<string> known = (await db.QueryAsync<System.Guid>(
            "SELECT id FROM account_heads WHERE campus_id = @c", new { c = db.Campus })).Select(h => h.ToString()).ToHashSet();

        Dictionary<string, decimal?> clean = [];
        foreach ((string key, string? text) in amounts)
        {
            // Guids are rewritten in one canonical form so they match both the known set and the
            // keys KeyOf builds.
            string k = System.Guid.TryParse(key, out System.Guid g) ? g.ToString() : key;
            if (k != "fees" && !known.Contains(k)) continue;

            // Commas are dropped as thousands separators. A leading sign parses, but the range
            // test below still rejects negatives.
            string t = (text ?? "").Replace(",", "").Trim();
            if (t != "" && !(decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal d)
                && d >= 0 && d <= 9_999_999_999m))
                throw new DomainError("invalid", "Budgets are amounts of zero or more.", 422);
            // This parse runs only after the same parse succeeded above.
            clean[k] = t == "" ? null : Money.Of(decimal.Parse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture));
        }

        return await db.InTransactionAsync(async () =>
        {
            int changed = 0;
            // The year's rows are locked so two saves cannot both read the same old amount. A line
            // with no row yet has nothing to lock.
            var now = (await db.QueryAsync<BudgetRow>(
                "SELECT id, head_id, line, amount FROM account_budgets WHERE campus_id = @c AND fy = @fy FOR UPDATE",
                new { c = db.Campus, fy = (short)fy })).ToDictionary(KeyOf);

            foreach ((string key, decimal? amount) in clean)
            {
                decimal? old = now.TryGetValue(key, out BudgetRow? b) ? Money.Of(b.amount) : null;
                // Both sides have been through Money.Of, so equal amounts posted with different
                // formatting count as unchanged and write nothing.
                if (old == amount) continue;

                // An empty amount only gets here when old is non-null, so the row b exists.
                if (amount is null)
                    await db.ExecuteAsync("DELETE FROM account_budgets WHERE id = @id", new { id = b!.id });
                else if (old is null)
                    await db.ExecuteAsync(
                        @"INSERT INTO account_budgets (tenant_id, campus_id, head_id, fy, line, amount, updated_by, created_at, updated_at)
VALUES (@t, @c, @h, @fy, @l, @a, @u, now(), now())",
                        new
                        {
                            t = db.Tenant, c = db.Campus, h = key == "fees" ? null : (Guid?)System.Guid.Parse(key),
                            fy = (short)fy, l = key == "fees" ? "fees" : "head", a = amount, u = db.UserId
                        });
                else
                    await db.ExecuteAsync(
                        "UPDATE account_budgets SET amount = @a, updated_by = @u, updated_at = now() WHERE id = @id",
                        new { a = amount, u = db.UserId, id = b!.id });

                // The audit entry is written inside the transaction, so it commits or rolls back
                // with the change itself.
                await new Audit(db).RecordAsync("budget.changed", "account_budget", null, null,
                    new { fy, key, from = old is null ? null : Money.Text(old.Value), to = amount is null ? null : Money.Text(amount.Value) });
                changed++;
            }
            return changed;
        });
    }

    /// <summary>This year's expense lines that are over their budget — the "over budget" watch.</summary>
    public async Task<IReadOnlyList<Line>> OverBudgetAsync() =>
        [.. (await YearAsync(FyOf(Clock.Today()))).expenses.Where(r => r.state == "over")];
}
