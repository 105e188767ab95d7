using System.Text.Json;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Fees;

/// <summary>
/// The counter cashier's cash drawer: open a drawer with
/// a counted opening float, take payments in cash (a cash receipt), and close it at the
/// end of the shift with a counted total. Close reconciles the drawer: expected cash = opening + cash
/// payments − cash refunds and reversals; a difference needs a note before it’s accepted.
/// </summary>
public sealed class CashierService
{
    private readonly CampusSession db;
    public CashierService(CampusSession db) { this.db = db; }

    public sealed class Session
    {
        public Guid id { get; set; }
        public Guid campus_id { get; set; }
        public Guid user_id { get; set; }
        public string status { get; set; } = "";
        public DateTime opened_at { get; set; }
        public decimal opening_float { get; set; }
        public DateTime? closed_at { get; set; }
        public decimal? expected_cash { get; set; }
        public decimal? counted_cash { get; set; }
        public decimal? difference { get; set; }
        public Guid? handed_over_to { get; set; }
        public string? notes { get; set; }
    }

    /// <summary>The user's open drawer, if they have one. Pass a user to see a colleague's (a handover read).</summary>
    public Task<Session?> CurrentAsync(Guid? userId = null) => db.FirstOrDefaultAsync<Session>(
        "SELECT * FROM cashier_sessions WHERE campus_id = @c AND user_id = @u AND status = 'open' LIMIT 1",
        new { c = db.Campus, u = userId ?? db.UserId });

    /// <summary>The user's last closed drawer — the one Print Daily Report reprints.</summary>
    public Task<Session?> LastClosedAsync() => db.FirstOrDefaultAsync<Session>(
        "SELECT * FROM cashier_sessions WHERE campus_id = @c AND user_id = @u AND status = 'closed' "
        + "ORDER BY closed_at DESC LIMIT 1", new { c = db.Campus, u = db.UserId });

    /// <summary>
    /// The colleagues a closing drawer can be handed over to: staff who may approve fees,
    /// sorted by name. Never the cashier themselves; handing a drawer to yourself reconciles nothing.
    /// </summary>
    public async Task<IReadOnlyList<(Guid Id, string Name)>> HandoverAsync() =>
        (await db.QueryAsync<(Guid Id, string Name)>(@"SELECT DISTINCT u.id, u.name FROM role_assignments ra JOIN role_permissions rp ON rp.role_id = ra.role_id JOIN users u ON u.id = ra.user_id
 WHERE rp.permission = @p AND u.id <> @u ORDER BY u.name",
            new { p = "fees.approve", u = db.UserId })).ToList();

    /// <summary>Open a drawer with the float counted out.</summary>
    public async Task<Session> OpenAsync(decimal openingFloat)
    {
        await new Authorizer(db).RequireAsync("fees.collect");

        // Only one open drawer per user per campus; CurrentAsync checks the caller's own.
        if (await CurrentAsync() is not null)
            throw new DomainError("drawer_open", "Your cash drawer is already open. Close it before opening a new one.", 422);
        // A zero float is allowed; only negatives are refused.
        if (openingFloat < 0)
            throw new DomainError("invalid_amount", "The opening float cannot be negative.", 422);

        // Creating the row, the outbox entry and the audit record share one transaction, so a
        // failed audit leaves no half-opened drawer.
        return await db.InTransactionAsync(async () =>
        {
            var id = await CreateAsync(openingFloat);
            await new Audit(db).RecordAsync("cashier.opened", "cashier_session", id, null, new { opening = Money.Text(openingFloat) });
            return (await db.FirstOrDefaultAsync<Session>("SELECT * FROM cashier_sessions WHERE id = @id", new { id }))!;
        });
    }

    internal async Task<Guid> CreateAsync(decimal openingFloat)
    {
        // Opening float is normalised through Money.Of before storage; status is left to the
        // table's default, which the open-drawer queries expect to be 'open'.
        var id = await db.ScalarAsync<Guid>(
            @"INSERT INTO cashier_sessions (tenant_id, campus_id, user_id, opened_at, opening_float, created_at, updated_at)
VALUES (@t, @c, @u, @at, @f, now(), now()) RETURNING id",
            new { t = db.Tenant, c = db.Campus, u = db.UserId, at = Clock.UtcNow, f = Money.Of(openingFloat) });
        // The outbox upsert queues the new row for sync; it runs inside the caller's transaction
        // when called from OpenAsync.
        await new Outbox(db).UpsertAsync("cashier_sessions", id);
        return id;
    }

    /// <summary>Expected cash and the totals by kind for a drawer. Refunds count against it — pulling cash out of
    /// the drawer is taking cash out, whether or not a receipt leaves the till.</summary>
    public async Task<Summary> SummaryAsync(Session s)
    {
        var rows = (await db.QueryAsync<KindTotal>(
            @"SELECT kind, count(*)::int AS n, sum(amount) AS total FROM payments WHERE cashier_session_id = @id GROUP BY kind",
            new { id = s.id })).ToDictionary(r => r.kind);

        var cashIn  = rows.GetValueOrDefault("payment")?.total ?? 0;
        // A refund takes cash out of the drawer; so takes a cash-taken reversal — the money left the till either way.
        var cashOut = (rows.GetValueOrDefault("refund")?.total ?? 0) + (rows.GetValueOrDefault("reversal")?.total ?? 0);
        // With no rows at all, every kind total falls back to zero and expected equals the opening
        // float.
        var expected = s.opening_float + cashIn - cashOut;

        // Everything else the counter took in this shift — challans, transfers, cheques, payment links. A
        // drawer is reconciled in cash; the rest lands in the bank on its own.
        // Only money posted *at the counter* counts: a parent's own link to a child's fee is a payment
        // too, but it wasn't taken at this cashier's desk and shouldn't be reconciled here.
        var to = s.closed_at ?? Clock.UtcNow.UtcDateTime;
        // Non-cash totals are matched by who posted them and the shift's time window, not by
        // drawer id, because only cash payments carry the session; the bounds are marked UTC so
        // the comparison isn't shifted by local time.
        var nonCash = (await db.QueryAsync<MethodNet>(
            @"SELECT method, sum(CASE WHEN kind = 'payment' THEN amount ELSE -amount END) AS net, count(*)::int AS n FROM payments
WHERE campus_id = @c AND posted_by = @u AND method <> 'cash' AND posted_at BETWEEN @from AND @until GROUP BY method",
            new { c = s.campus_id, u = s.user_id, from = DateTime.SpecifyKind(s.opened_at, DateTimeKind.Utc), until = DateTime.SpecifyKind(to, DateTimeKind.Utc) }))
            .Select(r => new NonCash(MethodLabel(r.method), r.net, r.n)).ToList();

        // The cashier and the handover colleague may be the same id or the colleague may be null;
        // Distinct and OfType keep the name lookup to real, unique ids, and an empty list skips
        // the query.
        var ids = new[] { (Guid?)s.user_id, s.handed_over_to }.OfType<Guid>().Distinct().ToArray();
        var names = ids.Length == 0 ? new Dictionary<Guid, string>() : (await db.QueryAsync<(Guid id, string name)>(
            "SELECT id, name FROM users WHERE id = ANY(@ids)", new { ids })).ToDictionary(r => r.id, r => r.name);
        string? Who(Guid? id) => id is { } g && names.TryGetValue(g, out var n) ? n : null;

        // A closed drawer reports its stored expected cash, not today's recomputation, so later
        // changes to its payments don't rewrite a signed-off reconciliation.
        return new Summary(s.id, s.status, Who(s.user_id), s.opened_at, s.closed_at, s.opening_float,
            rows.GetValueOrDefault("payment")?.n ?? 0, cashIn,
            (rows.GetValueOrDefault("refund")?.n ?? 0) + (rows.GetValueOrDefault("reversal")?.n ?? 0),
            cashOut, s.status == "closed" ? s.expected_cash.GetValueOrDefault() : expected,
            s.counted_cash, s.difference, Who(s.handed_over_to), s.notes, nonCash);
    }

    /// <summary>What the UI labels a shift's non-cash payments as — for the reprint.</summary>
    public static string MethodLabel(string method) => method switch
    {
        "cash"          => "Cash",
        "bank_challan"  => "Bank challan",
        "bank_transfer" => "Bank transfer",
        "cheque"        => "Cheque",
        "online"        => "Online",
        _               => method,
    };

    /// <summary>
    /// Close a drawer. <paramref name="counted"/> is what is there now. A difference is only allowed with a
    /// note; whoever closes it is on the record as signing it off, which is the audit trail for shrinkage.
    /// </summary>
    public async Task<Summary> CloseAsync(decimal counted, Guid? handedOverTo = null, string? notes = null,
        IReadOnlyDictionary<int, int>? denominations = null)
    {
        await new Authorizer(db).RequireAsync("cashier.close");

        // Counted is normalised through Money.Of before the checks, so the denomination sum and
        // the stored difference are compared against the same rounded figure.
        counted = Money.Of(counted);
        if (counted < 0)
            throw new DomainError("invalid_amount", "Counted cash cannot be negative.", 422);

        // The cashier may have counted notes and coins instead: their sum must
        // agree with the total they typed, or the count means nothing.
        if (denominations is { Count: > 0 })
        {
            // Negative counts are treated as zero, and each key is a face value, so { 1000: 3,
            // 500: 2, 10: 5 } sums to 4,050 and must equal the counted total exactly.
            var sum = denominations.Sum(d => (decimal)d.Key * Math.Max(0, d.Value));
            if (sum != counted)
                throw DomainError.Of("denominations_mismatch", "The notes and coins counted add up to :sum, not :counted.",
                    ("sum", Money.Format(sum, true)), ("counted", Money.Format(counted, true)));
        }

        return await db.InTransactionAsync(async () =>
        {
            // FOR UPDATE locks the open row for the rest of the transaction, so two closes of the
            // same drawer can't both read it as open and both write a reconciliation.
            var s = await db.FirstOrDefaultAsync<Session>(
                        "SELECT * FROM cashier_sessions WHERE campus_id = @c AND user_id = @u AND status = 'open' FOR UPDATE",
                        new { c = db.Campus, u = db.UserId })
                    ?? throw new DomainError("no_open_drawer", "You have no open cash drawer to close.", 422);

            // Expected comes from SummaryAsync on the still-open row, so it is opening float +
            // cash payments − refunds − reversals as of now; e.g. float 5,000, payments 42,000,
            // one refund 1,500 gives 45,500, and counting 45,000 makes difference −500 (short).
            var expected = (await SummaryAsync(s)).Expected;
            var difference = counted - expected;

            // A zero difference closes without a note; any nonzero one, over or short, is refused
            // until a non-blank note is given.
            if (difference != 0 && string.IsNullOrWhiteSpace(notes))
                throw new DomainError("reason_required",
                    $"The drawer is {(difference > 0 ? "over" : "short")} by {Money.Format(Math.Abs(difference), true)}. Add a note explaining the difference.", 422);

            // The stored note appends the denomination breakdown as JSON after the cashier's text;
            // Trim drops the leading newline when no note was typed. The audit entry gets only the
            // cashier's own notes.
            var note = (notes
                        + (denominations is { Count: > 0 }
                            ? "\nDenominations: " + JsonSerializer.Serialize(
                                denominations.ToDictionary(d => d.Key.ToString(), d => d.Value))
                            : "")).Trim();

            await db.ExecuteAsync(
                @"UPDATE cashier_sessions SET closed_at = @at, expected_cash = @e, counted_cash = @c, difference = @d, handed_over_to = @h, notes = @n, status = 'closed', updated_at = now()
WHERE id = @id",
                new { at = Clock.UtcNow, e = expected, c = counted, d = difference, h = handedOverTo, n = note, id = s.id });

            await new Outbox(db).UpsertAsync("cashier_sessions", s.id);
            await new Audit(db).RecordAsync("cashier.closed", "cashier_session", s.id, notes,
                new { expected = Money.Text(expected), counted = Money.Text(counted), difference = Money.Text(difference) });

            // The row is reread after the update so the returned summary shows the frozen
            // expected, counted and difference values rather than recomputed ones.
            s = await db.FirstOrDefaultAsync<Session>("SELECT * FROM cashier_sessions WHERE id = @id", new { id = s.id })!;
            return await SummaryAsync(s!);
        });
    }

    /// <summary>Drawers over a date range, newest first — for the finance officer’s counter/cash report.</summary>
    public async Task<List<Summary>> ReportAsync(DateOnly from, DateOnly to)
    {
        await new Authorizer(db).RequireAsync("reports.finance.counter");

        // A shift's day is the day it was opened, read in the campus's own time.
        var sessions = await db.QueryAsync<Session>(
            @"SELECT * FROM cashier_sessions WHERE campus_id = @c AND (opened_at AT TIME ZONE 'Asia/Karachi')::date BETWEEN @f AND @t ORDER BY opened_at DESC",
            new { c = db.Campus, f = from.ToDateTime(TimeOnly.MinValue), t = to.ToDateTime(TimeOnly.MinValue) });

        var list = new List<Summary>();
        // Summaries are built one session at a time, each running its own queries, so a long date
        // range costs several round trips per drawer.
        foreach (var s in sessions) list.Add(await SummaryAsync(s));
        return list;
    }

    /// <summary>
    /// <paramref name="Status"/> is "open" or "closed". For a closed shift every expected/difference field
    /// is stored (the drawer froze them); for an open one they’re projections off the current expected cash.
    /// </summary>
    public sealed record Summary(Guid Id, string Status, string? Cashier, DateTime OpenedAt, DateTime? ClosedAt,
        decimal OpeningFloat, int CashReceipts, decimal CashIn, int CashRefunds, decimal CashOut,
        decimal Expected, decimal? Counted, decimal? Difference, string? HandedOverTo, string? Notes,
        IReadOnlyList<NonCash> NonCash);

    /// <summary>What the counter took in over the shift on a method the drawer doesn’t count — the money that
    /// lands in the bank on its own, reconciled against the statement instead.</summary>
    public sealed record NonCash(string Method, decimal Net, int Entries);

    private sealed record KindTotal(string kind, int n, decimal total);
    // Anything that isn't a payment counts against the method, so Net is the money the counter actually
    // kept on it — not just what went in.
    private sealed record MethodNet(string method, decimal net, int n);
}
