/*
 * Builds an attendance report for one campus over a date range, optionally narrowed to one
 * section, and can export it as CSV. ReportAsync checks permission, resolves the range from the
 * inputs or the current session, and counts each student's marks campus-wide from one submitted
 * register per section and day. Among duplicate registers for a day, it keeps those without an
 * entry_id first, then the earliest submitted. It then joins those counts onto the active roster
 * and pools them into section and overall rates. Csv and CsvName take the returned Result.
 */
using System.Text;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Reports;

/// <summary>Section-level attendance between two dates. Students below the threshold are
/// flagged, and the sections roll up into an overall rate. A student's rate is present + late
/// over the days their section's register was submitted.</summary>
public sealed class SessionAttendance(CampusSession db)
{
    public async Task<Result> ReportAsync(string? from = null, string? to = null, Guid? sectionId = null,
        int threshold = 75)
    {
        // The permission check runs before any query, so nothing is read for a caller who fails
        // it.
        await new Authorizer(db).RequireAsync("reports.attendance");
        var campus = db.Campus;

        // The current session supplies the default start date and is echoed back as SessionInfo;
        // it is null when no session is flagged current.
        var session = await db.FirstOrDefaultAsync<SessionRow>(
            "SELECT id, name, starts_on, ends_on FROM academic_sessions WHERE campus_id = @c AND is_current LIMIT 1",
            new { c = campus });

        var today = Clock.Today();
        // The start is the parsed from date, else the session start, else the first of the current
        // month.
        var f = Ymd(from) ?? (session?.starts_on is { } s ? DateOnly.FromDateTime(s) : new DateOnly(today.Year, today.Month, 1));
        // An end date that is missing, unparseable or later than today becomes today. If the start
        // falls after the end, the BETWEEN filters match nothing and every count is zero.
        var t = Ymd(to) is { } d && d < today ? d : today;
        var args = new { c = campus, f = f.ToDateTime(TimeOnly.MinValue), t = t.ToDateTime(TimeOnly.MinValue), sec = sectionId };

        // A day with two submitted registers for a section counts once.
        var counts = (await db.QueryAsync<Counts>(
            "WITH day_reg AS (\n" +
            "    SELECT DISTINCT ON (r.section_id, r.date) r.id, r.section_id, r.date\n" +
            "    FROM attendance_registers r\n" +
            "    WHERE r.campus_id = @c AND r.status = 'submitted' AND r.date BETWEEN @f::date AND @t::date\n" +
            "    ORDER BY r.section_id, r.date, (r.entry_id IS NOT NULL), r.submitted_at\n" +
            ")\n" +
            "SELECT m.student_id,\n" +
                   "(count(*) FILTER (WHERE m.status = 'present'))::int AS present,\n" +
                   "(count(*) FILTER (WHERE m.status = 'late'))::int AS late,\n" +
                   "(count(*) FILTER (WHERE m.status = 'absent'))::int AS absent,\n" +
                   "(count(*) FILTER (WHERE m.status = 'leave'))::int AS leave,\n" +
                   "count(*)::int AS marked,\n" +
                   "max(d.date) FILTER (WHERE m.status = 'absent') AS last_absent\n" +
            "FROM day_reg d JOIN attendance_marks m ON m.register_id = d.id\n" +
            "GROUP BY m.student_id", args))
            .ToDictionary(c => c.student_id);

        // This counts distinct dates across all sections of the campus, even when sectionId is
        // given.
        var days = await db.ScalarAsync<int>(
            "SELECT count(DISTINCT date)::int FROM attendance_registers WHERE campus_id = @c AND status = 'submitted' AND date BETWEEN @f::date AND @t::date",
            args);

        // The sectionId filter applies only here; the counts above were taken campus-wide and are
        // looked up per student. This ordering fixes the row order and, through GroupBy, the
        // section order.
        var raw = await db.QueryAsync<StudentRow>(
            "SELECT s.id, s.full_name, s.admission_no, e.roll_no, e.section_id, c.name || ' ' || sec.name AS section\n" +
            "FROM enrollments e JOIN students s ON s.id = e.student_id JOIN sections sec ON sec.id = e.section_id JOIN school_classes c ON c.id = sec.class_id\n" +
            "WHERE e.campus_id = @c AND e.status = 'active' AND s.status = 'active' AND (@sec::uuid IS NULL OR e.section_id = @sec)\n" +
            "ORDER BY c.level_order, sec.name, e.roll_no", args);

        var rows = raw.Select(s =>
        {
            // A student with no marks in range gets null here, so their counts are zero,
            // Percentage is null, Below is false, and they count toward UnmarkedStudents.
            counts.TryGetValue(s.id, out var c);
            var marked = c?.marked ?? 0;
            // For example, 15 present and 3 late out of 20 marks passes 18 over 20 to
            // ReportMath.Pct.
            double? pct = marked > 0 ? ReportMath.Pct((decimal)((c?.present ?? 0) + (c?.late ?? 0)), marked) : null;
            return new Row(s.id, s.full_name, s.admission_no, s.roll_no, s.section_id, s.section,
                c?.present ?? 0, c?.late ?? 0, c?.absent ?? 0, c?.leave ?? 0, marked, pct,
                pct is { } p && p < threshold, c?.last_absent?.ToString("yyyy-MM-dd", En));
        }).ToList();

        // The section rate pools marks rather than averaging student rates: students at 9 of 10
        // and 1 of 2 give 10 of 12.
        var sections = rows.GroupBy(r => r.SectionId).Select(g =>
        {
            var marked = g.Sum(r => r.Marked);
            return new SectionLine(g.First().Section, g.Key, g.Count(), marked,
                marked > 0 ? ReportMath.Pct((decimal)(g.Sum(r => r.Present) + g.Sum(r => r.Late)), (decimal)marked) : null,
                g.Count(r => r.Below));
        }).ToList();

        // The overall rate pools every row's marks the same way.
        var markedTotal = rows.Sum(r => r.Marked);
        return new Result(f.ToString("yyyy-MM-dd", En), t.ToString("yyyy-MM-dd", En), days, threshold,
            rows, sections, markedTotal > 0 ? ReportMath.Pct((decimal)(rows.Sum(r => r.Present) + rows.Sum(r => r.Late)), (decimal)markedTotal) : null,
            rows.Count(r => r.Below), rows.Count(r => r.Marked == 0),
            session is null ? null : new SessionInfo(session.id, session.name, DateOnly.FromDateTime(session.starts_on), DateOnly.FromDateTime(session.ends_on)));
    }

    public static byte[] Csv(Result r, bool onlyBelow = false)
    {
        // The byte order mark is placed in the text itself, because UTF8Encoding(false) writes
        // none, and spreadsheet programs use it to read the file as UTF-8.
        var sb = new StringBuilder("\uFEFF");
        sb.Append(ReportMath.CsvLine($"Attendance {r.From} to {r.To}", $"{r.Days} school days with registers",
            "percentage = (present + late) / marked days"));
        sb.Append(ReportMath.CsvLine("Admission no", "Name", "Class", "Roll", "Marked days", "Present", "Late", "Absent", "Leave", "Attendance %"));
        // onlyBelow filters data rows only; the title row still reports the full Days count.
        foreach (var x in r.Rows.Where(x => !onlyBelow || x.Below))
            sb.Append(ReportMath.CsvLine(x.AdmissionNo, x.FullName, x.Section, x.RollNo, x.Marked,
                x.Present, x.Late, x.Absent, x.Leave, x.Percentage));
        return new UTF8Encoding(false).GetBytes(sb.ToString());
    }

    public static string CsvName(Result r) => $"attendance-{r.From}-to-{r.To}.csv";

    /// <summary>
    /// Only a ten-character yyyy-MM-dd string parses; anything else yields null and the caller's
    /// fallback applies.
    /// </summary>
    private static DateOnly? Ymd(string? v) => v is { Length: 10 } && DateOnly.TryParseExact(v, "yyyy-MM-dd", En, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Property names match the SQL column aliases.
    /// </summary>
    private sealed class Counts
    {
        public Guid student_id { get; set; }
        public int present { get; set; }
        public int late { get; set; }
        public int absent { get; set; }
        public int leave { get; set; }
        public int marked { get; set; }
        /// <summary>
        /// Null when the student has no absent mark in range, since max over an empty FILTER is
        /// NULL.
        /// </summary>
        public DateTime? last_absent { get; set; }
    }
    private sealed class StudentRow
    {
        public Guid id { get; set; }
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
        public string? roll_no { get; set; }
        public Guid section_id { get; set; }
        public string section { get; set; } = "";
    }
    private sealed class SessionRow
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public DateTime starts_on { get; set; }
        public DateTime ends_on { get; set; }
    }

    /// <summary>
    /// Below is true only for a non-null Percentage strictly under the threshold, so exactly 75
    /// with the default is not flagged.
    /// </summary>
    public sealed record Row(Guid Id, string FullName, string AdmissionNo, string? RollNo, Guid SectionId, string Section,
        int Present, int Late, int Absent, int Leave, int Marked, double? Percentage, bool Below, string? LastAbsent);
    public sealed record SectionLine(string Section, Guid SectionId, int Students, int Marked, double? Percentage, int Below);
    public sealed record SessionInfo(Guid Id, string Name, DateOnly StartsOn, DateOnly EndsOn);
    /// <summary>
    /// Below and UnmarkedStudents are counted over all rows; Overall is null when no row has marks.
    /// </summary>
    public sealed record Result(string From, string To, int Days, int Threshold,
        IReadOnlyList<Row> Rows, IReadOnlyList<SectionLine> Sections, double? Overall,
        int Below, int UnmarkedStudents, SessionInfo? Session);

    /// <summary>Invariant culture, so dates are written and parsed as yyyy-MM-dd whatever the
    /// thread's culture.</summary>
    private static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.InvariantCulture;
}
