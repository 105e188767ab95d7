using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Fees;

/// <summary>
/// Reading what the online portals have sent: the "Online payments" monitor, and taking in the ones
/// that have been paid.
///
/// Two deliberate rules:
///   - a paid intent can never become a receipt twice: once an intent carries its payment, settling it
///     again hands back the existing receipt number;
///   - posting is never retried silently: the office sees what was taken, and the ones that fail on a
///     rule stay where they are with the rule in plain words.
/// </summary>
public sealed class OnlinePayments
{
    private readonly CampusSession db;
    public OnlinePayments(CampusSession db) => this.db = db;

    /// <summary>Every online attempt at this campus over the given days, newest first.</summary>
    public async Task<IReadOnlyList<IntentRow>> RecentAsync(int days = 30)
        => (await PageAsync(days, null, PageRequest.All)).List.Items;

    /// <summary>
    /// The attempts, plus the campus-wide counts over the whole window — the list search runs inside,
    /// the totals do not, so a search names rows, never money.
    /// </summary>
    public async Task<Page> PageAsync(int days, string? q, PageRequest request)
    {
        await new Authorizer(db).RequireAsync("fees.view");
        var campus = db.Campus;
        var args = new
        {
            c = campus,
            since = Clock.UtcNow.AddDays(-Math.Clamp(days, 1, 366)).UtcDateTime
        };
        var t = await db.FirstOrDefaultAsync<(decimal Received, int Paid, int Waiting, int Declined)>(
            """
            SELECT coalesce(sum(i.amount) FILTER (WHERE i.status = 'paid'), 0), count(*) FILTER (WHERE i.status = 'paid')::int,
                   count(*) FILTER (WHERE i.status = 'paid' AND i.payment_id IS NULL)::int, count(*) FILTER (WHERE i.status IN ('failed', 'expired'))::int
            FROM payment_intents i WHERE i.campus_id = @c AND i.created_at >= @since
            """, args);

        var p = new DynamicParameters(args);
        var list = await Paging.OffsetAsync<IntentRow>(db,
            """
            i.id, i.campus_id, i.student_id, i.provider, i.txn_ref, i.amount, i.whole_family, i.status, i.provider_txn, i.response_code, i.response_message,
            i.created_by, i.paid_at, i.expires_at, i.payment_id, i.receipt_no, i.created_at, i.updated_at, s.full_name, s.admission_no, u.name AS parent
            """,
            $"""
            FROM payment_intents i JOIN students s ON s.id = i.student_id LEFT JOIN users u ON u.id = i.created_by
            WHERE i.campus_id = @c AND i.created_at >= @since AND {ListSearch.Parse(q).Sql(p, ["s.full_name", "s.full_name_ur", "u.name"],
                ["i.txn_ref", "i.provider_txn", "i.receipt_no", "s.admission_no"])}
            """,
            "i.created_at DESC, i.id DESC", p, request);
        return new Page(list, new Totals(Money.Of(t.Received), t.Paid, t.Waiting, t.Declined));
    }

    /// <summary>One attempt row.</summary>
    public sealed class IntentRow
    {
        public Guid id { get; set; }
        public Guid campus_id { get; set; }
        public Guid student_id { get; set; }
        public string provider { get; set; } = "";
        public string txn_ref { get; set; } = "";
        public decimal amount { get; set; }
        public bool whole_family { get; set; }
        public string status { get; set; } = "";
        public string? provider_txn { get; set; }
        public string? response_code { get; set; }
        public string? response_message { get; set; }
        public Guid created_by { get; set; }
        public DateTime? paid_at { get; set; }
        public DateTime expires_at { get; set; }
        public Guid? payment_id { get; set; }
        public string? receipt_no { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
        public string? parent { get; set; }
    }

    /// <summary>Campus-wide figures over the whole window — not of the visible page.</summary>
    public sealed record Totals(decimal Received, int Paid, int Waiting, int Declined);

    /// <summary>Display names of the online providers, by the key stored on an intent.</summary>
    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>
    {
        ["jazzcash"] = "JazzCash",
        ["easypaisa"] = "Easypaisa",
        ["sandbox"] = "Test gateway"
    };

    /// <summary>A page of attempts and the campus's own numbers, computed over the same window regardless of search.</summary>
    public sealed record Page(Paged<IntentRow> List, Totals Totals);

    /// <summary>
    /// A paid attempt handed over for taking in. It is copied as it comes — same instant, same
    /// whole-family choice, same status record — then settles through <see cref="SettleAsync"/>; an
    /// intent that already has its receipt counts as done. One for another campus, not paid, without
    /// an amount, of an unknown provider or for a student outside this tenant is skipped.
    /// </summary>
    public sealed record PaidIntent(
        Guid Id, Guid CampusId, Guid StudentId, string Provider, string TxnRef, decimal Amount, bool WholeFamily,
        string Status, string? ProviderTxn, string? ResponseCode, string? ResponseMessage, Guid CreatedBy,
        DateTimeOffset? PaidAt, DateTimeOffset ExpiresAt, DateTimeOffset? CreatedAt = null, DateTimeOffset? UpdatedAt = null);

    public sealed record Taken(int Copied, int Receipts, IReadOnlyList<string> Errors);

    /// <summary>Copy straight-across intents, then settle every paid one that still awaits a receipt.</summary>
    public async Task<Taken> TakePaidAsync(IEnumerable<PaidIntent> intents)
    {
        var campus = db.Campus;
        var copied = 0;
        var list = intents.Take(1000).ToList();
        await db.InTransactionAsync(async () =>
        {
            foreach (var i in list)
            {
                if (i.CampusId != campus || i.Status != "paid" || i.PaidAt is null || i.Amount <= 0
                    || !Labels.ContainsKey(i.Provider)
                    || !await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM students WHERE id = @id AND tenant_id = @t)",
                        new { id = i.StudentId, t = db.Tenant }))
                    continue;

                copied += await db.ExecuteAsync(
                    """
                    INSERT INTO payment_intents (id, tenant_id, campus_id, student_id, provider, txn_ref, amount, whole_family, status, provider_txn, response_code,
                                                 response_message, created_by, paid_at, expires_at, created_at, updated_at)
                    VALUES (@id, @t, @c, @s, @p, @ref, @a, @wf, 'paid', @ptxn, @code, @msg, @by, @paid, @exp, @at, @up)
                    ON CONFLICT DO NOTHING
                    """,
                    new
                    {
                        id = i.Id,
                        t = db.Tenant,
                        c = campus,
                        s = i.StudentId,
                        p = i.Provider,
                        @ref = i.TxnRef,
                        a = Money.Of(i.Amount),
                        wf = i.WholeFamily,
                        ptxn = i.ProviderTxn,
                        code = i.ResponseCode,
                        msg = i.ResponseMessage,
                        by = i.CreatedBy,
                        paid = i.PaidAt!.Value.UtcDateTime,
                        exp = i.ExpiresAt.UtcDateTime,
                        at = (i.CreatedAt ?? Clock.UtcNow).UtcDateTime,
                        up = (i.UpdatedAt ?? Clock.UtcNow).UtcDateTime
                    });
            }
        });

        var receipts = 0;
        var errors = new List<string>();
        foreach (var i in list)
        {
            try { if (await SettleAsync(i.Id) is not null) receipts++; }
            catch (DomainError e) { errors.Add(i.TxnRef + ": " + e.Message); }
        }
        return new Taken(copied, receipts, errors);
    }

    /// <summary>Settle the paid intents that still have no receipt.</summary>
    public async Task<Taken> SettleWaitingAsync()
    {
        await new Authorizer(db).RequireAsync("fees.collect");
        var ids = (await db.QueryAsync<(Guid Id, string TxnRef)>(
            "SELECT id, txn_ref FROM payment_intents WHERE campus_id = @c AND status = 'paid' AND payment_id IS NULL ORDER BY paid_at LIMIT 500",
            new { c = db.Campus }));
        var receipts = 0;
        var errors = new List<string>();
        foreach (var i in ids)
        {
            try { if (await SettleAsync(i.Id) is not null) receipts++; }
            catch (DomainError e) { errors.Add(i.TxnRef + ": " + e.Message); }
        }
        return new Taken(0, receipts, errors);
    }

    /// <summary>
    /// Post one confirmed attempt through the normal payment service, record the receipt number
    /// against the intent, and hand back the receipt number.
    ///
    /// Returns null when the intent is not found at this campus or is not paid; an intent that is
    /// already settled hands back its existing receipt number.
    /// </summary>
    public async Task<string?> SettleAsync(Guid intentId)
    {
        var intent = await db.FirstOrDefaultAsync<IntentRow>("SELECT * FROM payment_intents WHERE id = @id AND campus_id = @c", new { id = intentId, c = db.Campus });
        if (intent is null || intent.status != "paid") return null;
        if (intent.payment_id is Guid already)
            return intent.receipt_no; // idempotent: the same paying asked twice

        var was = db.UserId;
        var parent = await db.ScalarAsync<string?>("SELECT name FROM users WHERE id = @id", new { id = intent.created_by });
        var memo = Labels[intent.provider] + " " + (intent.provider_txn ?? intent.txn_ref);
        await db.SetContextAsync(db.TenantId, db.CampusId, intent.created_by);
        try
        {
            PostedPayment posted = await new PaymentService(db).PostVerifiedOnlineAsync(
                new PostPayment(intent.id, intent.student_id, Money.Of(intent.amount), "online", intent.whole_family, null, null, memo.Length > 60 ? memo[..60] : memo, parent));

            await db.InTransactionAsync(() => db.ExecuteAsync(
                "UPDATE payment_intents SET payment_id = @p, receipt_no = @r, updated_at = now() WHERE id = @id AND payment_id IS NULL",
                new { id = intent.id, p = posted.Payment.id, r = posted.Payment.receipt_no }));

            return posted.Payment.receipt_no;
        }
        finally
        {
            await db.SetContextAsync(db.TenantId, db.CampusId, was);
        }
    }
}
