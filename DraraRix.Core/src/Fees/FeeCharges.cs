/*
 * Writes one fee charge row with status 'active', stamped with the session's tenant, campus and
 * user, then records the new id in the outbox under "fee_charges". The duplicate check on
 * sourceKey is left to callers, which test for an existing source_key before calling.
 */
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Fees;

public sealed class FeeCharges(CampusSession db)
{
    // Caller owns the transaction — create charges alongside the work that produced them.
    public async Task<Guid> CreateAsync(Guid studentId, Guid headId, DateOnly dueOn, decimal amount,
        string source, string sourceKey, string? description = null, DateOnly? periodMonth = null, Guid? sessionId = null,
        decimal concession = 0m)
    {
        // A version-7 Guid is time-ordered, and the same id goes into both the insert and the
        // outbox entry.
        var id = Guid.CreateVersion7();
        // Descriptions over 255 characters are cut: a 300-character text is stored as its first
        // 255. A null periodMonth stays null, and the dates are passed as midnight DateTime
        // values.
        await db.ExecuteAsync(
            """
            INSERT INTO fee_charges (id, tenant_id, campus_id, student_id, fee_head_id, session_id, period_month, due_on, amount, concession_amount, description,
                         source, source_key, status, created_by, created_at, updated_at)
            VALUES (@id, @t, @c, @s, @h, @sess, @pm, @due, @a, @con, @d, @src, @key, 'active', @u, now(), now())
            """,
            new { id, t = db.Tenant, c = db.Campus, s = studentId, h = headId, sess = sessionId, pm = periodMonth?.ToDateTime(TimeOnly.MinValue),
                  due = dueOn.ToDateTime(TimeOnly.MinValue), a = Money.Of(amount), con = Money.Of(concession), d = description is { Length: > 255 } d2 ? d2[..255] : description, src = source, key = sourceKey, u = db.UserId });
        // The outbox call runs only after the insert succeeds, because an insert exception skips
        // it.
        await new Outbox(db).UpsertAsync("fee_charges", id);
        return id;
    }
}
