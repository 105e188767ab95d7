/*
 * Serves the family-facing HTTP endpoints, all behind a device filter that admits staff or family
 * devices. Each handler opens a campus database session from the request context and checks the
 * caller's access through FamilyAccess. It then hands off to a domain service and wraps the result
 * with DomainJson.Data. Per-child routes run their access check before any read or write. The
 * children list combines link rows with student details, and the attendance route builds its
 * recent marks, status counts and rate in this class.
 */
using System.Globalization;
using DraraRix.Core;
using DraraRix.Core.Academics;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using Microsoft.AspNetCore.Routing;
using static DraraRix.Core.Academics.Diary;
using static DraraRix.Core.Academics.LeaveRequests;
using static DraraRix.Server.Api.MonthlyFeesEndpoints;

namespace DraraRix.Server.Api;

public static class FamilyEndpoints
{
    /// <summary>
    /// Added to each child in the list; as_of is the current Karachi time, formatted with the
    /// invariant culture so the AM/PM text does not depend on the server locale.
    /// </summary>
    private static object Freshness() => new {
        campus = "campus", as_of = Clock.KarachiNow().ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture),
        local = true,
    };

    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix leaves each route directly under the api group, and the filter covers
        // every route mapped below.
        var fam = api.MapGroup("").AddEndpointFilter(new DeviceAuth(new[] { "staff_device", "family_device" }));

        fam.MapGet("family/children", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The links also carry the per-child permission flags that are echoed back in the
            // response.
            var links = await new FamilyAccess(db).ChildrenAsync();
            var ids = links.Select(l => l.student_id).ToArray();
            // Enrollments are LEFT JOINed on active status, so a child with no active enrollment
            // still appears with null class, section and roll. Campuses is an inner join, so a
            // student without a matching campus row is left out.
            var kids = await db.QueryAsync<Child>(@"SELECT s.id, s.full_name, s.full_name_ur, s.admission_no, s.campus_id, cp.name AS campus, c.name AS class_name, sec.name AS section_name, e.roll_no, e.session_id
FROM students s LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id JOIN campuses cp ON cp.id = s.campus_id
WHERE s.id = ANY(@ids) ORDER BY s.full_name", new { ids });
            // Each student row is matched back to its link by id, taking the first if there are
            // duplicates. The Trim cleans up a missing part: class "5" with no section gives "5 ",
            // returned as "5".
            return DomainJson.Data(kids.Select(s => { var c = links.First(x => x.student_id == s.id); return (object)new { s.id, s.full_name, s.full_name_ur, s.admission_no, s.campus, class_section = (s.class_name + " " + s.section_name).Trim(), s.roll_no,
                permissions = new { c.can_view_attendance, c.can_view_fees, c.can_view_results, c.can_pay, c.can_apply_leave },
                freshness = Freshness() }; }).ToList());
        });

        fam.MapGet("family/children/{id:guid}/today", async (Guid id, string? at, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new FamilyAccess(db).RequireLinkAsync(id);
            // The optional at value selects the Karachi date the timetable is resolved for.
            return DomainJson.Data(await new TimetableResolver(db).ForStudentAsync(id, SchoolDates.KarachiAt(at)));
        });
        fam.MapGet("family/children/{id:guid}/diary", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new FamilyAccess(db).RequireLinkAsync(id);
            return DomainJson.Data(await new Diary(db).ForStudentAsync(id));
        });
        fam.MapGet("family/children/{id:guid}/notices", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new FamilyAccess(db).RequireLinkAsync(id);
            return DomainJson.Data(await new Diary(db).NoticesForStudentAsync(id));
        });
        fam.MapPost("family/notices/{id:guid}/ack", async (Guid id, AckRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The link is checked against the student id in the body, while the notice id comes
            // from the route.
            await new FamilyAccess(db).RequireLinkAsync(req.StudentId!.Value);
            // True only on the first acknowledgement; a repeat still reports acknowledged true,
            // with first_time false and a different message.
            var first = await new Diary(db).AcknowledgeAsync(id, req.StudentId!.Value);
            var msg = Msg(first ? "Thank you. The school sees that you have read this notice." : "You had already acknowledged this notice.");
            return DomainJson.Data(new { notice_id = id, student_id = req.StudentId, acknowledged = true, first_time = first,
                msg.message, msg.template, msg.args });
        });

        fam.MapGet("family/children/{id:guid}/leave", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new FamilyAccess(db).RequireLinkAsync(id);
            return DomainJson.Data(await new LeaveRequests(db).ForChildAsync(id));
        });
        fam.MapPost("family/leave", async (LeaveApplication req, RequestContext rc) =>
        {
            // Input is validated before a database session is opened, and each failure is reported
            // as a domain error.
            if (req.StudentId is null) throw new DomainError("validation_failed", "Choose the child.", 422);
            var from = SchoolDates.Require(req.From, "Enter the first day of leave.");
            var to = SchoolDates.Require(req.To, "Enter the last day of leave.");
            var db = await rc.DbAsync();
            // Leave needs the can_apply_leave flag on the link, not just the link itself.
            await new FamilyAccess(db).RequireAsync(req.StudentId.Value, "can_apply_leave");
            var id = await new LeaveRequests(db).ApplyAsync(req.StudentId.Value, from, to, req.Reason);
            var msg = Msg("Leave request sent to the class teacher. You will see the decision here.");
            // Returns 201, and the new request is always reported as pending.
            return DomainJson.Data(new
            {
                id, status = "pending", msg.message, msg.template, msg.args
            }, 201);
        });
        fam.MapGet("family/children/{id:guid}/attendance", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Attendance needs the can_view_attendance flag, unlike the diary, notice and leave
            // reads, which need only the link.
            await new FamilyAccess(db).RequireAsync(id, "can_view_attendance");
            return DomainJson.Data(await AttendanceAsync(db, id));
        });
    }

    sealed class Child
    {
        public Guid id { get; set; }
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string admission_no { get; set; } = "";
        public Guid campus_id { get; set; }
        public string campus { get; set; } = "";
        public string? class_name { get; set; }
        public string? section_name { get; set; }
        public string? roll_no { get; set; }
        public Guid? session_id { get; set; }
    }

    public sealed record LeaveApplication(Guid? StudentId, string From, string To, string Reason);

    public sealed record AckRequest(Guid? StudentId);

    public sealed record AttendanceDay(DateOnly date, string status);

    /// <summary>
    /// rate is null when the child has no counted marks.
    /// </summary>
    public sealed record ChildAttendance(IReadOnlyList<AttendanceDay> recent,
        IReadOnlyDictionary<string, int> counts, double? rate);

    sealed class Day
    {
        public DateOnly date { get; set; }
        public string status { get; set; } = "";
    }

    private static async Task<ChildAttendance> AttendanceAsync(CampusSession db, Guid studentId)
    {
        // Start date of the session for the active enrollment, or null when there is none; LIMIT 1
        // picks one row if there are several.
        var since = await db.FirstOrDefaultAsync<DateTime?>(@"SELECT a.starts_on::timestamp FROM enrollments e JOIN academic_sessions a ON a.id = e.session_id WHERE e.student_id = @s AND e.status = 'active' LIMIT 1",
            new { s = studentId });
        // Covers the last 30 days from Clock.Today, regardless of session start, newest first. It
        // counts only submitted registers whose entry_id is null.
        var recent = (await db.QueryAsync<Day>(
            @"SELECT r.date, m.status FROM attendance_marks m JOIN attendance_registers r ON r.id = m.register_id
WHERE m.student_id = @s AND r.entry_id IS NULL AND r.status = 'submitted' AND r.date >= @since::date ORDER BY r.date DESC",
            new { s = studentId, since = SchoolDates.P(Clock.Today().AddDays(-30)) })).Select(d => new AttendanceDay(d.date, d.status)).ToList();
        // Counts run from the session start; with no active enrollment, @from is null and all
        // history is counted.
        var counts = (await db.QueryAsync<(string status, int count)>(
            @"SELECT m.status, count(*)::int FROM attendance_marks m JOIN attendance_registers r ON r.id = m.register_id
WHERE m.student_id = @s AND r.entry_id IS NULL AND r.status = 'submitted' AND (@from::date IS NULL OR r.date >= @from::date)
GROUP BY m.status", new { s = studentId, from = since }))
            .ToDictionary(c => c.status, c => c.count);
        var total = counts.Values.Sum();
        // Present and late both count as attended, and missing statuses default to 0. For example,
        // 18 present, 2 late and 5 absent give 20 × 100 / 25 = 80.0, passed through Round1.
        return new ChildAttendance(recent, counts,
            total == 0 ? null : SchoolDates.Round1((counts.GetValueOrDefault("present") + counts.GetValueOrDefault("late")) * 100.0 / total));
    }
}
