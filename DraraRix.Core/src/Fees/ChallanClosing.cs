using Dapper;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Fees;

/// <summary>
/// Ends a challan without discarding its payment history. Every closure is
/// outbox-recorded so a replica's copy of the same ledger closes the same way.
///
/// A challan is closed by rewriting its status, never by editing its lines — so the
/// amounts a parent already bought remain on the statement and on the receipt.
/// </summary>
public sealed class ChallanClosing(CampusSession db)
{
    /// <summary>
    /// Challans still OPEN that carry any of the given charges, closed as
    /// superseded with a pointer at whatever replaces them. Returns
    /// their challan numbers so the caller can name them in its response — the
    /// operator should be told that an older challan went away, not discover it.
    /// </summary>
    public async Task<List<string>> SupersedeCoveringAsync(
        IReadOnlyCollection<Guid> chargeIds, string reason, Guid? exceptChallanId = null, Guid? replacedBy = null)
    {
        // With no charges there is nothing to match, so the query is skipped and an empty list
        // comes back.
        if (chargeIds.Count == 0) return [];
        // FOR UPDATE locks the matched challans, so a concurrent supersede waits here rather than
        // closing the same rows alongside this one.
        var open = (await db.QueryAsync<Open>("""
            SELECT ch.id, ch.challan_no FROM challans ch
            WHERE ch.status = 'issued' AND (@except::uuid IS NULL OR ch.id <> @except)
              AND EXISTS (SELECT 1 FROM challan_lines cl WHERE cl.challan_id = ch.id AND cl.fee_charge_id = ANY(@ids))
            FOR UPDATE
            """, new { except = exceptChallanId, ids = chargeIds.ToArray() })).ToList();

        foreach (var c in open)
            await CloseAsync(c.id, "superseded", reason, replacedBy);
        return open.Select(o => o.challan_no).ToList();
    }

    /// <summary>
    /// Closes one open challan — the single place a challan leaves the `issued`
    /// state, so the bookkeeping, the outbox record and the audit trail cannot
    /// drift apart. `false` if it was not open (closed by a concurrent call).
    /// </summary>
    public async Task<bool> CloseAsync(Guid challanId, string status, string reason, Guid? replacedBy = null)
    {
        // The stored and replicated reason is capped at 500 characters; a 620-character reason
        // keeps its first 500.
        var reasonClipped = reason.Length > 500 ? reason[..500] : reason;
        // One timestamp serves closed_at, updated_at and the outbox closedAt, so all three agree
        // exactly.
        var now = Clock.UtcNow;

        var n = await db.ExecuteAsync("""
            UPDATE challans SET status = @s, closed_reason = @r, closed_at = @now, replaced_by = @rb, updated_at = @now
            WHERE id = @id AND status = 'issued'
            """, new { id = challanId, s = status, r = reasonClipped, rb = replacedBy, now });
        // Zero rows means the challan was no longer issued, so no outbox record or audit entry is
        // written.
        if (n == 0) return false;

        // Recorded only after a successful UPDATE, so replicas close exactly the challans this
        // side closed.
        await new Outbox(db).RecordAsync("challan.closed", "challan", challanId, new
        {
            id = challanId, status, reason = reasonClipped,
            closedAt = now.ToString("yyyy-MM-ddTHH:mm:sszzz"), replacedBy,
        });
        // The UPDATE above is gated on status = 'issued', so an entry is written only
        // when this call actually closed the challan.
        await new Audit(db).RecordAsync($"challan.{status}", "challan", challanId, reason, new { supersededByChallanId = replacedBy });
        return true;
    }

    /// <summary>
    /// Member names match the selected column names so Dapper can map them.
    /// </summary>
    private sealed record Open(Guid id, string challan_no);
}
