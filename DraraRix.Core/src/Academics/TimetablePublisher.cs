/*
 * Finds teacher and room double-bookings in a timetable and publishes a draft only when there are
 * none. PublishAsync checks the permission first, then in one transaction locks the draft row,
 * reruns ClashesAsync, moves the session and shift's published timetable to superseded, marks the
 * draft published, and queues every changed row in the outbox with an audit record.
 */
using System.Data;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Academics;

/// <summary>
/// Checks a timetable for clashes and publishes a draft. A teacher or a room booked twice in one
/// period is a clash; a draft with clashes is not published. Publishing supersedes the live
/// timetable of the same session and shift, which stays readable for the dates it covered.
/// </summary>
public sealed class TimetablePublisher(CampusSession db)
{
    /// <summary>One clash (type teacher or room), at a weekday and period, in words.</summary>
    public sealed record Clash(string type, int weekday, int period_no, string message);

    public async Task<IReadOnlyList<Clash>> ClashesAsync(Guid timetableId)
    {
        // A teacher clashes when one weekday and period holds their entries for two or more
        // distinct sections; two entries of the same section in one period, such as two subject
        // groups, do not count, and entries with no teacher are skipped.
        var teachers = await db.QueryAsync<Clash>(
            """
            SELECT 'teacher' AS type, t.weekday::int AS weekday, t.period_no::int AS period_no,
                   coalesce(u.name, 'A teacher') || ' is timetabled in ' || string_agg(DISTINCT c.name || ' ' || s.name, ', ') AS message
            FROM timetable_entries t JOIN sections s ON s.id = t.section_id JOIN school_classes c ON c.id = s.class_id
            LEFT JOIN users u ON u.id = t.teacher_id
            WHERE t.timetable_id = @tt AND t.teacher_id IS NOT NULL
            GROUP BY t.weekday, t.period_no, t.teacher_id, u.name HAVING count(DISTINCT t.section_id) > 1
            """, new { tt = timetableId });
        // The same rule for rooms, grouped by room instead of teacher, so one slot can yield both
        // a teacher row and a room row.
        var rooms = await db.QueryAsync<Clash>(
            """
            SELECT 'room' AS type, t.weekday::int AS weekday, t.period_no::int AS period_no,
                   coalesce(r.name, 'A room') || ' is booked for ' || string_agg(DISTINCT c.name || ' ' || s.name, ', ') AS message
            FROM timetable_entries t JOIN sections s ON s.id = t.section_id JOIN school_classes c ON c.id = s.class_id
            LEFT JOIN rooms r ON r.id = t.room_id
            WHERE t.timetable_id = @tt AND t.room_id IS NOT NULL
            GROUP BY t.weekday, t.period_no, t.room_id, r.name HAVING count(DISTINCT t.section_id) > 1
            """, new { tt = timetableId });
        return teachers.Concat(rooms).OrderBy(c => c.weekday).ThenBy(c => c.period_no).ToList();
    }

    public async Task PublishAsync(Guid timetableId)
    {
        await new Authorizer(db).RequireAsync("timetable.publish");
        await db.InTransactionAsync(async () =>
        {
            // FOR UPDATE holds the row until commit, so a second publish of the same draft waits
            // and then fails the status check; the campus filter makes another campus's id read as
            // not found.
            var tt = await db.FirstOrDefaultAsync<(Guid session_id, string shift, string status)?>(
                "SELECT session_id, shift, status FROM timetables WHERE id = @id AND campus_id = @c FOR UPDATE",
                new { id = timetableId, c = db.Campus })
                ?? throw DomainError.NotFound("That timetable was not found.");
            if (tt.status != "draft")
                throw new DomainError("not_draft", "Only a draft can be published.");
            var clashes = await ClashesAsync(timetableId);
            // Clashes are checked inside the transaction, after the lock, and the whole list goes
            // back in the error's details so the caller can show each one.
            if (clashes.Count > 0)
                throw DomainError.Of("timetable_clashes", "The draft has :n clashes. Resolve them before publishing.", ("n", clashes.Count))
                    .WithDetails(new { clashes });

            // Superseding runs before this draft is marked published; the other way round, the
            // WHERE would also match the new timetable and supersede it at once.
            var superseded = (await db.QueryAsync<Guid>(
                "UPDATE timetables SET status = 'superseded', updated_at = now() WHERE campus_id = @c AND session_id = @s AND shift = @sh AND status = 'published' RETURNING id",
                new { c = db.Campus, s = tt.session_id, sh = tt.shift })).ToList();
            await db.ExecuteAsync(
                "UPDATE timetables SET status = 'published', published_at = now(), published_by = @u, updated_at = now() WHERE id = @id",
                new { id = timetableId, u = db.UserId });

            var outbox = new Outbox(db);
            // Both the superseded rows and the new one are queued, so the sync outbox carries both
            // status changes.
            foreach (var id in superseded) await outbox.UpsertAsync("timetables", id);
            await outbox.UpsertAsync("timetables", timetableId);
            await new Audit(db).RecordAsync("timetable.published", "timetable", timetableId, null, new { superseded = superseded.Count });
            return 0;
        }, IsolationLevel.ReadCommitted);
    }
}
