/*
 * Runs the leave workflow for students: a family member files a request, staff list and decide it,
 * and approval rewrites matching absence marks. ApplyAsync validates the dates and reason, then
 * inserts a pending row and an audit entry in one transaction. InboxAsync and ForStaffAsync list
 * requests for the signed-in staff member, limited to their own class unless they hold
 * attendance.correct. DecideAsync locks the request row, checks the decider and the status,
 * records the decision, converts absences on approval, audits and notifies, all inside one
 * transaction callback. Every query is scoped by the CampusSession's campus, tenant and user.
 */
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Academics;

/// <summary>
/// Leave applied for a child, before or after the absence is marked. The family applies
/// for the child (can_apply_leave); the class teacher of that class or the principal decides.
/// Only an approved leave turns overlapping absence marks into leave - absent stays 'absent'.
/// </summary>
public sealed class LeaveRequests
{
    /// <summary>
    /// The column names match the Request property names exactly, so Dapper maps each row by name.
    /// </summary>
    private const string Columns =
        "id, campus_id, student_id, requested_by, from_date, to_date, reason, status, decided_by, decided_at, decision_note, created_at";

    private CampusSession Db;

    public LeaveRequests(CampusSession db)
    {
        Db = db;
        // Built on the same session, so permission checks apply to the same user and campus as the
        // queries.
        Auth = new Authorizer(Db);
    }

    private Authorizer Auth { get; }

    /// <summary>
    /// One leave_requests row as the family sees it; status defaults to "pending", the value that
    /// ApplyAsync inserts.
    /// </summary>
    public sealed class Request
    {
        public Guid id { get; set; }
        public Guid campus_id { get; set; }
        public Guid student_id { get; set; }
        public Guid requested_by { get; set; }
        public DateOnly from_date { get; set; }
        public DateOnly to_date { get; set; }
        public string reason { get; set; } = "";
        public string status { get; set; } = "pending";
        public Guid? decided_by { get; set; }
        public DateTime? decided_at { get; set; }
        public string? decision_note { get; set; }
        public DateTime? created_at { get; set; }
    }

    /// <summary>
    /// The checks run in order, and the first failure throws a DomainError. The length check
    /// compares day numbers, so a request from day 1 to day 31 has a difference of 30 and passes,
    /// which is 31 days counted inclusively. Day 32 would fail.
    /// </summary>
    public async Task<Guid> ApplyAsync(Guid studentId, DateOnly from, DateOnly to, string reason)
    {
        await new FamilyAccess(Db).RequireAsync(studentId, "can_apply_leave");
        DateOnly today = Clock.Today();
        // A null reason becomes empty here and is then rejected by the five-character check below.
        string why = (reason ?? "").Trim();
        if (to < from) throw new DomainError("bad_range", "The last day of leave is before the first day.");
        // When today is day D, any start before D-7 is rejected. A start on D-7 itself is still
        // accepted.
        if (from < today.AddDays(-7)) throw new DomainError("too_old",
            "Leave can be applied for up to 7 days after the absence. For older days, speak to the class teacher.");
        if (to.DayNumber - from.DayNumber > 30) throw new DomainError("too_long", "Apply for at most 30 days at a time.");
        if (why.Length < 5) throw new DomainError("reason_required", "Tell the school the reason (for example: fever, family wedding).");
        // Only pending and approved requests block a new one, so declined days can be applied for
        // again. Both ends of the range are inclusive, so an existing leave that ends on the day
        // the new one starts counts as an overlap.
        bool overlapping = await Db.ScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM leave_requests WHERE student_id = @s AND status IN ('pending', 'approved') AND from_date <= @t::date AND to_date >= @f::date)",
            new { s = studentId, f = SchoolDates.P(from), t = SchoolDates.P(to) });
        if (overlapping) throw new DomainError("overlap", "There is already a leave request for some of these days.");
        // The id is made before the transaction so the caller gets it back once the insert has
        // committed.
        Guid id = Guid.CreateVersion7();
        await Db.InTransactionAsync(async () =>
        {
            // The campus comes from the student's own row, not from the session. The stored reason
            // is cut to 500 characters, but the audit entry below receives the full trimmed text.
            await Db.ExecuteAsync("""
                INSERT INTO leave_requests (id, tenant_id, campus_id, student_id, requested_by, from_date, to_date, reason, status, created_at, updated_at)
                VALUES (@id, @t, (SELECT campus_id FROM students WHERE id = @s), @s, @u, @f::date, @to::date, @r, 'pending', now(), now())
                """, new { id, t = Db.Tenant, s = studentId, u = Db.UserId, f = SchoolDates.P(from), to = SchoolDates.P(to), r = why.Length > 500 ? why[..500] : why });
            await new Audit(Db).RecordAsync("leave.requested", "student", studentId, why, new { from = SchoolDates.Ymd(from), to = SchoolDates.Ymd(to) });
        });
        return id;
    }

    public async Task<IReadOnlyList<Request>> ForChildAsync(Guid studentId)
    {
        await new FamilyAccess(Db).RequireAsync(studentId, "can_apply_leave");
        // Shows only the ten requests with the latest start dates, whatever their status.
        return (await Db.QueryAsync<Request>(
            $"SELECT {Columns} FROM leave_requests WHERE student_id = @s ORDER BY from_date DESC LIMIT 10", new { s = studentId })).ToList();
    }

    public sealed record Inbox(IReadOnlyList<StaffRow> Pending, Paged<StaffRow> Decided);

    /// <summary>The class teacher's inbox, and the principal's across the campus.</summary>
    public async Task<IReadOnlyList<StaffRow>> ForStaffAsync()
    {
        // Passes PageRequest(1, 60) with no search text and puts every pending row ahead of that
        // page of decided rows.
        Inbox inbox = await InboxAsync(null, new PageRequest(1, 60));
        return [.. inbox.Pending, .. inbox.Decided.Items];
    }

    private const string StaffSelect =
        """
        l.id, l.student_id, l.from_date, l.to_date, l.reason, l.status, l.decided_by, l.decided_at, l.decision_note, l.created_at,
        s.full_name, s.admission_no, coalesce(c.name || ' ' || sec.name, '') AS class, u.name AS requester, d.name AS decider
        """;

    /// <summary>
    /// The inbox in two forms. Requests waiting approval are never paged. Decided
    /// requests come a page at a time and can be searched by the child, the reason
    /// or the decider.
    /// </summary>
    public async Task<Inbox> InboxAsync(string? q, PageRequest decided)
    {
        await Auth.RequireAsync("attendance.mark");
        // Holders of attendance.correct see the whole campus. Others see only sections where they
        // are the class teacher.
        bool all = await Auth.CanAsync("attendance.correct");
        // Enrollments are left-joined, so a child without an active enrollment has a null section.
        // The class-teacher filter then drops that child, and such requests reach only campus-wide
        // staff.
        string from = """
            FROM leave_requests l JOIN students s ON s.id = l.student_id
            LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
            LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id
            LEFT JOIN users u ON u.id = l.requested_by LEFT JOIN users d ON d.id = l.decided_by
            WHERE l.campus_id = @c
            """ + (all ? "" : " AND sec.class_teacher_id = @u");
        IEnumerable<StaffRow> waiting = await Db.QueryAsync<StaffRow>(
            $"SELECT {StaffSelect} {from} AND l.status = 'pending' ORDER BY l.created_at DESC",
            new { c = Db.Campus, u = Db.UserId });
        var pending = waiting.ToList();

        // A separate parameter bag is used because the search clause adds its own parameters to
        // it.
        DynamicParameters args = new(new { c = Db.Campus, u = Db.UserId });
        string matches = ListSearch.Parse(q).Sql(args, text: ["s.full_name", "s.full_name_ur", "l.reason", "d.name"],
            exact: ["s.admission_no"]);
        // The ordering adds l.id after created_at so rows created at the same moment keep a stable
        // order across pages.
        Paged<StaffRow> past = await Paging.OffsetAsync<StaffRow>(Db, StaffSelect,
            from + " AND l.status <> 'pending' AND " + matches,
            "l.created_at DESC, l.id DESC", args, decided);
        return new Inbox(pending, past);
    }

    /// <summary>
    /// Approve or decline. Approval converts absent marks within the range to
    /// 'leave' immediately.
    /// </summary>
    public async Task DecideAsync(Guid id, bool approve, string? note = null)
    {
        await Auth.RequireAsync("attendance.mark");
        await Db.InTransactionAsync(async () =>
        {
            // FOR UPDATE OF l locks the request row until the transaction ends. A second decider
            // waits, then sees a non-pending status and fails at the status check. A request from
            // another campus returns 404.
            var r = await Db.FirstOrDefaultAsync<(Guid student_id, DateOnly from_date, DateOnly to_date, string status, Guid? class_teacher_id)?>(
                """
                SELECT l.student_id, l.from_date, l.to_date, l.status, sec.class_teacher_id
                FROM leave_requests l LEFT JOIN enrollments e ON e.student_id = l.student_id AND e.status = 'active'
                LEFT JOIN sections sec ON sec.id = e.section_id
                WHERE l.id = @id AND l.campus_id = @c LIMIT 1 FOR UPDATE OF l
                """, new { id, c = Db.Campus })
                ?? throw new DomainError("not_found", "Leave request not found.", 404);
            // If the child's section has no class teacher, the comparison is false, and only
            // attendance.correct lets the decision go ahead.
            if (r.class_teacher_id != Db.UserId && !await Auth.CanAsync("attendance.correct"))
                throw new DomainError("not_class_teacher", "Only the class teacher or the principal decides leave for this child.", 403);
            if (r.status != "pending") throw DomainError.Of("already_decided", "This request was already :status.", ("status", r.status));
            // Declining needs a note of at least three characters after trimming. Approving
            // accepts no note at all.
            if (!approve && (note ?? "").Trim().Length < 3) throw new DomainError("note_required", "Tell the family why the leave was not approved.");
            // The note is stored as passed, without trimming.
            await Db.ExecuteAsync("UPDATE leave_requests SET status = @st, decided_by = @u, decided_at = now(), decision_note = @n, updated_at = now() WHERE id = @id",
                new { id, st = approve ? "approved" : "declined", u = Db.UserId, n = note });
            int converted = 0;
            if (approve)
            {
                // Only marks whose status is 'absent' on register dates within the range, both
                // ends included, become 'leave'. Other statuses stay as they are, and the number
                // of rows changed is written to the audit.
                converted = await Db.ExecuteAsync(
                    """
                    UPDATE attendance_marks m SET status = 'leave', note = 'Approved leave', updated_at = now()
                    FROM attendance_registers reg
                    WHERE reg.id = m.register_id AND m.student_id = @s AND m.status = 'absent'
                      AND reg.date BETWEEN @f::date AND @t::date
                    """, new { s = r.student_id, f = SchoolDates.P(r.from_date), t = SchoolDates.P(r.to_date) });
            }
            // The audit and the notification run after both updates inside the same transaction
            // callback.
            await new Audit(Db).RecordAsync(approve ? "leave.approved" : "leave.declined", "student", r.student_id, note,
                new { request = id, converted });
            await Notifications.LeaveDecidedAsync(Db, id, r.student_id, approve, r.from_date, r.to_date);
        });
    }

    /// <summary>Students with an approved leave covering this date.</summary>
    public static async Task<IReadOnlyList<Guid>> OnLeaveAsync(CampusSession db, Guid[] studentIds, DateOnly date) =>
        studentIds.Length == 0
            ? new List<Guid>()
            : (await db.QueryAsync<Guid>(
                "SELECT DISTINCT student_id FROM leave_requests WHERE student_id = ANY(@ids) AND status = 'approved' AND from_date <= @d::date AND to_date >= @d::date",
                new { ids = studentIds, d = SchoolDates.P(date) })).ToList();

    public sealed class StaffRow
    {
        public Guid id { get; set; }
        public Guid student_id { get; set; }
        public string reason { get; set; } = "";
        public string status { get; set; } = "";
        public DateOnly from_date { get; set; }
        public DateOnly to_date { get; set; }
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
        public string @class { get; set; } = "";
        public string? requester { get; set; }
        public Guid? decided_by { get; set; }
        public DateTime? decided_at { get; set; }
        public string? decider { get; set; }
        public string? decision_note { get; set; }
        public DateTime? created_at { get; set; }
    }
}
