/*
 * Serves the staff-device HTTP API for class timetables: listing versions, drafting, checking,
 * publishing and discarding them, editing one section's weekly grid, and recording the day's
 * substitutions. Each handler opens a campus-scoped session from the request context and checks
 * permissions through the authorizer where it does so itself. It then hands the work to the
 * timetable editor or publisher and wraps the result in the shared JSON envelope. The grid-editing
 * handlers return the freshly read grid after each change, so the client can redraw from the
 * response without a second request. A draft is edited through the grid handlers until it is
 * published or discarded.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DraraRix.Core;
using DraraRix.Core.Academics;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

/// <summary>Timetable versions, the section grid editor and the day's substitutions.</summary>
public static class TimetableEndpoints
{
    /// <summary>
    /// Shared projection for timetable version rows; callers append their own WHERE clause, which
    /// is why it ends with a space. The entry count comes from a correlated subquery. The LEFT JOIN
    /// keeps unpublished versions, which give a null publisher name.
    /// </summary>
    const string VersionColumns = @"SELECT t.id, t.version, t.status, t.shift, t.effective_from, t.published_at, t.published_by, u.name AS published_by_name, t.notes,
       (SELECT count(*)::int FROM timetable_entries e WHERE e.timetable_id = t.id) AS entries
FROM timetables t LEFT JOIN users u ON u.id = t.published_by ";

    /// <summary>
    /// Registers every route on the given group. All of them sit behind a sub-group that only
    /// admits staff devices.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps the parent's paths while adding the device filter to everything
        // mapped on this group.
        var staff = api.MapGroup("").AddEndpointFilter(new DeviceAuth(new[] { "staff_device" }));

        staff.MapGet("timetable", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var auth = new Authorizer(db);
            await auth.RequireAsync("timetable.view");
            // Versions are read newest first, so the draft and published picks below take the
            // highest-numbered version in each status.
            var versions = (await db.QueryAsync<VersionRow>(VersionColumns + "WHERE t.campus_id = @c ORDER BY t.version DESC", new { c = db.Campus })).ToList();
            var sections = await SectionsAsync(db);
            var canEdit = await auth.CanAsync("timetable.edit");
            var canPublish = await auth.CanAsync("timetable.publish");
            return DomainJson.Data(new
            {
                versions,
                sections,
                can_edit = canEdit,
                can_publish = canPublish,
                draft = versions.FirstOrDefault(v => v.status == "draft"),
                published = versions.FirstOrDefault(v => v.status == "published"),
            }, 200);
        });

        // The handler itself runs no permission check; drafting is handed to the editor.
        staff.MapPost("timetable/draft", async (DraftRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var from = SchoolDates.Require(req.EffectiveFrom, "Enter the date the new timetable starts.");
            // A null result, when the campus has no published timetable, is passed on to the
            // editor as the base for the draft.
            var published = await db.ScalarAsync<Guid?>("SELECT id FROM timetables WHERE campus_id = @c AND status = 'published' LIMIT 1", new { c = db.Campus });
            // Trims the note and keeps at most 200 characters; a 250-character note keeps its
            // first 200, and a blank note is stored as null.
            var notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim().Substring(0, Math.Min(200, req.Notes.Trim().Length));
            var id = await new TimetableEditor(db).DraftFromAsync(published, from, notes);
            var msg = MonthlyFeesEndpoints.Msg("Draft created — not visible to anyone until it is published.");
            var sections = await SectionsAsync(db);
            // The first section from the current session lets the client open the grid straight
            // away; it is null when the campus has no sections.
            return DomainJson.Data(new { id, section_id = sections.FirstOrDefault()?.id, msg.message, msg.template, msg.args }, 201);
        });

        staff.MapGet("timetable/{tt:guid}/check", async (Guid tt, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var auth = new Authorizer(db);
            await auth.RequireAsync("timetable.view");
            // Looked up first so an unknown or other-campus id fails with 404 before clash and
            // impact work runs.
            var timetable = await TimetableAsync(db, tt);
            var clashes = await new TimetablePublisher(db).ClashesAsync(tt);
            var impact = await new TimetableEditor(db).ImpactAsync(tt);
            var canPublish = await auth.CanAsync("timetable.publish");
            return DomainJson.Data(new { timetable, clashes, impact, can_publish = canPublish }, 200);
        });

        staff.MapPost("timetable/{tt:guid}/publish", async (Guid tt, PublishRequest req, RequestContext rc) =>
        {
            // The date is validated before any database session is opened, so a bad date costs no
            // connection.
            var from = SchoolDates.Require(req.EffectiveFrom, "Enter the date the timetable starts.");
            var db = await rc.DbAsync();
            await new TimetableEditor(db).PublishAsync(tt, from);
            var msg = MonthlyFeesEndpoints.Msg("Timetable published from :date. Earlier versions are kept for history.",
                ("date", from.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)));
            return DomainJson.Data(new { id = tt, status = "published", msg.message, msg.template, msg.args }, 200);
        });

        staff.MapPost("timetable/{tt:guid}/discard", async (Guid tt, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new TimetableEditor(db).DiscardAsync(tt);
            var msg = MonthlyFeesEndpoints.Msg("Draft discarded.");
            return DomainJson.Data(new { id = tt, msg.message, msg.template, msg.args }, 200);
        });

        staff.MapGet("timetable/{tt:guid}/{section:guid}", async (Guid tt, Guid section, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var timetable = await TimetableAsync(db, tt);
            var sections = await SectionsAsync(db);
            // Only sections of the current session on this campus qualify; any other id gives 404,
            // even when it has entries in this timetable.
            var sec = sections.FirstOrDefault(s => s.id == section)
                ?? throw new DomainError("not_found", "Section not found.", 404);
            var grid = await new TimetableEditor(db).GridAsync(tt, section);
            var subjects = await db.QueryAsync<Choice>("SELECT id, name, code FROM subjects ORDER BY name", null);
            // Teachers are users holding any role that grants attendance marking; DISTINCT removes
            // repeats when several of a user's roles grant it.
            var teachers = await db.QueryAsync<Choice>(@"SELECT DISTINCT u.id, u.name, NULL::text AS code FROM users u JOIN role_assignments ra ON ra.user_id = u.id JOIN role_permissions rp ON rp.role_id = ra.role_id
WHERE rp.permission = @p ORDER BY u.name", new { p = "attendance.mark" });
            var rooms = await db.QueryAsync<Choice>("SELECT id, name, NULL::text AS code FROM rooms WHERE campus_id = @c ORDER BY name", new { c = db.Campus });
            // Group keys known for the section, read from its entries in any timetable version,
            // offered as choices in the editor.
            var groups = await db.QueryAsync<string>("SELECT DISTINCT group_key FROM timetable_entries WHERE section_id = @s AND group_key IS NOT NULL ORDER BY group_key", new { s = section });
            // The permission check runs only for drafts; a published or other non-draft version is
            // read-only whatever the user's rights.
            var canEdit = timetable.status == "draft" && await new Authorizer(db).CanAsync("timetable.edit");
            return DomainJson.Data(new { timetable, section = sec, sections, grid, subjects, teachers, rooms, groups, can_edit = canEdit }, 200);
        });

        staff.MapGet("timetable/{tt:guid}/{section:guid}/grid", async (Guid tt, Guid section, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var grid = await new TimetableEditor(db).GridAsync(tt, section);
            return DomainJson.Data(grid, 200);
        });

        staff.MapPost("timetable/{tt:guid}/{section:guid}/cell", async (Guid tt, Guid section, CellRequest req, RequestContext rc) =>
        {
            // Day and period are required here; subject, teacher, room and group are passed
            // through as given, so nulls reach the editor.
            if (req.Weekday is null || req.PeriodNo is null)
                throw new DomainError("validation_failed", "Choose the day and period.", 422);
            var db = await rc.DbAsync();
            var ed = new TimetableEditor(db);
            await ed.SetCellAsync(tt, req.Weekday.Value, req.PeriodNo.Value, section, req.GroupKey, req.SubjectId, req.TeacherId, req.RoomId);
            return DomainJson.Data(await ed.GridAsync(tt, section), 200);
        });

        staff.MapPost("timetable/{tt:guid}/{section:guid}/move", async (Guid tt, Guid section, MoveRequest req, RequestContext rc) =>
        {
            // Both slots are parsed before the session opens, so malformed input fails with 422
            // without touching the database.
            var (fromDay, fromPeriod) = Slot(req.From);
            var (toDay, toPeriod) = Slot(req.To);
            var db = await rc.DbAsync();
            var ed = new TimetableEditor(db);
            await ed.MoveAsync(tt, section, fromDay, fromPeriod, toDay, toPeriod);
            return DomainJson.Data(await ed.GridAsync(tt, section), 200);
        });

        staff.MapPost("timetable/{tt:guid}/{section:guid}/autofill", async (Guid tt, Guid section, AutofillRequest req, RequestContext rc) =>
        {
            // A missing list is treated as empty, which then fails the check below.
            var reqs = req.Requirements ?? new List<RequirementRequest>();
            // One bad requirement rejects the whole request; for example a per-week count of 0, 41
            // or null, or a missing subject or teacher.
            if (reqs.Count == 0 || reqs.Any(r => r.SubjectId is null || r.TeacherId is null || r.PerWeek is not (>= 1 and <= 40)))
                throw new DomainError("validation_failed", "Give each subject its teacher and 1–40 periods a week.", 422);
            var db = await rc.DbAsync();
            var ed = new TimetableEditor(db);
            var result = await ed.AutoFillAsync(tt, section,
                reqs.Select(r => new TimetableEditor.Requirement(r.SubjectId!.Value, r.TeacherId!.Value, r.RoomId, r.PerWeek!.Value)).ToList());
            var grid = await ed.GridAsync(tt, section);
            // Repeats the grid's fields next to the autofill result rather than nesting the grid.
            return DomainJson.Data(new { grid.days, grid.periods, grid.cells, grid.clashes, autofill = result }, 200);
        });

        staff.MapGet("substitutions", async (string? date, Guid? teacher, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("timetable.edit");
            // Only an exact yyyy-mm-dd string that also parses is used; anything else, including a
            // date with a one-digit month, falls back to today.
            var day = date is not null && Regex.IsMatch(date, @"^\d{4}-\d{2}-\d{2}$") && SchoolDates.TryParse(date) is { } parsed
                ? parsed
                : Clock.Today();
            // Substitutions apply only to the campus's published timetable; with none, the entry
            // list is empty and no free-teacher lookups run.
            var tt = await db.ScalarAsync<Guid?>("SELECT id FROM timetables WHERE campus_id = @c AND status = 'published' LIMIT 1", new { c = db.Campus });
            // Substitutions are LEFT JOINed on the chosen date, so periods without one come back
            // with null cancelled, substitute and new-room fields. The teacher filter is appended
            // only when a teacher is given. The section label adds " · " and the group key only
            // when a key exists, because the concatenation with NULL yields NULL, which coalesce
            // turns into an empty string.
            var entries = tt is null
                ? new List<SubstitutionRow>()
                : (await db.QueryAsync<SubstitutionRow>(@"SELECT e.id, e.period_no::int AS period_no, e.teacher_id, u.name AS teacher, s.name AS subject,
       c.name || ' ' || sec.name || coalesce(' · ' || e.group_key, '') AS section, r.name AS room,
       x.cancelled, su.name AS substitute, x.substitute_id, xr.name AS new_room, x.room_id AS new_room_id, x.reason
FROM timetable_entries e JOIN subjects s ON s.id = e.subject_id JOIN sections sec ON sec.id = e.section_id
JOIN school_classes c ON c.id = sec.class_id LEFT JOIN users u ON u.id = e.teacher_id LEFT JOIN rooms r ON r.id = e.room_id
LEFT JOIN substitutions x ON x.entry_id = e.id AND x.date = @d::date LEFT JOIN users su ON su.id = x.substitute_id
LEFT JOIN rooms xr ON xr.id = x.room_id
WHERE e.timetable_id = @tt AND e.weekday = @wd " + (teacher is null ? "" : "AND e.teacher_id = @teacher") + @"
ORDER BY u.name, e.period_no", new { d = SchoolDates.P(day), tt, wd = SchoolDates.IsoWeekday(day), teacher })).ToList();

            // Teachers free in each period that has an entry, for picking a substitute.
            var ed = new TimetableEditor(db);
            // Keyed by the period number as a culture-invariant string, for example "3", so the
            // JSON object keys match what the client looks up.
            var free = new Dictionary<string, IReadOnlyList<TimetableEditor.FreeTeacher>>();
            // One lookup per distinct period present that day, not per entry, so periods shared by
            // several teachers are queried once.
            foreach (var periodNo in entries.Select(e => e.period_no).Distinct())
                free[periodNo.ToString(CultureInfo.InvariantCulture)] = await ed.FreeTeachersAsync(day, periodNo);

            var rooms = await db.QueryAsync<Choice>("SELECT id, name, NULL::text AS code FROM rooms WHERE campus_id = @c ORDER BY name", new { c = db.Campus });
            return DomainJson.Data(new
            {
                date = SchoolDates.Ymd(day),
                entries,
                free,
                rooms,
                teachers = entries.GroupBy(e => e.teacher_id).Select(g => new Choice(g.Key, g.First().teacher ?? "", null)).ToList(),
                teacher,
            }, 200);
        });

        staff.MapPost("substitutions", async (SubstitutionRequest req, RequestContext rc) =>
        {
            // Only three actions are accepted; the entry id is required for all of them.
            if (req.EntryId is null || req.Action is not ("assign" or "cancel" or "clear"))
                throw new DomainError("validation_failed", "Choose the period and what to do with it.", 422);
            var day = SchoolDates.Require(req.Date, "Enter the date.");
            var reason = string.IsNullOrWhiteSpace(req.Reason) ? null : req.Reason.Trim();
            var db = await rc.DbAsync();
            // Substitute and room are passed only for assign, and the cancel flag only for cancel.
            // Clear therefore sends nulls and false, which returns the period to the normal
            // timetable.
            await new TimetableEditor(db).SubstituteAsync(req.EntryId.Value, day,
                req.Action == "assign" ? req.SubstituteId : null,
                req.Action == "assign" ? req.RoomId : null,
                req.Action == "cancel", reason);
            // The default branch covers assign, the only remaining action after validation.
            var msg = MonthlyFeesEndpoints.Msg(req.Action switch
            {
                "cancel" => "Period cancelled for the day — students are not marked absent.",
                "clear" => "Back to the normal timetable.",
                _ => "Substitute assigned. It shows in the teacher’s day and the students’ now/next.",
            });
            return DomainJson.Data(new { entry_id = req.EntryId, date = SchoolDates.Ymd(day), action = req.Action, msg.message, msg.template, msg.args }, 200);
        });
    }

    /// <summary>Sections of the current academic session, labelled with their class.</summary>
    static async Task<List<SectionOption>> SectionsAsync(CampusSession db)
    {
        // Restricted to the campus's current academic session and ordered by class level, then
        // section name. The label joins class and section names with a space.
        var rows = await db.QueryAsync<SectionOption>(@"SELECT s.id, c.name || ' ' || s.name AS label FROM sections s JOIN school_classes c ON c.id = s.class_id JOIN academic_sessions a ON a.id = s.session_id
WHERE s.campus_id = @c AND a.is_current ORDER BY c.level_order, s.name", new { c = db.Campus });
        return rows.ToList();
    }

    /// <summary>
    /// Loads one version scoped to the campus, so an id from another campus is reported as not
    /// found.
    /// </summary>
    static async Task<VersionRow> TimetableAsync(CampusSession db, Guid id)
    {
        var v = await db.FirstOrDefaultAsync<VersionRow>(VersionColumns + "WHERE t.id = @id AND t.campus_id = @c", new { id, c = db.Campus });
        return v ?? throw new DomainError("not_found", "Timetable not found.", 404);
    }

    /// <summary>Parses a "weekday:period" slot such as 1:2.</summary>
    static (int, int) Slot(string? s)
    {
        // The weekday is a single digit and the period one or two digits; "1:12" passes, while
        // "10:1" and "1-2" fail with 422.
        if (s is null || !Regex.IsMatch(s, @"^\d:\d{1,2}$"))
            throw new DomainError("validation_failed", "The from and to slots must look like 1:2 (weekday:period).", 422);
        // Parsing cannot fail here because the pattern admits only digits around one colon.
        return (int.Parse(s.Split(':')[0]), int.Parse(s.Split(':')[1]));
    }

    /// <summary>
    /// Request fields are all nullable so the handlers can reject missing values with their own
    /// messages instead of binding errors.
    /// </summary>
    public sealed record DraftRequest(string? EffectiveFrom, string? Notes);
    public sealed record PublishRequest(string? EffectiveFrom);
    public sealed record CellRequest(int? Weekday, int? PeriodNo, string? GroupKey, Guid? SubjectId, Guid? TeacherId, Guid? RoomId);
    public sealed record MoveRequest(string? From, string? To);
    public sealed record RequirementRequest(Guid? SubjectId, Guid? TeacherId, Guid? RoomId, int? PerWeek);
    public sealed record AutofillRequest(List<RequirementRequest>? Requirements);
    public sealed record SubstitutionRequest(Guid? EntryId, string? Date, Guid? SubstituteId, Guid? RoomId, string? Action, string? Reason);
    public sealed record SectionOption(Guid id, string label);
    public sealed record Choice(Guid id, string name, string? code = null);

    /// <summary>
    /// Property names are lower-case to match the SQL column names for row mapping, and they also
    /// become the JSON field names returned to the client.
    /// </summary>
    sealed class VersionRow
    {
        public Guid id { get; set; }
        public int version { get; set; }
        public DateOnly effective_from { get; set; }
        public DateTime? published_at { get; set; }
        public Guid? published_by { get; set; }
        public string? published_by_name { get; set; }
        public string? notes { get; set; }
        public int entries { get; set; }
        public string status { get; set; } = "";
        public string shift { get; set; } = "";
    }

    /// <summary>
    /// Cancelled is a nullable bool because it comes from the LEFT JOIN to substitutions and is
    /// null when the period has no substitution that day.
    /// </summary>
    public sealed class SubstitutionRow
    {
        public Guid id { get; set; }
        public int period_no { get; set; }
        public Guid teacher_id { get; set; }
        public string? teacher { get; set; }
        public string? room { get; set; }
        public bool? cancelled { get; set; }
        public string? substitute { get; set; }
        public Guid? substitute_id { get; set; }
        public string? new_room { get; set; }
        public Guid? new_room_id { get; set; }
        public string? reason { get; set; }
        public string subject { get; set; } = "";
        public string section { get; set; } = "";
    }
}
