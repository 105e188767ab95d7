using System.Text.Json.Serialization;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;

namespace DraraRix.Core.Reports;

// B‑16. Fee collection, computed LIVE from the ledger. Every amount follows the receipt, the
// report states the campuses it covers and presents its own result, and what it does not show
// is said rather than hidden.
public sealed class CollectionReport(CampusSession db)
{
    private static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.InvariantCulture;
    private Guid[] Here => [db.Campus];

    // The period bound, on posting dates.
    private const string InPeriod =
        "p.tenant_id = @t AND p.campus_id = ANY(@cs) AND p.posting_date BETWEEN @f::date AND @to::date";

    private const string EntrySelect =
        "p.id, p.receipt_no, p.kind, p.method, p.amount, p.posting_date, p.posted_at, p.reference, p.reason,\ns.full_name AS student, s.admission_no, u.name AS cashier, orig.receipt_no AS original_receipt";
    private const string EntryFrom =
        "FROM payments p JOIN students s ON s.id = p.student_id LEFT JOIN users u ON u.id = p.posted_by LEFT JOIN payments orig ON orig.id = p.related_payment_id\nWHERE p.tenant_id = @t AND p.campus_id = ANY(@cs) AND p.posting_date BETWEEN @f::date AND @to::date";

    //
    // 1 — Collection summary.
    //

    public record Summary(Meta Meta, SummaryTotals Totals, IReadOnlyList<MethodLine> ByMethod,
        IReadOnlyList<HeadLine> ByHead, IReadOnlyList<CashierLine>? ByCashier, Trend? Trend,
        Comparison? Comparison, IReadOnlyDictionary<string, MetricDictionary.Metric> Metrics);

    public async Task<Summary> SummaryAsync(Period period, bool compare = false)
    {
        // The counter itself is the proof — no separate facility to assume. A user without it
        // still has the collection report; they simply do not get the per‑cashier table.
        var auth = new Authorizer(db);
        await auth.RequireAsync("reports.finance");
        // CanAsync only decides whether the cashier table is built. It does not throw, unlike
        // RequireAsync above, so its absence never fails the summary.
        var counterLevel = await auth.CanAsync("reports.finance.counter");

        var cs = Here;
        var args = Range(period, cs, db.Tenant);

        var totals = await TotalsAsync(period, cs);

        // Returned and net are computed side by side, so for each method gross minus returned
        // equals net. The receipts count covers payment kind only.
        var byMethod = (await db.QueryAsync<MethodRow>(
            "SELECT p.method,\n       sum(CASE WHEN p.kind = 'payment' THEN p.amount ELSE 0 END) AS gross,\n       sum(CASE WHEN p.kind <> 'payment' THEN p.amount ELSE 0 END) AS returned,\n       sum(CASE WHEN p.kind = 'payment' THEN p.amount ELSE -p.amount END) AS net,\n       (count(*) FILTER (WHERE p.kind = 'payment'))::int AS receipts\nFROM payments p WHERE p.tenant_id = @t AND p.campus_id = ANY(@cs) AND p.posting_date BETWEEN @f::date AND @to::date GROUP BY p.method ORDER BY p.method", args))
            .Select(r => new MethodLine(r.method, MethodLabel(r.method), Money.Of(r.gross),
                Money.Of(r.returned), Money.Of(r.net), r.receipts)).ToList();

        // By fee head, labelled by the charge's OWN head — a head renamed or re‑kinded later must
        // not restate this.
        var byHead = (await db.QueryAsync<HeadRow>(
            "SELECT coalesce(fh.name, 'Advance (not yet applied)') AS head, coalesce(fh.kind, 'advance') AS kind, sum(pa.amount) AS amount\nFROM payment_allocations pa JOIN payments p ON p.id = pa.payment_id LEFT JOIN fee_heads fh ON fh.id = pa.fee_head_id\nWHERE p.tenant_id = @t AND p.campus_id = ANY(@cs) AND p.posting_date BETWEEN @f::date AND @to::date\nGROUP BY fh.id, fh.name, fh.kind, fh.sort_order ORDER BY fh.sort_order NULLS LAST, fh.name", args))
            .Select(r => new HeadLine(r.head, r.kind, Money.Of(r.amount))).ToList();

        // Matches on the head's kind string only. Advances fall back to the kind "advance" and are
        // never counted here.
        var deposits = byHead.Where(h => h.Kind == "refundable_deposit").Sum(h => h.Amount);

        // Token attribution is the point here — `posted_by` on the ENTRY, which for a reversal or
        // refund is the person who did it. A counter held by a locum is reported against that
        // identity, in their month; this is not re-attributed to the usual holder, and not merged
        // with anyone else. Net follows the same rule as the totals: reversals and refunds count
        // against.
        IReadOnlyList<CashierLine>? byCashier = null;
        if (counterLevel)
        {
            // The LEFT JOIN keeps entries whose poster has no user row, and those entries group
            // under "Unknown" with a null UserId. The cashier sums therefore still add up to the
            // period net.
            var byCashierRows = await db.QueryAsync<CashierRow>(
                "SELECT coalesce(u.name, 'Unknown') AS cashier, u.id AS user_id, sum(CASE WHEN p.kind = 'payment' THEN p.amount ELSE -p.amount END) AS net, count(*)::int AS entries\nFROM payments p LEFT JOIN users u ON u.id = p.posted_by WHERE p.tenant_id = @t AND p.campus_id = ANY(@cs) AND p.posting_date BETWEEN @f::date AND @to::date GROUP BY u.id, u.name ORDER BY u.name", args);
            byCashier = byCashierRows.Select(r => new CashierLine(r.cashier, r.user_id, Money.Of(r.net), r.entries))
                .ToList();
        }

        var trend = await TrendAsync(period, cs);

        Comparison? comparison = null;
        if (compare)
        {
            // Previous() decides the length and alignment of the earlier window. The comparison
            // figures use TotalsAsync, so they net exactly as the current totals do.
            var prev = period.Previous();
            var prevTotals = await TotalsAsync(prev, cs);

            // Nothing recorded before the previous window — distinguish that from TRULY EMPTY,
            // where a zero comparison would be indistinguishable from no comparison at all.
            var anyEarlier = await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM payments WHERE tenant_id = @t AND campus_id = ANY(@cs) AND posting_date <= @to::date)",
                new { t = db.Tenant, cs, to = prev.To.ToDateTime(TimeOnly.MinValue) });
            comparison = anyEarlier
                ? new Comparison(prev, prevTotals, null)
                : new Comparison(prev, null, "No collections were recorded before this period, so there is nothing to compare with.");
        }

        return new Summary(
            await MetaAsync("Fee collection", period, cs),
            new SummaryTotals(totals.Gross, totals.Refunds, totals.Reversals, totals.Net, totals.Receipts, deposits, totals.Net - deposits),
            byMethod, byHead, byCashier, trend, comparison,
            MetricDictionary.Pick("gross_collection", "refunds", "reversals", "net_collection"));
    }

    // One figure, named EXACTLY as the summary names it — header and total are one fact,
    // reproduced. The trend derives from its bucket sums, so the two cannot disagree.
    // Day buckets while the period is 62 days or fewer; calendar month beyond that, never an
    // arbitrary N‑point thinning. The bucket lands inside the same period, so the points sum to
    // exactly the period total.
    public record Totals(decimal Gross, decimal Refunds, decimal Reversals, decimal Net, int Receipts);
    public record SummaryTotals(decimal Gross, decimal Refunds, decimal
    Reversals, decimal Net, int Receipts, decimal DepositsReceived, decimal IncomeNet);
    public record Freshness(string Campus, string Source, string DataCurrentAsOf);
    public record Meta(string Title, string Scope, Period Period, string Units, string GeneratedAt,
        IReadOnlyDictionary<string, string> Filters, IReadOnlyList<Freshness> Freshness);
    public record MethodLine(string Method, string Label, decimal Gross, decimal Returned, decimal Net, int Receipts);
    public record HeadLine(string Head, string Kind, decimal Amount);
    public record CashierLine(string Cashier, Guid? UserId, decimal Net, int Entries);
    public record TrendPoint(DateOnly Bucket, decimal Net);
    public record Trend(string Unit, IReadOnlyList<TrendPoint> Points);
    public record Comparison(Period Period, Totals? Totals, string? Note);

    public async Task<Totals> TotalsAsync(Period period, Guid[]? campusIds = null)
    {
        // FILTER sums give null when nothing matches, so coalesce turns them into 0. An empty
        // period then yields zeros rather than null columns.
        var t = await db.FirstOrDefaultAsync<TotalsRow>(
            "SELECT coalesce(sum(p.amount) FILTER (WHERE p.kind = 'payment'), 0) AS gross,\n       coalesce(sum(p.amount) FILTER (WHERE p.kind = 'refund'), 0) AS refunds,\n       coalesce(sum(p.amount) FILTER (WHERE p.kind = 'reversal'), 0) AS reversals,\n       (count(*) FILTER (WHERE p.kind = 'payment'))::int AS receipts\nFROM payments p WHERE p.tenant_id = @t AND p.campus_id = ANY(@cs) AND p.posting_date BETWEEN @f::date AND @to::date",
            Range(period, campusIds ?? Here, db.Tenant));
        var gross = Money.Of(t.gross);
        var refunds = Money.Of(t.refunds);
        var reversals = Money.Of(t.reversals);
        // Net counts refunds and reversals against gross, and both are stored as positive amounts.
        // For example, gross 10,000, refunds 500 and reversals 1,200 give a net of 8,300. Receipts
        // counts payments only.
        return new Totals(gross, refunds, reversals, gross - refunds - reversals, t.receipts);
    }

    public async Task<Trend?> TrendAsync(Period period, Guid[]? campusIds = null)
    {
        // DayNumber difference is exclusive of the start day, so a period of one day gives 0 and a
        // two-day period gives 1. "62 or fewer" therefore means up to 63 calendar days are
        // bucketed by day.
        var days = period.To.DayNumber - period.From.DayNumber;
        // Returning null rather than one point lets callers treat a one-day period as having no
        // trend.
        if (days < 1) return null;                      // a single day has no trajectory
        var bucket = days > 62 ? "month" : "day";

        // The bucket name is one of two literals chosen above, never user input, which is why it
        // is interpolated into the SQL. date_trunc on a date returns a timestamp, so the result is
        // cast back to a date.
        var rows = await db.QueryAsync<BucketRow>(
            $"SELECT date_trunc('{bucket}', p.posting_date)::date AS bucket, sum(CASE WHEN p.kind = 'payment' THEN p.amount ELSE -p.amount END) AS net\nFROM payments p WHERE {InPeriod} GROUP BY 1 ORDER BY 1", Range(period, campusIds ?? Here, db.Tenant));
        return new Trend(bucket, rows.Select(r => new TrendPoint(DateOnly.FromDateTime(r.bucket), Money.Of(r.net))).ToList());
    }

    //
    // 2 — Receipt‑level search, with everything the receipt carries alongside.
    //

    public sealed record Filters(string? Method = null, string? Kind = null, Guid? Cashier = null, string? Q = null);

    public sealed record Entry(Guid Id, string ReceiptNo, string Kind, string Method, string MethodLabel,
        decimal Amount, decimal SignedAmount, DateOnly PostingDate, string PostedAt, string Student,
        string AdmissionNo, string? Cashier, string? Reference, string? OriginalReceipt, string? Reason);

    public sealed record Entries(Meta Meta, Paged<Entry> List, decimal Sum, int Count)
    {
        /// <summary>
        /// Rows is one page only and is left out of JSON because List already carries it.
        /// </summary>
        [JsonIgnore] public IReadOnlyList<Entry> Rows => List.Items;
    }

    public async Task<Entries> EntriesAsync(Period period, Filters? filters = null, PageRequest? request = null)
    {
        await new Authorizer(db).RequireAsync("reports.finance.counter");
        filters ??= new Filters();
        var cs = Here;

        var p = new DynamicParameters(new
        {
            t = db.Tenant, cs, f = period.From.ToDateTime(TimeOnly.MinValue),
            to = period.To.ToDateTime(TimeOnly.MinValue),
            m = Blank(filters.Method), k = Blank(filters.Kind), u = filters.Cashier
        });
        var search = ListSearch.Parse(filters.Q).Sql(p,
            new[] { "s.full_name", "s.full_name_ur", "p.payer_name", "p.reference" },
            new[] { "p.receipt_no", "s.admission_no" });

        // Each filter is skipped when its parameter is null. Blank turns whitespace-only method or
        // kind into null, so an empty box means "any".
        var from = EntryFrom +
            " AND (@m::text IS NULL OR p.method = @m) AND (@k::text IS NULL OR p.kind = @k) AND (@u::uuid IS NULL OR p.posted_by = @u) AND " + search;

        // The count and sum cover every filtered row across all pages, not just the page returned.
        // Sum uses the same sign rule as SignedAmount on each entry.
        var agg = await db.FirstOrDefaultAsync<(int c, decimal s)>(
            $"SELECT count(*)::int, coalesce(sum(CASE WHEN p.kind = 'payment' THEN p.amount ELSE -p.amount END), 0) {from}", p);

        // posted_at alone is not unique across sessions running in parallel on different
        // terminals. The receipt's own id breaks the tie, and the cursor carries both halves.
        var list = await Paging.KeysetAsync<EntryRow>(db, EntrySelect, from, "p.posted_at", "p.id", p,
            request ?? new PageRequest(), r => (new DateTimeOffset(DateTime.SpecifyKind(r.posted_at, DateTimeKind.Utc)), r.id));

        var applied = new Dictionary<string, string>();
        // Only the filters actually in force are echoed in the meta. This uses the same Blank rule
        // as the query, so the meta and the SQL cannot disagree. The text search is not listed.
        if (Blank(filters.Method) is { } method) applied["method"] = method;
        if (Blank(filters.Kind) is { } kind) applied["kind"] = kind;
        if (filters.Cashier is { } cashier) applied["cashier"] = cashier.ToString();

        var meta = await MetaAsync("Collection entries", period, cs, applied);
        return new Entries(meta, list.Map(ToEntry), Money.Of(agg.s), agg.c);
    }

    private static Entry ToEntry(EntryRow r) => new(r.id, r.receipt_no, r.kind, r.method, MethodLabel(r.method),
        Money.Of(r.amount), r.kind == "payment" ? Money.Of(r.amount) : -Money.Of(r.amount),
        DateOnly.FromDateTime(r.posting_date), Karachi(r.posted_at),
        r.student, r.admission_no, r.cashier, r.reference, r.original_receipt, r.reason);

    // The whole set, not one page — NEVER `List.Items`, which is one page.
    public async Task<List<Entry>> AllEntriesAsync(Period period)
    {
        await new Authorizer(db).RequireAsync("reports.finance.counter");
        // This is ordered by posting time and then receipt number for a stable export. It ignores
        // Filters, so it always returns every entry in the period.
        var rows = await db.QueryAsync<EntryRow>(
            "SELECT p.id, p.receipt_no, p.kind, p.method, p.amount, p.posting_date, p.posted_at, p.reference, p.reason,\ns.full_name AS student, s.admission_no, u.name AS cashier, orig.receipt_no AS original_receipt FROM payments p JOIN students s ON s.id = p.student_id LEFT JOIN users u ON u.id = p.posted_by LEFT JOIN payments orig ON orig.id = p.related_payment_id\nWHERE p.tenant_id = @t AND p.campus_id = ANY(@cs) AND p.posting_date BETWEEN @f::date AND @to::date ORDER BY p.posted_at, p.receipt_no", Range(period, Here, db.Tenant));
        return rows.Select(ToEntry).ToList();
    }

    //
    // 3 — Fees due and arrears. Three clearly separated figures, named as the catalogue names them.
    //

    public record Dues(Meta Meta, decimal FeesDue, decimal Concessions, int Charges,
        decimal PaidAgainstPeriodDues, double? CollectionRate, decimal CollectionRateDenominator,
        decimal OpeningOutstanding, decimal ClosingOutstanding, IReadOnlyDictionary<string, MetricDictionary.Metric> Metrics);

    public async Task<Dues> DuesAsync(Period period)
    {
        await new Authorizer(db).RequireAsync("reports.finance");
        var cs = Here;
        var args = Range(period, cs, db.Tenant);

        // Only active charges falling due inside the period are counted, net of concession. The
        // charge count includes fully concessed charges.
        var due = await db.FirstOrDefaultAsync<DueRow>(
            "SELECT coalesce(sum(amount - concession_amount), 0) AS due, coalesce(sum(concession_amount), 0) AS concessions, count(*)::int AS charges\nFROM fee_charges WHERE tenant_id = @t AND campus_id = ANY(@cs) AND status = 'active' AND due_on BETWEEN @f::date AND @to::date", args);

        // The period's OWN dues, met by what has been posted BY the end of the period. A payment
        // posted after the period does not appear here.
        var paid = Money.Of(await db.ScalarAsync<decimal>(
            "SELECT coalesce(sum(pa.amount), 0) FROM payment_allocations pa JOIN payments p ON p.id = pa.payment_id JOIN fee_charges fc ON fc.id = pa.fee_charge_id\nWHERE p.tenant_id = @t AND fc.campus_id = ANY(@cs) AND fc.status = 'active' AND fc.due_on BETWEEN @f::date AND @to::date AND p.posting_date <= @to::date", args));

        var dueAmount = Money.Of(due.due);
        // The rate is null when nothing fell due, rather than dividing by zero. The denominator is
        // returned so the percentage can be checked.
        return new Dues(await MetaAsync("Fees due and arrears", period, cs), dueAmount, Money.Of(due.concessions),
            due.charges, paid, dueAmount > 0 ? ReportMath.Pct(paid, dueAmount) : null, dueAmount,
            OpeningOutstanding: await OutstandingAtAsync(period.From.AddDays(-1), cs),
            ClosingOutstanding: await OutstandingAtAsync(period.To, cs),
            MetricDictionary.Pick("fees_due", "concessions", "collection_rate", "outstanding"));
    }

    // What the students of these campuses owed at a date — fees falling due UP TO that date,
    // less what had been applied BY then, signed: the figure can be NEGATIVE, and that is stated
    // rather than clamped. Used at both ends of a period.
    public async Task<decimal> OutstandingAtAsync(DateOnly date, Guid[]? campusIds = null)
    {
        var args = new { t = db.Tenant, cs = campusIds ?? Here, d = date.ToDateTime(TimeOnly.MinValue) };
        var due = await db.ScalarAsync<decimal>(
            "SELECT coalesce(sum(amount - concession_amount), 0) FROM fee_charges WHERE tenant_id = @t AND campus_id = ANY(@cs) AND status = 'active' AND due_on <= @d::date", args);
        // Paid amounts are limited to allocations against charges counted in "due" and posted by
        // the same date. Advances and unapplied money therefore never reduce the balance here.
        var paid = await db.ScalarAsync<decimal>(
            "SELECT coalesce(sum(pa.amount), 0) FROM payment_allocations pa JOIN payments p ON p.id = pa.payment_id JOIN fee_charges fc ON fc.id = pa.fee_charge_id\nWHERE p.tenant_id = @t AND fc.campus_id = ANY(@cs) AND fc.status = 'active' AND fc.due_on <= @d::date AND p.posting_date <= @d::date", args);
        return Money.Of(due) - Money.Of(paid);
    }

    //
    // Shared helpers.
    //

    private static object Range(Period p, Guid[] campuses, Guid tenant) =>
        new { t = tenant, cs = campuses, f = p.From.ToDateTime(TimeOnly.MinValue), to = p.To.ToDateTime(TimeOnly.MinValue) };

    public async Task<Meta> MetaAsync(string title, Period period, Guid[]? campusIds = null,
        IReadOnlyDictionary<string, string>? filters = null)
    {
        var ids = campusIds ?? Here;
        // Names repeat on every figure, so they are cached.
        var rows = await ReadCache.GetAsync(db, "campus_names|" + string.Join(",", ids),
            async () => (await db.QueryAsync<CampusRow>(
                    "SELECT id, name, code FROM campuses WHERE id = ANY(@ids) ORDER BY code", new { ids })).ToList());
        return new Meta(title,
            string.Join(", ", rows.Select(c => c.name)), period, "PKR",
            Clock.KarachiNow().ToString("dd/MM/yyyy hh:mm tt", En),
            filters ?? new Dictionary<string, string>(),
            rows.Select(c => new Freshness(c.name, "campus ledger (live)", "now")).ToList());
    }

    public static string MethodLabel(string method) => CashierService.MethodLabel(method);

    private static string Karachi(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Clock.Karachi)
            .ToString("dd/MM/yyyy hh:mm tt", En);

    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v;

    private sealed class MethodRow { public string method { get; set; } = ""; public decimal gross { get; set; } public decimal returned { get; set; } public decimal net { get; set; } public int receipts { get; set; } }
    private sealed record HeadRow(string head, string kind, decimal amount);
    private sealed class CashierRow { public string cashier { get; set; } = ""; public Guid? user_id { get; set; } public decimal net { get; set; } public int entries { get; set; } }
    private sealed class BucketRow { public DateTime bucket { get; set; } public decimal net { get; set; } }
    private sealed class TotalsRow { public decimal gross { get; set; } public decimal refunds { get; set; } public decimal reversals { get; set; } public int receipts { get; set; } }
    private sealed class EntryRow
    {
        public Guid id { get; set; }
        public string receipt_no { get; set; } = ""; public string kind { get; set; } = ""; public string method { get; set; } = "";
        public decimal amount { get; set; }
        public DateTime posting_date { get; set; }
        public DateTime posted_at { get; set; }
        public string? reference { get; set; }
        public string? reason { get; set; }
        public string? cashier { get; set; }
        public string? original_receipt { get; set; }
        public string student { get; set; } = "";
        public string admission_no { get; set; } = "";
    }
    private sealed class DueRow { public decimal due { get; set; } public decimal concessions { get; set; } public int charges { get; set; } }
    private sealed record CampusRow(Guid id, string name, string code);
}
