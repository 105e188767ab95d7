using System.Data;
using System.Text.RegularExpressions;
using DraraRix.Core.Academics;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Exams;

/// <summary>
/// Per-student remarks on a result card — teacher remark, principal remark,
/// conduct and co-curricular — plus the class attendance shown beside
/// them.
///
/// One row per (exam, student); rows are sparse — a student with no words
/// and no grades has no row, so a freshly opened sheet is a list of empty
/// boxes rather than a wall of empty rows.
///
/// The attendance on the card is COMPUTED, not typed: periods on register
/// entries are fine-grained timetable marking and never counted; only
/// day-level register marking is. For a combined (annual) exam the window
/// runs from the reopening day to the latest paper's day, across its parts.
/// </summary>
public sealed class ResultRemarks
{
    private readonly CampusSession db;

    public ResultRemarks(CampusSession db)
    {
        this.db = db;
        Auth = new Authorizer(db);
    }

    private Authorizer Auth { get; }

    /// <summary>Whether the caller is this section's class teacher (teacher
    /// remarks) or a principal-level viewer (principal remarks, and teacher
    /// remarks too). A department-only teacher — and a teacher with no
    /// campus at all — is neither: they can read a card, never write one.</summary>
    public async Task<Rights> RightsAsync(Guid sectionId)
    {
        var principal = await Auth.CanAsync("results.approve");
        // The class-teacher check runs only for users who may enter marks. A section outside the
        // caller's campus yields null, so that caller is not the class teacher.
        var teacher = await Auth.CanAsync("marks.enter")
            && await db.ScalarAsync<Guid?>("SELECT class_teacher_id FROM sections WHERE id = @id AND campus_id = @c",
                new { id = sectionId, c = db.Campus }) is { } ct
            && ct == db.UserId;
        // A principal-level viewer may also write teacher words, so the teacher flag includes
        // principal.
        return new(teacher || principal, principal);
    }

    /// <summary>The sections whose cards on this exam the user may write
    /// (all of the exam's sections when the user may approve results, own
    /// classes otherwise), with how many students each has and how many of
    /// those have a teacher remark already — the index the class teacher
    /// lands on.</summary>
    public async Task<IReadOnlyList<RemarkSection>> SectionsAsync(Guid examId)
    {
        var exam = await ExamService.RequireExamAsync(db, examId);
        var principal = await Auth.CanAsync("results.approve");
        var ids = (await new ResultService(db).SectionsOfAsync(exam)).ToArray();
        var rows = (await db.QueryAsync<(Guid id, string label)>("""
            SELECT sec.id, c.name || ' ' || sec.name AS label FROM sections sec JOIN school_classes c ON c.id = sec.class_id
            WHERE sec.id = ANY(@ids) AND (@all OR sec.class_teacher_id = @u) ORDER BY c.level_order, sec.name
            """, new { ids, all = principal, u = db.UserId })).ToList();
        var done = (await db.QueryAsync<(Guid id, int n)>("""
            SELECT e.section_id, count(*)::int AS n FROM result_remarks r JOIN enrollments e ON e.student_id = r.student_id AND e.status = 'active'
            WHERE r.exam_id = @e AND r.teacher_remark IS NOT NULL GROUP BY e.section_id
            """, new { e = exam.id })).ToDictionary(r => r.id, r => r.n);
        var size = (await db.QueryAsync<(Guid id, int n)>("""
            SELECT section_id, count(*)::int AS n FROM enrollments
            WHERE section_id = ANY(@ids) AND status = 'active' GROUP BY section_id
            """, new { ids = rows.Select(r => r.id).ToArray() })).ToDictionary(r => r.id, r => r.n);
        // A section with no active students, or no remarks yet, shows 0 rather than being left
        // out.
        return rows.Select(s => new RemarkSection(s.id, s.label,
            size.GetValueOrDefault(s.id), done.GetValueOrDefault(s.id))).ToList();
    }

    private static DomainError NotYours() => new(
        "forbidden",
        "Only the class teacher or the principal writes remarks for this class.",
        403);

    /// <summary>Everything the result-card sheet shows: the class's results
    /// with saved words and grades, the attendance window and counts, and
    /// the grade scheme. One path for the screen and the print sheet.</summary>
    public async Task<Sheet> SheetAsync(Guid examId, Guid sectionId)
    {
        var exam = await ExamService.RequireExamAsync(db, examId);
        var rights = await RightsAsync(sectionId);
        // Reading the sheet needs write rights as well, because it is the editing sheet.
        if (!rights.teacher) throw NotYours();
        var results = (await new ResultService(db).SectionResultsAsync(exam.id, sectionId)).students;
        var ids = results.Select(r => r.student_id).ToList();
        var saved = await SavedAsync(exam.id, ids);
        var (from, to) = await PeriodAsync(exam);
        var att = await AttendanceAsync(ids, from, to);
        var students = results.Select(r => new SheetStudent(r.student_id, r.name, r.roll_no, r.percentage, r.grade, r.result,
                saved.GetValueOrDefault(r.student_id), att.GetValueOrDefault(r.student_id)))
            .OrderBy(s => (s.roll_no ?? "~") + " " + s.name, NaturalOrder.Instance).ToList();
        // Students with no saved row get a null remarks value here.
        return new(exam, rights, from, to, students, Grades);
    }

    private async Task<Dictionary<Guid, Saved>> SavedAsync(Guid examId, IReadOnlyList<Guid> studentIds)
        => (await db.QueryAsync<(Guid student_id, string conduct, string co_curricular,
            string teacher_remark, string principal_remark, DateTime? updated_at)>("""
            SELECT student_id, conduct, co_curricular, teacher_remark, principal_remark, updated_at FROM result_remarks
            WHERE exam_id = @e AND student_id = ANY(@ids)
            """, new { e = examId, ids = studentIds.ToArray() }))
            .ToDictionary(r => r.student_id,
                r => new Saved(r.conduct, r.co_curricular, r.teacher_remark,
                    r.principal_remark, r.updated_at));

    /// <summary>The words the picker offers — the school's conduct scale.</summary>
    public static readonly IReadOnlyDictionary<string, string> Grades = new Dictionary<string, string>
    {
        ["A"] = "Excellent",
        ["B"] = "Good",
        ["C"] = "Satisfactory",
        ["D"] = "Needs improvement",
    };
    /// <summary>The grade value to store, or null when it is not one of the
    /// four — a value that isn't simply never lands.</summary>
    internal static string? Grade(string? v) => v is not null && Grades.ContainsKey(v) ? v : null;

    /// <summary>Words are kept to one report line each: internal whitespace
    /// collapsed, at most 300 characters, and nothing stored when empty.</summary>
    internal static string? Words(string? v) =>
        Regex.Replace(v ?? "", @"\s+", " ").Trim() is { Length: > 0 } s
            ? s[..Math.Min(300, s.Length)] : null;

    /// <summary>Writes remarks for a section's students in one transaction.
    /// The teacher's and the principal's words are separate columns: a
    /// save from someone who qualifies neither is refused as a whole, and
    /// one who is not principal-level leaves the principal's words as
    /// saved. Students not active in the section are skipped, and rows that
    /// are unchanged, or blank with nothing saved, are not written.</summary>
    public async Task<int> SaveAsync(Guid examId, Guid sectionId, IReadOnlyDictionary<Guid, Input> rows)
    {
        var exam = await ExamService.RequireExamAsync(db, examId);
        var rights = await RightsAsync(sectionId);
        if (!rights.teacher) throw NotYours();
        // The active roster is read once, before the transaction, and every row in the input is
        // checked against it.
        var inSection = (await db.QueryAsync<Guid>(
            "SELECT student_id FROM enrollments WHERE section_id = @s AND status = 'active'",
            new { s = sectionId })).ToHashSet();
        return await db.InTransactionAsync(async () =>
        {
            var n = 0;
            foreach (var (studentId, r) in rows)
            {
                // Students in the input who are not active in this section are ignored silently
                // instead of failing the save.
                if (!inSection.Contains(studentId)) continue;
                var old = await db.FirstOrDefaultAsync<(Guid id, string conduct, string co_curricular,
                    string teacher_remark, string principal_remark)?>("""
                    SELECT id, conduct, co_curricular, teacher_remark, principal_remark FROM result_remarks
                    WHERE exam_id = @e AND student_id = @s
                    """, new { e = exam.id, s = studentId });
                // Conduct and co-curricular values outside the four grades become null, and words
                // are collapsed and cut to 300 characters. A caller below principal level carries
                // the stored principal remark forward untouched, so the upsert below never clears
                // it.
                var next = (conduct: Grade(r.conduct), co_curricular: Grade(r.co_curricular),
                    teacher_remark: Words(r.teacher_remark),
                    principal_remark: rights.principal ? Words(r.principal_remark) : old?.principal_remark);
                // Only rows that already exist can count as unchanged. A new row always differs
                // from "nothing saved" unless it is blank, and the blank case is handled
                // separately below.
                var unchanged = old is { } o && o.conduct == next.conduct
                    && o.co_curricular == next.co_curricular
                    && o.teacher_remark == next.teacher_remark
                    && o.principal_remark == next.principal_remark;
                // Nothing typed and nothing saved: no row (a freshly opened
                // sheet is a list of empty boxes, not twenty empty rows).
                var blank = next.conduct is null && next.co_curricular is null
                    && next.teacher_remark is null && next.principal_remark is null;
                // A row that was saved before and is now entirely blank is still written, clearing
                // its fields. Only a blank row with nothing saved is skipped.
                if (unchanged || old is null && blank) continue;
                await db.ExecuteAsync("""
                    INSERT INTO result_remarks (id, tenant_id, exam_id, student_id, conduct, co_curricular, teacher_remark, principal_remark, updated_by, created_at, updated_at)
                    VALUES (@id, @t, @e, @s, @c, @cc, @tr, @pr, @u, now(), now())
                    ON CONFLICT (tenant_id, exam_id, student_id) DO UPDATE SET conduct = EXCLUDED.conduct, co_curricular = EXCLUDED.co_curricular,
                        teacher_remark = EXCLUDED.teacher_remark, principal_remark = EXCLUDED.principal_remark, updated_by = EXCLUDED.updated_by, updated_at = EXCLUDED.updated_at
                    """, new
                {
                    id = old is { } o2 ? o2.id : Guid.CreateVersion7(), t = db.Tenant, e = exam.id, s = studentId,
                    c = next.conduct, cc = next.co_curricular, tr = next.teacher_remark, pr = next.principal_remark,
                    u = db.UserId });
                n++;
            }

            // An audit entry is written only when at least one row was actually written, and it
            // records how many.
            if (n > 0) await new Audit(db).RecordAsync("results.remarks_saved", "exam", exam.id, data: new { rows = n });
            return n;
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>What each student's result card carries beside the marks:
    /// the attendance over the exam's window, counted from the register and
    /// never typed, and the saved remarks (null when none are saved).</summary>
    public async Task<Dictionary<Guid, ForCard>> ForCardsAsync(ExamRow exam, IReadOnlyList<Guid> studentIds)
    {
        var (from, to) = await PeriodAsync(exam);
        var att = await AttendanceAsync(studentIds, from, to);
        var remarks = await SavedAsync(exam.id, studentIds);
        var cards = new Dictionary<Guid, ForCard>();
        foreach (var id in studentIds)
        {
            var r = remarks.GetValueOrDefault(id);
            // Every requested student gets a card. Remarks are null when no row is saved, and
            // attendance comes from AttendanceAsync, which covers every id.
            cards[id] = new ForCard(att.GetValueOrDefault(id),
                r is null ? null : new CardRemarks(r.conduct, r.co_curricular, r.teacher_remark, r.principal_remark));
        }

        return cards;
    }

    /// <summary>The attendance window: from the first reopening day (the
    /// exam's own `attendance_from`, else the session start) to the last
    /// paper's day — for a combined exam across ALL its parts — or to today
    /// if that is earlier.</summary>
    public async Task<(string from, string to)> PeriodAsync(ExamRow exam)
    {
        // The exam's own reopening day takes precedence; the session start is the fallback only
        // when the exam has none.
        var attendanceFrom = exam.attendance_from
            ?? await db.ScalarAsync<DateOnly>("SELECT starts_on FROM academic_sessions WHERE id = @id", new { id = exam.session_id });
        // A combined exam's window spans its parts, so the parts' schedules join its own when
        // looking for the last paper's day.
        var examIds = exam.kind == "combined"
            ? (await db.QueryAsync<Guid>("SELECT part_exam_id FROM exam_parts WHERE exam_id = @e", new { e = exam.id })).Append(exam.id).ToArray()
            : [exam.id];
        // With no scheduled papers, the window ends on the exam's start day.
        var lastDay = await db.ScalarAsync<DateOnly?>(
            "SELECT max(sits_on) FROM exam_schedule WHERE exam_id = ANY(@ids)", new { ids = examIds }) ?? exam.starts_on;
        // The end is clamped to today, so an exam still under way counts attendance only up to
        // now.
        var today = Clock.Today();
        return (SchoolDates.Ymd(attendanceFrom), SchoolDates.Ymd(lastDay < today ? lastDay : today));
    }

    /// <summary>Attendance counted from the data, never typed, never
    /// estimated: day-level register marking (`entry_id IS NULL`) on
    /// submitted registers inside the window, present or late counting as
    /// present.</summary>
    public async Task<Dictionary<Guid, CardAttendance>> AttendanceAsync(IReadOnlyList<Guid> studentIds, string from, string to)
    {
        // With no students there is nothing to count, so the register query is skipped; an empty
        // ANY(@ids) would return no rows anyway.
        if (studentIds.Count == 0) return new();

        var counts = (await db.QueryAsync<(Guid student_id, int days, int present)>("""
            SELECT m.student_id, count(*)::int AS days, (count(*) FILTER (WHERE m.status IN ('present', 'late')))::int AS present
            FROM attendance_marks m JOIN attendance_registers r ON r.id = m.register_id
            WHERE m.student_id = ANY(@ids) AND r.entry_id IS NULL AND r.status = 'submitted' AND r.date BETWEEN @from::date AND @to::date
            GROUP BY m.student_id
            """, new { ids = studentIds.ToArray(), from, to }))
            .ToDictionary(r => r.student_id);
        var result = new Dictionary<Guid, CardAttendance>();
        foreach (var id in studentIds)
        {
            // A student with no day-level marks in the window still gets an entry: zero present of
            // zero days and a null percentage, rather than being missing from the result.
            var found = counts.TryGetValue(id, out var c);
            // The percentage is present over days, rounded to one place: 17 present of 19 days
            // gives 89.5. It stays null when there are no days, so the division never runs on
            // zero.
            result[id] = new(found ? c.present : 0, found ? c.days : 0,
                found && c.days > 0 ? Math.Round(c.present * 100.0 / c.days, 1) : null, from, to);
        }

        return result;
    }

    /// <summary>What the caller may write on a section's cards: teacher
    /// words and grades, and the principal's words.</summary>
    public sealed record Rights(bool teacher, bool principal);

    /// <summary>A section's row in the remark-writing index — how far its
    /// cards on this exam have got (`done` of `students` have a teacher
    /// remark).</summary>
    public sealed record RemarkSection(Guid id, string label, int students, int done);

    /// <summary>The words a card holds, as loaded.</summary>
    public sealed record Saved(string conduct, string co_curricular,
        string teacher_remark, string principal_remark, DateTime? updated_at);

    /// <summary>One student-row of the remark-writing sheet: the card's own
    /// numbers (percentage, grade, remarks, attendance) as the sheet
    /// displays them.</summary>
    public sealed record SheetStudent(Guid id, string name, string? roll_no, double? percentage,
        string? grade, string? result, Saved remarks, CardAttendance attendance);

    /// <summary>The whole sheet: the exam and section context (rights, the
    /// attendance window, rows, grade scheme) the screen and the print
    /// sheet both build from.</summary>
    public sealed record Sheet(ExamRow exam, Rights rights, string from, string to,
        IReadOnlyList<SheetStudent> students, IReadOnlyDictionary<string, string> grades);

    /// <summary>The words one student's sheet row carries.</summary>
    public sealed record Input(
        string? conduct = null, string? co_curricular = null,
        string? teacher_remark = null, string? principal_remark = null);

    /// <summary>The two things a card carries beside the marks: its
    /// attendance window and its remarks (null when a student has none
    /// saved).</summary>
    public sealed record ForCard(CardAttendance attendance, CardRemarks? remarks);
}
