using System.Data;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Settings;

namespace DraraRix.Core.Academics;

/// <summary>
/// Attendance: period registers, keyed by the timetable entry and the date, and daily registers
/// of a section. Opening a register creates it if it does not exist yet. Marking is <b>delta</b>,
/// not snapshot: the client sends only the students it just touched, so a student it never
/// rendered keeps their mark.
/// Marks: <c>present</c>, <c>absent</c>, <c>late</c>, <c>leave</c>.
/// </summary>
public sealed class AttendanceService
{
    /// <summary>
    /// The only statuses SaveAsync accepts; the day derivation also produces only these four.
    /// </summary>
    public static readonly string[] Statuses = { "present", "absent", "late", "leave" };

    /// <summary>A status as family messages word it, followed by the space that ends the word in
    /// the text, so a caller that cuts the last character gets the bare word.</summary>
    public static string Words(string status) => status switch
    {
        "absent" => "absent ", "late" => "late ", "leave" => "on leave ", "present" => "present ", _ => status + " ",
    };
    private const string RegisterColumns = "id, campus_id, section_id, date, entry_id, group_key, taken_by, status, submitted_at";

    private readonly CampusSession _db;
    public AttendanceService(CampusSession db) { _db = db; Auth = new Authorizer(db); }

    private Authorizer Auth { get; }

    /// <summary>
    /// The marking page for one period: <paramref name="entryId"/> is the timetable entry whose
    /// register it is, on <paramref name="date"/>. Only a period school takes period registers.
    /// The teacher taking it is its teacher or its substitute that day; marking a cancelled period
    /// is refused. The register is created on the first open.
    /// </summary>
    public async Task<Opened> OpenAsync(Guid entryId, DateOnly date)
    {
        // Checked before the entry lookup so a daily school gets daily_mode rather than an
        // authorization or not-found error.
        await RequireModeAsync("period");
        var entry = await AuthorizedEntryAsync(entryId, date);
        // ON CONFLICT DO NOTHING plus the select means two teachers opening the same period at
        // once both get the one row; the insert's taken_by is the first opener only.
        var register = await _db.InTransactionAsync(async () =>
        {
            // create-then-select inside one transaction: every reader gets the same register.
            await _db.ExecuteAsync(
                "INSERT INTO attendance_registers (tenant_id, campus_id, section_id, date, entry_id, group_key, taken_by, created_at, updated_at)\n" +
                "VALUES (@t, @c, @sec, @d::date, @e, @g, @u, now(), now()) ON CONFLICT DO NOTHING",
                new { t = _db.Tenant, c = _db.Campus, sec = entry.section_id, d = SchoolDates.P(date), e = entry.id, g = entry.group_key, u = _db.UserId });
            return await _db.FirstOrDefaultAsync<Register>(
                "SELECT " + RegisterColumns + " FROM attendance_registers WHERE section_id = @sec AND date = @d::date AND entry_id = @e",
                new { sec = entry.section_id, d = SchoolDates.P(date), e = entry.id });
        }, IsolationLevel.ReadCommitted);

        var students = await RosterAsync(entry.section_id, entry.group_key, date);
        return new Opened(register!, entry, students, await MarksWithLeaveAsync(register!.id, students, date));
    }

    /// <summary>
    /// The daily marking page of a section: its class teacher marks the whole section once for
    /// the day — the register has no entry and no subject group. Refused on a weekend or a
    /// holiday. In a period school, staff without <c>attendance.correct</c> only see the day
    /// derived from the period registers, read-only: <c>409 period_mode</c> until there is one.
    /// </summary>
    public async Task<Opened> OpenDailyAsync(Guid sectionId, DateOnly date)
    {
        var section = await AuthorizedDailyAsync(sectionId, date);
        var readOnly = !await Auth.CanAsync("attendance.correct");
        // Staff with attendance.correct always get the editable day, even in a period school, as a
        // correction path; without it, only period mode makes the page read-only.
        if (readOnly) readOnly = await new AttendanceMode(_db).GetAsync() == "period";

        if (readOnly)
        {
            var derived = await _db.FirstOrDefaultAsync<Register>(
                "SELECT " + RegisterColumns + " FROM attendance_registers WHERE section_id = @sec AND date = @d::date AND entry_id IS NULL",
                new { sec = sectionId, d = SchoolDates.P(date) })
                ?? throw new DomainError("period_mode", "This school takes attendance period by period. Your class’s day attendance appears here once a period register is submitted.", 409);
            var derivedStudents = await RosterAsync(sectionId, null, date);
            return new Opened(derived, section, derivedStudents, await MarksWithLeaveAsync(derived.id, derivedStudents, date), true);
        }

        var register = await _db.InTransactionAsync(async () =>
        {
            await _db.ExecuteAsync(
                "INSERT INTO attendance_registers (tenant_id, campus_id, section_id, date, entry_id, taken_by, created_at, updated_at)\n" +
                "VALUES (@t, @c, @sec, @d::date, NULL, @u, now(), now()) ON CONFLICT DO NOTHING",
                new { t = _db.Tenant, c = _db.Campus, sec = sectionId, d = SchoolDates.P(date), u = _db.UserId });
            return await _db.FirstOrDefaultAsync<Register>(
                "SELECT " + RegisterColumns + " FROM attendance_registers WHERE section_id = @sec AND date = @d::date AND entry_id IS NULL",
                new { sec = sectionId, d = SchoolDates.P(date) });
        }, IsolationLevel.ReadCommitted);
        var students = await RosterAsync(sectionId, null, date);
        return new Opened(register!, section, students, await MarksWithLeaveAsync(register!.id, students, date));
    }

    /// <summary>The section and the caller's authority over it, for a daily register.</summary>
    public async Task<Scope> AuthorizedDailyAsync(Guid sectionId, DateOnly date)
    {
        await Auth.RequireAsync("attendance.mark");
        var section = await _db.FirstOrDefaultAsync<Scope>("SELECT id, id AS section_id, class_teacher_id FROM sections WHERE id = @id AND campus_id = @c", new { id = sectionId, c = _db.Campus })
            ?? throw new DomainError("not_found", "Section not found.", 404);
        // Weekend and holiday checks guard only the daily register; the period path relies on the
        // timetable weekday instead.
        if (SchoolDates.IsWeekend(date))
            throw new DomainError("not_school_day", "There is no school on " + date.ToString("dddd", System.Globalization.CultureInfo.InvariantCulture) + ".", 422);
        var holiday = await _db.ScalarAsync<string>("SELECT label FROM calendar_days WHERE campus_id = @c AND date = @d::date AND kind = 'holiday'", new { c = _db.Campus, d = SchoolDates.P(date) });
        if (holiday is not null)
            throw DomainError.Of("holiday", ":date is a holiday (:holiday); no register is due.", ("date", SchoolDates.Short(date)), ("holiday", holiday));
        // Only daily registers check the class teacher here; a null class_teacher_id never
        // matches, so only staff with attendance.correct can take that section's day.
        if (section.class_teacher_id != _db.UserId && !await Auth.CanAsync("attendance.correct"))
            throw new DomainError("not_class_teacher", "Only the class teacher of this section takes its daily register.", 403);
        return section;
    }

    /// <summary>
    /// Save a register. <paramref name="marks"/> is a delta: only the students the teacher has
    /// touched since this page last saved — each re-marking overwrites — so the open page can
    /// never wipe a mark on a student it did not render. A student marked must actually be on
    /// the register's roster — a stale or tampered id cannot be smuggled in.
    /// </summary>
    public async Task<Register> SaveAsync(Guid registerId, IReadOnlyDictionary<Guid, string> marks, bool submit)
    {
        var register = await _db.FirstOrDefaultAsync<Register>($"SELECT {RegisterColumns} FROM attendance_registers WHERE id = @id", new { id = registerId })
            ?? throw new DomainError("not_found", "Register not found.", 404);
        await Auth.RequireAsync("attendance.mark", register.campus_id);

        // The roster is read before the transaction and uses the register's own group key and
        // date, so a student who joined another subject group or left the section is refused.
        var roster = (await RosterAsync(register.section_id, register.group_key, register.date)).Select(s => s.id).ToHashSet();
        return await _db.InTransactionAsync(async () =>
        {
            // An empty delta writes no marks; with submit set it still submits the register,
            // audits and notifies.
            foreach (var (studentId, status) in marks)
            {
                // Any invalid entry throws inside the transaction, so none of the delta is saved,
                // not just the bad student.
                if (!roster.Contains(studentId))
                    throw new DomainError("not_on_roster", "A student in this register is not on this period’s roster.", 422);
                if (!Statuses.Contains(status)) throw new DomainError("bad_status", "Use present, absent, late or leave.", 422);
                // Only a student whose status really changes gets a write.
                await _db.ExecuteAsync(
                    "INSERT INTO attendance_marks (tenant_id, register_id, student_id, status, created_at, updated_at) VALUES (@t, @r, @s, @st, now(), now())\n" +
                    "ON CONFLICT (tenant_id, register_id, student_id) DO UPDATE SET status = EXCLUDED.status, updated_at = now()\n" +
                    "WHERE attendance_marks.status IS DISTINCT FROM EXCLUDED.status",
                    new { t = _db.Tenant, r = register.id, s = studentId, st = status });
            }
            if (submit)
            {
                // Submitting an already submitted register moves submitted_at to now, unlike the
                // derived day, which keeps its first time.
                await _db.ExecuteAsync("UPDATE attendance_registers SET status = 'submitted', submitted_at = now(), updated_at = now() WHERE id = @id", new { id = registerId });
                // Marked counts only this delta, not the register's total marks.
                await new Audit(_db).RecordAsync("attendance.submitted", "attendance_register", registerId, null, new { Marked = marks.Count, roster.Count });
                await Notifications.AttendanceSubmittedAsync(_db, register.id, register.date);
                // A submitted period register re-derives the section's day.
                if (register.entry_id is not null) await DeriveDailyAsync(register.section_id, register.date);
            }
            return (await _db.FirstOrDefaultAsync<Register>($"SELECT {RegisterColumns} FROM attendance_registers WHERE id = @id", new { id = registerId }))!;
        });
    }

    private async Task RequireModeAsync(string needed)
    {
        var mode = await new AttendanceMode(_db).GetAsync();
        if (mode == needed) return;
        throw mode == "daily"
            ? new DomainError("daily_mode", "This school takes attendance once a day, by the class teacher. Period registers are off.", 409)
            : new DomainError("period_mode", "This school takes attendance period by period; the day’s attendance is worked out from the periods.", 409);
    }

    /// <summary>
    /// The derived day: from the submitted period registers of the section on the date, the
    /// <c>entry_id IS NULL</c> day register gets one mark per student — <c>present</c> if the
    /// first period was, else <c>late</c> if any period was present or late, else <c>leave</c>
    /// if any was, else <c>absent</c>. Idempotent: the day register is inserted ON CONFLICT, then
    /// its marks are upserted with the same changed-only discipline as <c>SaveAsync</c>.
    /// </summary>
    public async Task DeriveDailyAsync(Guid sectionId, DateOnly date)
    {
        // The marks of every submitted period register of the day, in period order.
        var marks = (await _db.QueryAsync<(Guid student_id, string status)>(
            "SELECT m.student_id, m.status FROM attendance_marks m JOIN attendance_registers r ON r.id = m.register_id\n" +
            "LEFT JOIN timetable_entries t ON t.id = r.entry_id\n" +
            "WHERE r.section_id = @sec AND r.date = @d::date AND r.entry_id IS NOT NULL AND r.status = 'submitted'\n" +
            "ORDER BY t.period_no, r.id",
            new { sec = sectionId, d = SchoolDates.P(date) })).GroupBy(m => m.student_id).ToList();
        // With no submitted period marks there is nothing to derive, so no day register is created
        // and an earlier derived day keeps its marks.
        if (marks.Count == 0) return;

        await _db.ExecuteAsync(
            "INSERT INTO attendance_registers (tenant_id, campus_id, section_id, date, entry_id, taken_by, created_at, updated_at)\n" +
            "VALUES (@t, @c, @sec, @d::date, NULL, @u, now(), now()) ON CONFLICT DO NOTHING",
            new { t = _db.Tenant, c = _db.Campus, sec = sectionId, d = SchoolDates.P(date), u = _db.UserId });
        // The day register is found by section, date and a null entry, the same key the daily page
        // opens, so a day the class teacher already opened receives the derived marks.
        var day = await _db.ScalarAsync<Guid>("SELECT id FROM attendance_registers WHERE section_id = @sec AND date = @d::date AND entry_id IS NULL", new { sec = sectionId, d = SchoolDates.P(date) });

        foreach (var student in marks)
        {
            var statuses = student.Select(m => m.status).ToList();
            // The first period alone decides present; e.g. absent, present, present gives late,
            // and leave, absent gives leave. Marks come in period order, so statuses[0] is the
            // earliest submitted period that student has a mark in, not necessarily period one.
            var day_status = statuses[0] == "present" ? "present"
                : statuses.Contains("present") || statuses.Contains("late") ? "late"
                : statuses.Contains("leave") ? "leave"
                : "absent";
            await _db.ExecuteAsync(
                "INSERT INTO attendance_marks (tenant_id, register_id, student_id, status, created_at, updated_at) VALUES (@t, @r, @s, @st, now(), now())\n" +
                "ON CONFLICT (tenant_id, register_id, student_id) DO UPDATE SET status = EXCLUDED.status, updated_at = now()\n" +
                "WHERE attendance_marks.status IS DISTINCT FROM EXCLUDED.status",
                new { t = _db.Tenant, r = day, s = student.Key, st = day_status });
        }
        // A derived day needs no second signature: close it.
        await _db.ExecuteAsync(
            "UPDATE attendance_registers SET status = 'submitted', submitted_at = coalesce(submitted_at, now()), updated_at = now() WHERE id = @id AND status <> 'submitted'",
            new { id = day });
    }

    /// <summary>
    /// The timetable entry (and the date it falls on, which must be its weekday) resolved to its
    /// section's scope. Marking is the entry's teacher or its substitute; staff with
    /// <c>attendance.correct</c> may open any entry of the campus — the fix-up path when the
    /// teacher is absent and nobody was substituted. A period cancelled for the day has no
    /// register to take.
    /// </summary>
    public async Task<Scope> AuthorizedEntryAsync(Guid entryId, DateOnly date)
    {
        await Auth.RequireAsync("attendance.mark");
        var entry = await _db.FirstOrDefaultAsync<Scope>(
            "SELECT t.id, t.section_id, t.group_key, t.teacher_id, t.weekday::int AS weekday, t.period_no::int AS period_no\n" +
            "FROM timetable_entries t JOIN timetables tt ON tt.id = t.timetable_id WHERE t.id = @id AND tt.campus_id = @c",
            new { id = entryId, c = _db.Campus })
            ?? throw new DomainError("not_found", "That period is not on the timetable for this date.", 404);
        // An entry id valid for another weekday is reported as not found, with the same message as
        // a missing entry, so the date cannot be used to probe entries.
        if (entry.weekday != SchoolDates.IsoWeekday(date))
            throw new DomainError("not_found", "That period is not on the timetable for this date.", 404);

        var substitution = await _db.FirstOrDefaultAsync<(Guid? substitute_id, bool cancelled)?>(
            "SELECT substitute_id, cancelled FROM substitutions WHERE entry_id = @e AND date = @d::date LIMIT 1",
            new { e = entryId, d = SchoolDates.P(date) });
        // A cancelled period is refused even to staff with attendance.correct, since this check
        // runs before the permission check.
        if (substitution is { cancelled: true })
            throw new DomainError("period_cancelled", "This period was cancelled for the day; its students are not marked absent.", 422);
        // A substitution row without a substitute leaves the entry's own teacher as the taker.
        var taker = substitution?.substitute_id ?? entry.teacher_id;
        if (taker != _db.UserId && !await Auth.CanAsync("attendance.correct"))
            throw new DomainError("not_your_period", "Only the teacher taking this period today can open its register.", 403);
        return entry;
    }

    /// <summary>
    /// The saved marks of a register; a student on approved leave for the day who has no saved
    /// mark shows as <c>leave</c> — a view over the approval, never a write.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, string>> MarksWithLeaveAsync(Guid registerId, IReadOnlyList<RosterStudent> students, DateOnly date)
    {
        var marks = (await _db.QueryAsync<(Guid student_id, string status)>(
            "SELECT student_id, status FROM attendance_marks WHERE register_id = @r", new { r = registerId })).ToDictionary(m => m.student_id, m => m.status);
        // TryAdd never replaces a saved mark, so a teacher's explicit mark wins over approved
        // leave; leave shown this way is never stored unless the teacher saves it.
        foreach (var id in await LeaveRequests.OnLeaveAsync(_db, students.Select(s => s.id).ToArray(), date))
            marks.TryAdd(id, "leave");
        return marks;
    }

    /// <summary>
    /// The students enrolled in a section on a date, with the subject-group filter: a period
    /// taken under a group sees that group's roster.
    /// </summary>
    public async Task<IReadOnlyList<RosterStudent>> RosterAsync(Guid sectionId, string? groupKey, DateOnly date) =>
        (await _db.QueryAsync<RosterStudent>(
            "SELECT s.id, s.full_name, s.full_name_ur, s.admission_no, e.roll_no\n" +
            "FROM enrollments e JOIN students s ON s.id = e.student_id\n" +
            "WHERE e.section_id = @sec AND e.status = 'active' AND e.starts_on <= @d::date AND (e.ends_on IS NULL OR e.ends_on >= @d::date)\n" +
            "  AND (@g::text IS NULL OR e.subject_groups @> jsonb_build_array(@g::text))\n" +
            "ORDER BY e.roll_no NULLS LAST, s.full_name",
            new { sec = sectionId, d = SchoolDates.P(date), g = string.IsNullOrEmpty(groupKey) ? null : groupKey })).ToList();

    public sealed class Register
    {
        public Guid id { get; set; }
        public Guid campus_id { get; set; }
        public Guid section_id { get; set; }
        public DateOnly date { get; set; }
        public Guid? entry_id { get; set; }
        public string? group_key { get; set; }
        public string status { get; set; } = "draft";
        public Guid taken_by { get; set; }
        public DateTime? submitted_at { get; set; }
    }

    public sealed class Scope
    {
        public Guid id { get; set; }
        public Guid section_id { get; set; }
        public string? group_key { get; set; }
        public Guid? teacher_id { get; set; }
        public Guid? class_teacher_id { get; set; }
        public int? weekday { get; set; }
        public int? period_no { get; set; }
    }

    public sealed class RosterStudent
    {
        public Guid id { get; set; }
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string admission_no { get; set; } = "";
        public string? roll_no { get; set; }
    }

    public sealed record Opened(Register register, Scope entry, IReadOnlyList<RosterStudent> students, IReadOnlyDictionary<Guid, string> marks, bool read_only = false);
}
