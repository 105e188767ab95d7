using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Settings;

namespace DraraRix.Core.Academics;

/// <summary>
/// The teacher's own morning. Everything the summary and the register
/// card need, answered server-side so no client re-derives it. Requires the
/// attendance.mark permission; everyone with a timetable entry today gets a card.
/// </summary>
public sealed class TeacherDay
{
    private readonly CampusSession db;
    public TeacherDay(CampusSession db) { this.db = db; }

    /// Teacher Home: today's timetable, the registers already taken
    /// for its entries, and the sections this teacher is class teacher of.
    public sealed record View(
        TimetableResolver.Day day,
        IReadOnlyDictionary<Guid, string> registers,
        IReadOnlyList<MyClass> classes,
        bool weekend,
        bool can_correct,
        string mode = "daily"
    );

    public sealed record MyClass(Guid id, string label, string status);

    /// <summary>
    /// The date is taken from at as given, so callers pass school-local time (see
    /// SchoolDates.KarachiAt).
    /// </summary>
    public async Task<View> TodayAsync(DateTime at)
    {
        var auth = new Authorizer(db);
        // Throws before any data is read when the permission is missing.
        await auth.RequireAsync("attendance.mark");
        var session = await CampusFacts.CurrentSessionAsync(db, db.Campus)
            ?? throw new DomainError("not_found", "No current session.", 404);
        // Assumes an authenticated session; a null UserId throws here.
        var uid = db.UserId!.Value;
        var d = DateOnly.FromDateTime(at);
        var day = await new TimetableResolver(db).ForTeacherAsync(uid, db.Campus, session.id, "morning", at);
        // Every entry unit may have a register on its own row (X and 10-A sit
        // the same period but each take an attendance register).
        var unitIds = day.items.Where(i => i.entry_id != null).Select(i => i.entry_id!.Value).Distinct().ToArray();
        var rows = await db.QueryAsync<(Guid, string)>(
            "SELECT entry_id, status FROM attendance_registers WHERE date = @d::date AND entry_id = ANY(@ids)",
            new { d = SchoolDates.P(d), ids = unitIds });
        // If several registers exist for one entry on the date, an arbitrary one's status is kept,
        // since the query has no ORDER BY.
        var regs = rows.GroupBy(r => r.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
        var classes = (await db.QueryAsync<MyClass>(
            @"SELECT s.id, c.name || ' ' || s.name AS label,
       (SELECT r.status FROM attendance_registers r WHERE r.section_id = s.id AND r.entry_id IS NULL AND r.date = @d::date LIMIT 1) AS status
FROM sections s JOIN school_classes c ON c.id = s.class_id
WHERE s.session_id = @s AND s.class_teacher_id = @u ORDER BY c.level_order, s.name",
            new { s = session.id, u = uid, d = SchoolDates.P(d) })).ToList();
        var weekend = SchoolDates.IsWeekend(d);
        // Only reported to the client here; correction itself is not gated in this method.
        var canCorrect = await auth.CanAsync("attendance.correct");
        // The day is Morning or Daily; the mode arrives as data.
        var mode = await new AttendanceMode(db).GetAsync();
        return new View(
            day, regs, classes,
            weekend: weekend,
            can_correct: canCorrect,
            mode: mode);
    }

    /// <summary>
    /// The register card for a period unit (header). period_no is the same
    /// value the timetable day carries.
    /// </summary>
    public sealed class RegisterInfo
    {
        public string subject { get; set; } = "";
        public string class_name { get; set; } = "";
        public string section_name { get; set; } = "";
        public string? group_key { get; set; }
        public int? period_no { get; set; }
        public string? room { get; set; }
    }

    public Task<RegisterInfo?> PeriodInfoAsync(Guid entryId)
    {
        // Returns null for an unknown entry; the LEFT JOIN leaves room null when no room is set.
        return db.FirstOrDefaultAsync<RegisterInfo>(
            @"SELECT s.name AS subject, c.name AS class_name, sec.name AS section_name, t.group_key, t.period_no::int AS period_no, r.name AS room
FROM timetable_entries t JOIN subjects s ON s.id = t.subject_id JOIN sections sec ON sec.id = t.section_id
JOIN school_classes c ON c.id = sec.class_id LEFT JOIN rooms r ON r.id = t.room_id WHERE t.id = @id",
            new { id = entryId });
    }

    public Task<RegisterInfo?> DailyInfoAsync(Guid sectionId)
    {
        // group_key, period_no and room stay null, since a daily register has no period.
        return db.FirstOrDefaultAsync<RegisterInfo>(
            @"SELECT 'Daily register' AS subject, c.name AS class_name, sec.name AS section_name FROM sections sec JOIN school_classes c ON c.id = sec.class_id WHERE sec.id = @id",
            new { id = sectionId });
    }
}
