using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Settings;

namespace DraraRix.Core.Academics;

/// <summary>
/// The daily attendance screen's two answers:
///
///   DayAsync          what attendance looks like *right now*
///                     — every period of the live timetable,
///                     and every section of the day
///   AbsenteesAsync    who is absent today.
///
/// A period's state is one of:
///     upcoming  = the period starts later than `now`
///     cancelled = a substitution for it on that date is cancelled
///     submitted = the register is closed — the teacher hit Submit
///     draft     = a register exists for it, but has not been submitted
///     missing   = the period has begun and there is no register for it.
///
/// Percentage is present (late included) ÷ marked — what the teacher entered, not the roster.
/// </summary>
public sealed class AttendanceReport(CampusSession db)
{
    /// <summary>Every key of the contract, always present, even for a section with nothing.</summary>
    public static readonly string[] TotalKeys =
        ["due", "submitted", "draft", "missing", "upcoming", "cancelled", "present", "late", "absent", "leave"];

    /// <summary>The student mark statuses a submitted register adds to the totals.</summary>
    private static readonly string[] Statuses = ["present", "late", "absent", "leave"];

    /// <summary>
    /// A new dictionary on every call, so each caller can increment its own copy.
    /// </summary>
    private static Dictionary<string, int> Zero() =>
        TotalKeys.ToDictionary(k => k, _ => 0);

    /// <summary>
    /// Whole minutes from start to now, rounded, and never negative. For example, now 09:47 and
    /// start 09:05 gives 42; now 08:50 and start 09:05 gives 0. Both strings must be exactly
    /// "hh:mm", or ParseExact throws.
    /// </summary>
    private static int Minutes(string now, string start) => Math.Max(0,
        (int)Math.Round((TimeSpan.ParseExact(now, @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture) -
                       TimeSpan.ParseExact(start, @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture)).TotalMinutes,
                       MidpointRounding.AwayFromZero));

    public async Task<Day> DayAsync(DateTime at)
    {
        // Throws before any query when the session lacks the permission.
        await new Authorizer(db).RequireAsync("reports.attendance");
        var campus = db.Campus;
        var date = DateOnly.FromDateTime(at);
        // 24-hour, invariant "HH:mm", which is the same shape as the to_char(..., 'HH24:MI')
        // values it is compared with.
        var now  = at.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        // With no current session there is no timetable and no daily rows, so only an empty day
        // can come back.
        var session = (await CampusFacts.CurrentSessionAsync(db, campus))?.id;
        var holiday = await db.ScalarAsync<string?>(
            "SELECT label FROM calendar_days WHERE campus_id = @c AND date = @d::date AND kind = 'holiday'",
            new { c = campus, d = SchoolDates.P(date) });
        var resolver = new TimetableResolver(db);
        var schedule = await resolver.ScheduleAsync(campus, "morning", date);
        var timetable = session is { } sid ? await resolver.TimetableAsync(campus, sid, "morning", date) : null;
        var mode = await new AttendanceMode(db).GetAsync();
        var empty = new Day(SchoolDates.Ymd(date), now, holiday, schedule?.name, [], [], [], Zero(), mode);
        // A holiday returns all-zero totals and no daily rows, even when registers exist for that
        // date.
        if (holiday is not null) return empty;

        // Day registers carry no timetable entry: one per section per day.
        var daily = await DailyAsync(campus, session, date, now, schedule, everySection: mode == "period");
        // In period mode only submitted day registers count, and only for their marks:
        // counted as periods they would bring `due` and `submitted` both up to the
        // section count.
        if (mode == "period")
            daily = daily.Where(d => d.state == "submitted").Select(d => { d.derived = true; return d; }).ToList();
        // In daily mode only day registers are reported. Because everySection is false then, only
        // sections with a class teacher appear.
        if (schedule is null || timetable is null || mode == "daily")
            return WithDaily(empty, [], daily);

        // Only slots of kind 'period' with a number can hold a timetable entry. Breaks and
        // unnumbered slots are skipped.
        var slots = (await db.QueryAsync<(int period_no, string start, string end)>(
            """
            SELECT period_no::int, to_char(starts_at, 'HH24:MI'), to_char(ends_at, 'HH24:MI') FROM bell_slots
            WHERE schedule_id = @id AND kind = 'period' AND period_no IS NOT NULL ORDER BY ordinal
            """, new { id = schedule.id }))
            // Where two slots share a period number, the later one in order wins.
            .GroupBy(s => s.period_no)
            .ToDictionary(g => g.Key, g => g.Last());

        var entries = (await db.QueryAsync<E>(
            """
            SELECT t.id, t.period_no::int AS period_no, t.section_id, t.group_key, s.name AS subject, u.name AS teacher, c.name || ' ' || sec.name AS section
            FROM timetable_entries t JOIN subjects s ON s.id = t.subject_id JOIN sections sec ON sec.id = t.section_id
            JOIN school_classes c ON c.id = sec.class_id LEFT JOIN users u ON u.id = t.teacher_id
            WHERE t.timetable_id = @tt AND t.weekday = @wd
            ORDER BY t.period_no, c.level_order, sec.name, t.group_key NULLS FIRST, t.id
            """,
            new { tt = timetable.id, wd = SchoolDates.IsoWeekday(date) })).ToList();
        // When there are no entries this array is empty, and the ANY(@ids) queries below return
        // nothing.
        var ids = entries.Select(e => e.id).ToArray();

        // A cancelled substitution cancels the period for the day.
        var subs = (await db.QueryAsync<(Guid entry, bool cancelled, string? name)>(
            "SELECT x.entry_id, x.cancelled, u.name FROM substitutions x LEFT JOIN users u ON u.id = x.substitute_id WHERE x.date = @d::date AND x.entry_id = ANY(@ids)",
            new { d = SchoolDates.P(date), ids }))
            .GroupBy(x => x.entry).ToDictionary(g => g.Key, g => g.First());

        // With several registers for one entry on one date, only the first row returned is used.
        var registers = (await db.QueryAsync<(Guid id, Guid entry, string status)>(
            "SELECT id, entry_id, status FROM attendance_registers WHERE date = @d::date AND entry_id = ANY(@ids)",
            new { d = SchoolDates.P(date), ids }))
            .GroupBy(r => r.entry).ToDictionary(g => g.Key, g => g.First());

        // Counts come from the marks themselves, not from totals stored on the register.
        var counts = await CountsAsync(registers.Values.Select(r => r.id).ToArray());

        var totals = Zero();
        var rows = new List<PeriodRow>();
        foreach (var e in entries)
        {
            // Entries whose period has no bell slot in this schedule are left out entirely, from
            // rows as well as totals.
            if (!slots.TryGetValue(e.period_no, out var slot)) continue;
            var sub = subs.GetValueOrDefault(e.id);
            // Presence is tested by key, because GetValueOrDefault returns a default tuple for
            // entries with no substitution.
            var substituted = subs.ContainsKey(e.id);
            var hasRegister = registers.TryGetValue(e.id, out var r);
            var marks = hasRegister && counts.TryGetValue(r.id, out var c) ? c : new Dictionary<string, int>();

            // Order decides precedence. A cancelled substitution outranks even a submitted
            // register, and a submitted register shows as submitted even before its slot starts.
            // Only after those does the start time matter: "upcoming" means the slot has not
            // begun, and a begun slot is "draft" or "missing" depending on whether a register
            // exists. Comparing "HH:mm" strings ordinally works because both are zero-padded
            // 24-hour times of equal length.
            var state = substituted && sub.cancelled ? "cancelled"
                      : hasRegister && r.status == "submitted" ? "submitted"
                      : string.CompareOrdinal(slot.start, now) > 0 ? "upcoming"
                      : hasRegister ? "draft"
                      : "missing";

            // Every state string produced above is a key of TotalKeys, so this never adds a key.
            totals[state]++;
            // `upcoming` and `cancelled` periods are not work that could be missed.
            if (state is not ("upcoming" or "cancelled")) totals["due"]++;
            // Only submitted periods add marks. Marks in a draft register show on the row but stay
            // out of the totals.
            if (state == "submitted")
                foreach (var k in Statuses) totals[k] += marks.GetValueOrDefault(k);

            rows.Add(new PeriodRow
            {
                entry_id = e.id, period_no = e.period_no, start = slot.start, end = slot.end,
                section = e.section + (e.group_key is { Length: > 0 } g ? " · " + g : ""), section_id = e.section_id, subject = e.subject,
                teacher = (substituted ? sub!.name : null) ?? e.teacher,
                substituted = substituted && sub!.name is not null, state = state,
                minutes_overdue = state is "missing" or "draft" ? Minutes(now, slot.start) : null,
                present = marks.GetValueOrDefault("present"), late = marks.GetValueOrDefault("late"),
                absent  = marks.GetValueOrDefault("absent"),  leave = marks.GetValueOrDefault("leave"),
            });
        }

        // Per section: how many periods are submitted and how many are outstanding,
        // with the marks of its first submitted period.
        var sections = rows.GroupBy(p => p.section_id).Select(ps =>
        {
            // Takes the submitted period with the lowest period number. Its marks stand for the
            // whole section.
            var latest = ps.OrderBy(p => p.period_no).FirstOrDefault(p => p.state == "submitted");
            // Zero when no period of the section is submitted, which makes percentage null.
            var marked = latest is null ? 0 : latest.present + latest.late + latest.absent + latest.leave;
            return new SectionRow
            {
                section = ps.First().section,
                periods = ps.Count(),
                submitted = ps.Count(p => p.state == "submitted"),
                missing   = ps.Count(p => p.state is "missing" or "draft"),
                present = latest is null ? null : latest.present + latest.late,
                absent  = latest?.absent, leave = latest?.leave,
                marked = marked, percentage = marked <= 0 ? null : SchoolDates.Round1((double)(latest!.present + latest.late) / marked * 100),
            };
        }).ToList();

        // The holiday is null here, since a holiday returned earlier.
        return WithDaily(new Day(SchoolDates.Ymd(date), now, null, schedule.name, rows, sections, [], totals, mode), rows, daily);
    }

    /// <summary>
    /// Per-status count of student marks for many registers at once.
    /// </summary>
    /// <returns>
    /// For each register that has marks, `status` → this register's student count in
    /// that status. Missing statuses default to `0` at the use site
    /// (`GetValueOrDefault`), so no explicit zero-fill is needed here.
    /// </returns>
    private async Task<Dictionary<Guid, Dictionary<string, int>>> CountsAsync(Guid[] registerIds)
    {
        var rows = await db.QueryAsync<(Guid register, string status, int n)>(
            """
            SELECT register_id, status, count(*)::int FROM attendance_marks
            WHERE register_id = ANY(@ids) GROUP BY register_id, status
            """, new { ids = registerIds });
        // A register with no marks has no key here. Callers fall back to an empty dictionary,
        // which reads as zeros.
        return rows.GroupBy(x => x.register).ToDictionary(g => g.Key, g => g.ToDictionary(x => x.status, x => x.n));
    }

    /// <summary>
    /// Daily rows: one per section of the session — every section when
    /// <c>everySection</c> is set, otherwise only those with a class teacher — with
    /// its day register (the one without a timetable entry), if there is one.
    /// Nothing on a weekend or without a current session.
    /// </summary>
    private async Task<List<DailyRow>> DailyAsync(Guid campus, Guid? sessionId, DateOnly date, string now, TimetableResolver.Schedule? schedule, bool everySection = false)
    {
        // Weekends and days without a current session give no daily rows. WithDaily then leaves
        // the totals untouched.
        if (sessionId is null || SchoolDates.IsWeekend(date)) return [];
        // Day registers are due from the first bell of the schedule; without one, from 08:00.
        var start = schedule is null ? "08:00"
            : await db.ScalarAsync<string?>("SELECT to_char(min(starts_at), 'HH24:MI') FROM bell_slots WHERE schedule_id = @id", new { id = schedule.id }) ?? "";

        // `@all` true lists every section of the session. False keeps only sections with a class
        // teacher.
        var sections = (await db.QueryAsync<(Guid id, string section, string? teacher)>(
            "SELECT s.id, c.name || ' ' || s.name, u.name FROM sections s JOIN school_classes c ON c.id = s.class_id LEFT JOIN users u ON u.id = s.class_teacher_id " +
            "WHERE s.campus_id = @c AND s.session_id = @s AND (@all OR s.class_teacher_id IS NOT NULL) ORDER BY c.level_order, s.name",
            new { c = campus, s = sessionId, all = everySection })).ToList();
        // The day registers: those without a timetable entry.
        var registers = (await db.QueryAsync<(Guid id, Guid section, string status)>(
            "SELECT id, section_id, status FROM attendance_registers WHERE date = @d::date AND entry_id IS NULL AND section_id = ANY(@ids)",
            new { d = SchoolDates.P(date), ids = sections.Select(s => s.id).ToArray() }))
            .GroupBy(r => r.section).ToDictionary(g => g.Key, g => g.First());
        // Missing statuses read as 0 through GetValueOrDefault.
        var marks = await CountsAsync(registers.Values.Select(r => r.id).ToArray());

        return sections.Select(s =>
        {
            // Day registers are keyed by section. If a section has several for one date, the first
            // row returned is used.
            var hasRegister = registers.TryGetValue(s.id, out var r);
            var cnt = hasRegister && marks.TryGetValue(r.id, out var m) ? m : new Dictionary<string, int>();
            // When the schedule has no bell slots, `start` is "". It then compares below any
            // `now`, so the row is never upcoming. The Length == 5 check below leaves
            // minutes_overdue null instead of passing "" to Minutes.
            var state = hasRegister && r.status == "submitted" ? "submitted" : string.CompareOrdinal(start, now) > 0 ? "upcoming"
                      : hasRegister ? "draft" : "missing";
            return new DailyRow
            {
                section_id = s.id, section = s.section, teacher = s.teacher, state = state, register_id = hasRegister ? r.id : null,
                minutes_overdue = state is "missing" or "draft" && start.Length == 5 ? Minutes(now, start) : null,
                present = cnt.GetValueOrDefault("present"), late = cnt.GetValueOrDefault("late"),
                absent = cnt.GetValueOrDefault("absent"), leave = cnt.GetValueOrDefault("leave"),
            };
        }).ToList();
    }

    /// <summary>
    /// Folds the day's daily rows into its totals and section rows.
    ///
    /// A derived row adds only its marks. Any other row counts its state, counts
    /// towards `due` unless it is upcoming, and adds its marks once submitted.
    /// Where a section's day register and a period register are both submitted, the
    /// period's marks are taken back out first, so no student is counted twice.
    /// </summary>
    private static Day WithDaily(Day day, List<PeriodRow> periods, List<DailyRow> daily)
    {
        // Without daily rows the totals and sections need no folding.
        if (daily.Count == 0) return day with { daily = daily };

        // Copied because Day.totals is read-only. The incoming Day stays unchanged, and `with`
        // builds the result.
        var totals = new Dictionary<string, int>(day.totals);
        var bySection = daily.ToDictionary(d => d.section_id);

        // A section submitted both by day and by period would count its students
        // twice: subtract the period's marks, the day register's are added below.
        foreach (var p in periods)
        {
            // Runs once per submitted period row. Every submitted period of a section whose day
            // register is also submitted has its marks removed, and the day register's marks are
            // then added once in the loop below.
            if (!bySection.TryGetValue(p.section_id, out var d) || d.state != "submitted" || p.state != "submitted") continue;
            totals["present"] -= p.present;
            totals["late"]    -= p.late;
            totals["absent"]  -= p.absent;
            totals["leave"]   -= p.leave;
        }

        foreach (var d in daily)
        {
            // A derived row counts for its marks only.
            if (d.derived)
            {
                totals["present"] += d.present;
                totals["late"] += d.late;
                totals["absent"] += d.absent;
                totals["leave"] += d.leave;
                continue;
            }
            // Daily states are submitted, upcoming, draft or missing, never cancelled, so each is
            // a valid key from TotalKeys.
            totals[d.state]++;
            if (d.state != "upcoming") totals["due"]++;
            if (d.state == "submitted")
            {
                totals["present"] += d.present;
                totals["late"]    += d.late;
                totals["absent"]  += d.absent;
                totals["leave"]   += d.leave;
            }
        }
        // Daily marks are per section; the per-section rows must carry them too — a
        // section with no period rows would otherwise disagree with its own header.
        var sections = day.sections.ToList();
        foreach (var d in daily.Where(d => d.state == "submitted"))
        {
            // All four statuses make up the denominator, including leave.
            var marked = d.present + d.late + d.absent + d.leave;
            // Sections are matched by display name, not id. A period row's name may carry a " ·
            // group" suffix, and such a row will not match.
            var i = sections.FindIndex(s => s.section == d.section);
            // A section with no period rows gets a new row with zero period counts, carrying only
            // the day register's marks.
            var s = i < 0 ? new SectionRow { section = d.section } : sections[i];
            // The day register's marks replace whatever the section's period marks were, and are
            // not added to them.
            s.present = d.present + d.late;
            s.absent = d.absent;
            s.leave = d.leave;
            s.marked = marked;
            s.percentage = marked <= 0 ? null : SchoolDates.Round1((double)(d.present + d.late) / marked * 100);
            // Marks the section's figures as coming from its day register, not from a period.
            s.daily = true;
            if (i < 0) sections.Add(s);
        }
        return day with { daily = daily, totals = totals, sections = sections };
    }

    /// <summary>Who is absent today, for the dashboard's absentee list.</summary>
    /// <remarks>
    /// Only submitted registers count. In period mode only period registers count,
    /// so `periods_absent` is the number of periods the student was marked absent;
    /// otherwise day registers count as well.
    /// </remarks>
    public async Task<IReadOnlyList<Absentee>> AbsenteesAsync(DateTime at)
    {
        // Same permission as DayAsync, checked before any query.
        await new Authorizer(db).RequireAsync("reports.attendance");
        // True only for the exact mode string "period". Any other mode also counts day registers.
        var pm = await new AttendanceMode(db).GetAsync() == "period";
        return (await db.QueryAsync<Absentee>(
            """
            SELECT s.id, s.full_name, s.admission_no, c.name || ' ' || sec.name AS section, count(*)::int AS periods_absent
            FROM attendance_marks m JOIN attendance_registers r ON r.id = m.register_id JOIN students s ON s.id = m.student_id
            JOIN sections sec ON sec.id = r.section_id JOIN school_classes c ON c.id = sec.class_id
            WHERE r.campus_id = @c AND r.date = @d::date AND r.status = 'submitted' AND m.status = 'absent' AND (NOT @pm OR r.entry_id IS NOT NULL)
            GROUP BY s.id, s.full_name, s.admission_no, c.name, sec.name, c.level_order
            ORDER BY c.level_order, s.full_name
            """, new { c = db.Campus, d = SchoolDates.P(DateOnly.FromDateTime(at)), pm })).ToList();
    }

    /// <remarks>The attendance day both screens render.</remarks>
    public sealed record Day(string date, string at, string? holiday, string? schedule,
        IReadOnlyList<PeriodRow> periods, IReadOnlyList<SectionRow> sections,
        IReadOnlyList<DailyRow> daily,
        IReadOnlyDictionary<string, int> totals,
        string mode = "daily");

    public sealed class PeriodRow
    {
        public Guid entry_id { get; set; }
        public int period_no { get; set; }
        public string start { get; set; } = "";
        public string end { get; set; } = "";
        public string section { get; set; } = "";
        public string subject { get; set; } = "";
        public string state { get; set; } = "";
        public Guid section_id { get; set; }
        public string? teacher { get; set; }
        public bool substituted { get; set; }
        public int? minutes_overdue { get; set; }
        public int present { get; set; }
        public int late { get; set; }
        public int absent { get; set; }
        public int leave { get; set; }
    }

    public sealed class SectionRow
    {
        public string section { get; set; } = "";
        public int periods { get; set; }
        public int submitted { get; set; }
        public int missing { get; set; }
        public int? present { get; set; }
        public int? absent { get; set; }
        public int? leave { get; set; }
        public int marked { get; set; }
        public double? percentage { get; set; }
        public bool daily { get; set; }
    }

    public sealed class DailyRow
    {
        public string section { get; set; } = "";
        public string state { get; set; } = "";
        public Guid section_id { get; set; }
        public string? teacher { get; set; }
        public Guid? register_id { get; set; }
        public int? minutes_overdue { get; set; }
        public int present { get; set; }
        public int late { get; set; }
        public int absent { get; set; }
        public int leave { get; set; }
        public bool derived { get; set; }
    }

    public sealed class Absentee
    {
        public Guid id { get; set; }
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
        public string section { get; set; } = "";
        public int periods_absent { get; set; }
    }

    /// <remarks>
    /// Private row shape: a timetable entry as the day's query reads it.
    /// </remarks>
    private sealed class E
    {
        public string subject { get; set; } = "";
        public string section { get; set; } = "";
        public Guid id { get; set; }
        public int period_no { get; set; }
        public Guid section_id { get; set; }
        public string? group_key { get; set; }
        public string? teacher { get; set; }
    }
}
