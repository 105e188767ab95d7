/*
 * Answers what a student or teacher has on at a given instant. ForStudentAsync and ForTeacherAsync
 * each hand ResolveAsync a callback that loads only their holder's entries and one that resolves
 * another date for the same holder; ScheduleAsync and TimetableAsync pick the bell schedule and
 * timetable in force. ViewAsync then turns the built timeline into a Day with its phase, current
 * and next item, headline and, when the day is over or has no lessons, the next school day found
 * by resolving later dates through that callback.
 */
using DraraRix.Core.Data;
using System.Globalization;

namespace DraraRix.Core.Academics;

/// <summary>
/// Resolves what a person can see right now at the given instant — the answer
/// behind "timetable & what's now?" on every surface, app and web. Everything
/// reads live published data: a publish, a substitution or a cancellation is
/// visible on the next call.
///
/// Statuses: school_day, no_school, holiday (reason returned), free_day,
/// not_enrolled. A school day is further split into phases: before_school,
/// in_school, after_school.
///
/// This class is transport-free: it speaks domain values and the client maps
/// them to whatever its transport serialises.
/// </summary>
public sealed partial class TimetableResolver(CampusSession db)
{
    /// <summary>
    /// The entry columns with only the timetable and weekday filter; the holder queries below carry
    /// the same column list with their own filters added.
    /// </summary>
    private const string EntrySelect =
        """
        SELECT t.id, t.period_no::int AS period_no, t.section_id, t.group_key, t.teacher_id, t.room_id, sub.name AS subject, sub.name_ur AS subject_ur,
               r.name AS room, u.name AS teacher, c.name AS class_name, sec.name AS section_name
        FROM timetable_entries t
        JOIN subjects sub ON sub.id = t.subject_id JOIN sections sec ON sec.id = t.section_id JOIN school_classes c ON c.id = sec.class_id
        LEFT JOIN rooms r ON r.id = t.room_id LEFT JOIN users u ON u.id = t.teacher_id
        WHERE t.timetable_id = @tt AND t.weekday = @wd
        """;

    /// <summary>
    /// A student's day: every scheduled period for their section/shift/session.
    /// Published timetables only.
    /// </summary>
    public async Task<Day> ForStudentAsync(Guid studentId, DateTime at)
    {
        var date = DateOnly.FromDateTime(at);
        // Only an active enrollment covering the date counts; the shift comes from the section,
        // not the enrollment.
        var enrollment = await db.FirstOrDefaultAsync<Enrollment>(
            "SELECT e.section_id, e.session_id, e.subject_groups::text AS subject_groups, e.campus_id, s.shift\n" +
            "FROM enrollments e JOIN sections s ON s.id = e.section_id\n" +
            "WHERE e.student_id = @st AND e.starts_on <= @d::date AND (e.ends_on IS NULL OR e.ends_on >= @d::date) AND e.status IN ('active')\n" +
            "LIMIT 1",
            new { st = studentId, d = date.P() });
        // A null next callback means no next-school-day lookup for someone who is not enrolled.
        if (enrollment is null) return await ViewAsync(at, "not_enrolled", [], "Not enrolled on this date.", null);

        // subject_groups is JSON array text; null or empty reads as no groups. With ["bio"], the
        // query below keeps entries whose group_key is null or "bio", so ungrouped lessons always
        // show.
        var groups = System.Text.Json.JsonSerializer.Deserialize<string[]>(
            string.IsNullOrEmpty(enrollment.subject_groups) ? "[]" : enrollment.subject_groups)
            ?? Array.Empty<string>();

        // The next callback re-runs ForStudentAsync for a later date, so that day's enrollment is
        // looked up afresh.
        return await ResolveAsync(enrollment.campus_id, enrollment.session_id, enrollment.shift, at,
            async (tt, wd) => (await db.QueryAsync<Entry>(
                """
                SELECT t.id, t.period_no::int AS period_no, t.section_id, t.group_key, t.teacher_id, t.room_id, sub.name AS subject, sub.name_ur AS subject_ur,
                       r.name AS room, u.name AS teacher, c.name AS class_name, sec.name AS section_name
                FROM timetable_entries t
                JOIN subjects sub ON sub.id = t.subject_id JOIN sections sec ON sec.id = t.section_id JOIN school_classes c ON c.id = sec.class_id
                LEFT JOIN rooms r ON r.id = t.room_id LEFT JOIN users u ON u.id = t.teacher_id
                WHERE t.timetable_id = @tt AND t.weekday = @wd AND t.section_id = @sec AND (t.group_key IS NULL OR t.group_key = ANY(@groups))
                ORDER BY t.period_no, t.group_key NULLS FIRST, t.id
                """, new { tt, wd, sec = enrollment.section_id, groups })).ToList(), null, d => ForStudentAsync(studentId, d));
    }

    /// <summary>
    /// A teacher's day: their own periods plus any period they cover as
    /// substitute.
    /// </summary>
    public Task<Day> ForTeacherAsync(Guid userId, Guid campusId, Guid sessionId, string shift, DateTime at)
    {
        // The date matters only for substitutions: a teacher also gets any entry they cover that
        // day, and passing userId as viewer lets Items mark covering and covered periods.
        var date = DateOnly.FromDateTime(at);
        return ResolveAsync(campusId, sessionId, shift, at,
            async (tt, wd) => (await db.QueryAsync<Entry>(
                """
                SELECT t.id, t.period_no::int AS period_no, t.section_id, t.group_key, t.teacher_id, t.room_id, sub.name AS subject, sub.name_ur AS subject_ur,
                       r.name AS room, u.name AS teacher, c.name AS class_name, sec.name AS section_name
                FROM timetable_entries t
                JOIN subjects sub ON sub.id = t.subject_id JOIN sections sec ON sec.id = t.section_id JOIN school_classes c ON c.id = sec.class_id
                LEFT JOIN rooms r ON r.id = t.room_id LEFT JOIN users u ON u.id = t.teacher_id
                WHERE t.timetable_id = @tt AND t.weekday = @wd AND (t.teacher_id = @u OR t.id IN (SELECT entry_id FROM substitutions WHERE date = @d::date AND substitute_id = @u))
                ORDER BY t.period_no, c.level_order, sec.name, t.group_key NULLS FIRST, t.id
                """, new { tt, wd, u = userId, d = date.P() })).ToList(), userId, d => ForTeacherAsync(userId, campusId, sessionId, shift, d));
    }

    /// <summary>The bell schedule effective for this date and shift, with a
    /// same-day override from the campus calendar taking precedence.</summary>
    public async Task<Schedule?> ScheduleAsync(Guid campusId, string shift, DateOnly date)
    {
        // Any calendar row for the date is read; only a schedule_override kind with a schedule id
        // replaces the normal choice.
        var day = await db.FirstOrDefaultAsync<(string kind, Guid? schedule_id)?>(
            "SELECT kind, schedule_id FROM calendar_days WHERE campus_id = @c AND date = @d::date LIMIT 1",
            new { c = campusId, d = date.P() });
        if (day is { kind: "schedule_override", schedule_id: { } overrideId })
            return await db.FirstOrDefaultAsync<Schedule>(
                "SELECT id, name FROM bell_schedules WHERE id = @id", new { id = overrideId });
        // The weekday is sent as a one-element JSON array, such as "[3]", and @> matches a
        // schedule whose weekdays array contains it; among matches, higher priority wins, then the
        // later effective_from.
        return await db.FirstOrDefaultAsync<Schedule>(
            "SELECT id, name FROM bell_schedules\n" +
            "WHERE campus_id = @c AND shift = @s AND effective_from <= @d::date AND (effective_to IS NULL OR effective_to >= @d::date) AND weekdays @> @wd::jsonb\n" +
            "ORDER BY priority DESC, effective_from DESC LIMIT 1",
            new { c = campusId, s = shift, d = date.P(), wd = $"[{SchoolDates.IsoWeekday(date)}]" });
    }

    /// <summary>
    /// Superseded timetables stay eligible so a past date resolves against the one in force then;
    /// the latest effective_from not after the date wins, ties by version, and drafts are never
    /// used.
    /// </summary>
    public Task<Timetable?> TimetableAsync(Guid campusId, Guid sessionId, string shift, DateOnly date) =>
        db.FirstOrDefaultAsync<Timetable>(
            "SELECT id, version, effective_from, status FROM timetables\n" +
            "WHERE campus_id = @c AND session_id = @s AND shift = @sh AND status IN ('published', 'superseded') AND effective_from <= @d::date\n" +
            "ORDER BY effective_from DESC, version DESC LIMIT 1",
            new { c = campusId, s = sessionId, sh = shift, d = date.P() });

    /// <summary>
    /// Rows mapped from the entry queries by column alias, which is why the names are snake_case.
    /// </summary>
    internal sealed class Entry
    {
        public Guid id { get; set; }
        public int period_no { get; set; }
        public Guid section_id { get; set; }
        public string? group_key { get; set; }
        public Guid teacher_id { get; set; }
        public Guid? room_id { get; set; }
        public string subject { get; set; } = "";
        public string? subject_ur { get; set; }
        public string? room { get; set; }
        public string? teacher { get; set; }
        public string class_name { get; set; } = "";
        public string section_name { get; set; } = "";
    }

    /// <summary>
    /// One substitution of an entry on a date; a null substitute_id leaves the regular teacher in
    /// place, while cancelled and room still apply.
    /// </summary>
    internal sealed class Sub
    {
        public Guid entry_id { get; set; }
        public Guid? substitute_id { get; set; }
        public string? substitute { get; set; }
        public bool cancelled { get; set; }
        public string? reason { get; set; }
        public string? room { get; set; }
    }

    /// <summary>
    /// start and end are zero-padded "HH:MM" text from to_char, so ordinal string comparison orders
    /// them as times; period_no is null for slots that are not periods.
    /// </summary>
    internal sealed class Slot
    {
        public int? period_no { get; set; }
        public string kind { get; set; } = "";
        public string label { get; set; } = "";
        public string start { get; set; } = "";
        public string end { get; set; } = "";
    }

    /// <summary>
    /// Maps the one enrollment row; subject_groups stays JSON text until ForStudentAsync parses it.
    /// </summary>
    private sealed class Enrollment
    {
        public Guid section_id { get; set; }
        public Guid session_id { get; set; }
        public string shift { get; set; } = "morning";
        public string? subject_groups { get; set; }
        public Guid campus_id { get; set; }
    }

    // One item of the day's timeline. Lesson fields are null on non-period
    // slots.
    public sealed class Item
    {
        public int? period_no { get; set; }
        public string kind { get; set; } = "";
        public string label { get; set; } = "";
        public Guid? entry_id { get; set; }
        public Guid? section_id { get; set; }
        public string? subject { get; set; }
        public string? subject_ur { get; set; }
        public string? @class { get; set; }
        public string? group_key { get; set; }
        public string? teacher { get; set; }
        public string? regular_teacher { get; set; }
        /// <summary>
        /// True only when a substitute is assigned; regular_teacher then keeps the timetabled name.
        /// </summary>
        public bool substituted { get; set; }
        public string? room { get; set; }
        public bool room_changed { get; set; }
        public bool cancelled { get; set; }
        /// <summary>
        /// covered_by_other and covering are set only for a teacher viewer: the first when someone
        /// else covers the viewer's lesson, the second when the viewer covers another's.
        /// </summary>
        public bool covered_by_other { get; set; }
        public bool covering { get; set; }
        public string start { get; set; } = "";
        public string end { get; set; } = "";
    }

    public sealed record Schedule(Guid id, string name);

    /// <summary>
    /// at is the instant as "HH:mm"; headline is the filled text, while headline_template and
    /// headline_args let a client fill it in its own language.
    /// </summary>
    public sealed record Day(string date, string at, string status, string phase,
        string? headline, string? headline_template, IReadOnlyDictionary<string, string> headline_args, string? schedule,
        IReadOnlyList<Item> items, Item? current, Item? next, NextSchoolDay? next_school_day);

    /// <summary>
    /// starts is the start of that day's first timeline item, or null when it has none.
    /// </summary>
    public sealed record NextSchoolDay(string date, string label, string? starts);

    /// <summary>
    /// status is "published" or "superseded", the only two TimetableAsync selects.
    /// </summary>
    public sealed class Timetable
    {
        public Guid id { get; set; }
        public int version { get; set; }
        public string status { get; set; } = "";
        public DateOnly effective_from { get; set; }
    }

    // The day's phase — before / in / after school — and its headline. The
    // headline template uses :name placeholders filled from its args, so a
    // client can render it in its own language.
    private bool _probing; // day-probing ahead must not probe again and again

    /// <param name="next"> resolves another day for the same holder, used to
    /// find the next school day when there is none today; null = holder unknown.</param>
    private async Task<Day> ViewAsync(DateTime at, string status, List<Item> items, string? message, Func<DateTime, Task<Day>>? next, Schedule? schedule = null)
    {
        // Invariant "HH:mm" matches the slot times' format, so the string comparisons below work
        // as clock comparisons.
        var now = at.ToString("HH:mm", CultureInfo.InvariantCulture);
        Item? current = null, upNext = null;
        foreach (var item in items)
        {
            // The end is exclusive: with a 09:00–09:40 period, 09:40 is no longer current.
            // Cancelled items are never current or next.
            if (string.CompareOrdinal(item.start, now) <= 0 && string.CompareOrdinal(now, item.end) < 0 && !item.cancelled && current is null) current = item;
            // Items are in slot order, so the first later start is the soonest upcoming item.
            if (string.CompareOrdinal(item.start, now) > 0 && upNext is null && !item.cancelled) upNext = item;
        }

        // Other statuses become the phase as they are. On a school day the first and last timeline
        // items bound it: with 08:00 to 13:30, 07:45 is before_school and 13:30 is already
        // after_school.
        var phase = status is not "school_day"
            ? status
            : items.Count == 0
                ? "no_school"
                : string.CompareOrdinal(now, items[0].start) < 0
                    ? "before_school"
                    : string.CompareOrdinal(now, items[^1].end) >= 0 ? "after_school" : "in_school";

        // When there's no school today, name the next day that has some — the
        // answer "Free day" alone doesn't carry. Only worth the lookups for
        // phases that end the day; probing stops at the first school day.
        NextSchoolDay? nextDay = null;
        // _probing is an instance field, so the resolutions made by next below see it set and skip
        // their own lookup; the search never nests deeper than one level.
        if (next is not null && !_probing && (phase is "after_school" or "holiday" or "no_school" or "free_day"))
        {
            _probing = true;
            try
            {
                var date = DateOnly.FromDateTime(at);
                var probe = date.AddDays(1);
                for (var i = 0; i < 14; i++)
                {
                    // Each candidate is resolved at 00:01, and a school_day status ends the
                    // search; after fourteen days without one, next_school_day stays null.
                    var candidate = await next(probe.ToDateTime(new TimeOnly(0, 1)));
                    if (candidate.status is "school_day")
                    {
                        nextDay = new NextSchoolDay(
                            SchoolDates.Ymd(probe),
                            SchoolDates.DayLabel(probe),
                            candidate.items.Count > 0 ? candidate.items[0].start : null);
                        break;
                    }
                    probe = probe.AddDays(1);
                }
            }
            finally { _probing = false; }
        }

        // before_school turns the first start into 12-hour text, so "08:05" becomes "8:05 AM";
        // in_school has no headline.
        var headline = phase switch
        {
            "holiday" => ("Holiday — :reason", new Dictionary<string, string> { ["reason"] = message ?? "" }),
            "before_school" => ("School starts at :time", new Dictionary<string, string> { ["time"] = TimeOnly.ParseExact(items[0].start, "HH:mm", CultureInfo.InvariantCulture).ToString("h:mm tt", CultureInfo.InvariantCulture) }),
            "after_school" => ("Today’s classes have ended", new Dictionary<string, string>()),
            "no_school" or "not_enrolled" or "free_day" => (message, new Dictionary<string, string>()),
            _ => ((string?)null, new Dictionary<string, string>()),
        };

        // The headline text is filled from its args here, and the template and args are also
        // returned unfilled.
        return new Day(SchoolDates.Ymd(DateOnly.FromDateTime(at)), now, status, phase,
            headline.Item1 is null ? null : Text.Fill(headline.Item1, headline.Item2),
            headline.Item1, headline.Item2, schedule?.name, items, current, upNext, nextDay);
    }
}
