using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using DraraRix.Core.Sync;
using Dapper;

namespace DraraRix.Core.Fees;

/// <summary>
/// <para>Refunds and reversals — the exact reverse of posting, built on the same principles.</para>
///
/// <para><b>Nothing is edited.</b> A refund adds a new payment row, related to the original, with
/// negative allocations; a reversal cancels what is left of one back to zero the same way. The
/// original receipt and its document stay exactly as they were.</para>
///
/// <para>The return, together with what was already returned on that receipt, cannot be more than
/// the receipt. A reversal must cancel the whole remaining amount. Money returned on a cash receipt
/// goes through the user's open cashier drawer, which is opened if there is none.</para>
/// </summary>
public sealed class RefundService
{
    private readonly CampusSession db;
    public RefundService(CampusSession db) => this.db = db;

    public async Task<PostedPayment> RefundAsync(
        Guid paymentId, decimal amount, string? reason, Guid idempotencyKey,
        string kind = "refund", Guid? approvedBy = null)
    {
        // FOR UPDATE locks the original receipt, so two returns against it run one after the other
        // and the sum of earlier returns below cannot go stale between the check and the insert.
        var original = await db.FirstOrDefaultAsync<PaymentRow>(
            "SELECT * FROM payments WHERE id = @id AND campus_id = @c FOR UPDATE", new { id = paymentId, c = db.Campus });
        if (original is null) throw new DomainError("payment_not_found", "That receipt was not found on this campus.", 404);
        if (original.kind != "payment") throw new DomainError("not_a_payment", "Only a payment can be refunded or reversed.", 422);

        var already = await db.ScalarAsync<decimal>(
            "SELECT coalesce(sum(amount), 0) FROM payments WHERE related_payment_id = @id", new { id = original.id });
        // For example, a receipt of 500 with 200 already returned leaves 300 that can still be
        // returned.
        var refundable = original.amount - already;
        if (amount > refundable) throw DomainError.Of("exceeds_refundable",
            "Only :amount of this receipt can still be returned.", ("amount", Money.Format(refundable)));
        // A reversal cancels the WHOLE of what is left, not part of it. If you want to give part of it
        // back, that is a refund, which carries its own kind.
        if (kind == "reversal" && amount != refundable)
            throw new DomainError("partial_reversal", "A reversal cancels the whole remaining amount. Use a refund for part of it.", 422);

        // Only cash returns go through a drawer. Other methods leave cashier_session_id null.
        Guid? cashierSession = original.method == "cash" ? await DrawerAsync(original.campus_id) : null;
        var no = await new NumberSeries(db).NextAsync("refund");
        var now = DraraRix.Core.Clock.UtcNow;
        Guid id = await db.ScalarAsync<Guid>(@"INSERT INTO payments (tenant_id, campus_id, family_id, student_id, related_payment_id, cashier_session_id, receipt_no, idempotency_key, kind, method,
                      amount, posting_date, posted_at, posted_by, approved_by, reason)
VALUES (@t, @c, @f, @s, @rel, @cs, @no, @k, @kind, @m, @a, @pd, @at, @u, @ap, @r) RETURNING id", new
        {
            t = db.Tenant, c = original.campus_id, f = original.family_id, s = original.student_id, rel = original.id, cs = cashierSession,
            no, k = idempotencyKey, kind, m = original.method, a = amount, pd = Clock.Today().ToDateTime(TimeOnly.MinValue), at = now, u = db.UserId, ap = approvedBy, r = reason,
        });

        // This nets each allocation line of the original against the negative lines of every
        // earlier return on it, so only what is still held is available to release.
        var nets = (await db.QueryAsync<Net>(
            "SELECT pa.student_id, pa.fee_charge_id, pa.fee_head_id, pa.kind, sum(pa.amount) AS amount, min(pa.id::text) AS first_id\n" +
            "FROM payment_allocations pa JOIN payments p ON p.id = pa.payment_id\n" +
            "WHERE p.id = @o OR p.related_payment_id = @o\n" +
            "GROUP BY pa.student_id, pa.fee_charge_id, pa.fee_head_id, pa.kind", new { o = original.id })).ToList();

        // Advance lines are released before those on fee charges. Within each group, lines go in
        // descending order of first_id, compared ordinally.
        var orderedNets = nets.OrderByDescending(r => r.kind == "advance" ? 1 : 0).ThenByDescending(r => r.first_id, StringComparer.Ordinal).ToList();
        decimal remaining = amount;
        foreach (var r in orderedNets) {
            // Stop once the full amount has been placed, so no line is released beyond it.
            if (remaining <= 0) break;
            // A line is released up to its net balance. For example, a return of 150 against lines
            // of 100 and 80 releases 100, then 50.
            decimal release = Math.Min(r.amount, remaining);
            // A line that earlier returns have already brought to zero is skipped.
            if (release <= 0) continue;
            await db.ExecuteAsync(@"INSERT INTO payment_allocations (tenant_id, payment_id, student_id, fee_charge_id, fee_head_id, amount, kind)
VALUES (@t, @p, @s, @fc, @fh, @a, @k)", new {
                t = db.Tenant, p = id, s = r.student_id, fc = r.fee_charge_id, fh = r.fee_head_id, a = -release, k = r.kind,
            });
            remaining -= release;
        }

        var posting = new PaymentService(db);
        var row = await db.FirstOrDefaultAsync<PaymentRow>("SELECT * FROM payments WHERE id = @id", new { id });
        // A return writes its own receipt document.
        var studentIds = (await db.QueryAsync<Guid>(
            "SELECT DISTINCT student_id FROM payment_allocations WHERE payment_id = @p", new { p = id })).ToList();
        var receiptFrozen = await new Snapshots(db).FreezeAsync(
            "refund_receipt", "payment", id, await posting.ReceiptDataAsync(row!, studentIds));
        var outbox = new Outbox(db);
        // A return is published under the same event name as a posting. The payload is built from
        // the new row and its negative allocations.
        await outbox.RecordAsync("payment.posted", "payment", id, await posting.PaymentEventAsync(id));

        // A return is something a reader has to find, so it goes to the audit trail with the receipt
        // it was taken from, its value and who decided it.
        await new Audit(db).RecordAsync($"payment.{kind}", "payment", id, reason,
            new { of = original.receipt_no, value = Money.Text(amount), decided_by = approvedBy });
        return new PostedPayment(row!, receiptFrozen.Id);
    }

    /// <summary>A drawer for someone who signed in without one. Otherwise a refund would be refused on a
    /// day the same person could already take money.</summary>
    private async Task<Guid> DrawerAsync(Guid campus)
    {
        if (db.UserId is null) throw new DomainError("no_user", "Sign in to refund cash.", 401);
        var open = await db.ScalarAsync<Guid?>(
            "SELECT id FROM cashier_sessions WHERE campus_id = @c AND user_id = @u AND status = 'open' LIMIT 1",
            new { c = campus, u = db.UserId });
        // A drawer opened here starts with an opening amount of zero.
        return open ?? await new CashierService(db).CreateAsync(0m);
    }

    /// <summary>
    /// first_id is the lowest allocation id in the group as text. It is used only to order the
    /// lines.
    /// </summary>
    private sealed record Net(Guid student_id, Guid? fee_charge_id, Guid? fee_head_id, string kind, decimal amount, string first_id);

}
