/*
 * Creates exams with their papers for the session's campus and builds the data behind the exams
 * pages. CreateForSectionsAsync turns one per-subject choice into paper rows for each chosen
 * section, takes each examiner from the newest published timetable or else the class teacher, and
 * passes the rows to CreateAsync. CreateAsync validates everything, then writes the exam, its
 * outbox entry and its papers through one transaction call. IndexAsync, NewFormAsync and ShowAsync
 * only read, each after a permission check. Exam lookups go through ExamAsync and
 * RequireExamAsync, which only see exams on db.Campus.
 */
using System.Data;
using System.Globalization;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Exams;

/// <summary>
/// Permission-gated methods check through Auth before any query; CurrentSessionAsync and the static
/// exam lookups make no check of their own.
/// </summary>
public sealed class ExamService(CampusSession db)
{
    /// <summary>
    /// The kinds CreateAsync accepts; "combined" has a label below but is not in this list, so
    /// CreateAsync rejects it.
    /// </summary>
    public static readonly string[] Kinds =
        ["class_test", "monthly", "term", "annual", "supplementary", "custom"];
    /// <summary>
    /// Display names by kind, including "combined", which NewFormAsync filters out of the form's
    /// choices.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> KindLabels =
        new Dictionary<string, string>
    {
        ["class_test"] = "Class test", ["monthly"] = "Monthly test", ["term"] = "Term exam",
        ["annual"] = "Annual exam", ["supplementary"] = "Supplementary", ["custom"] = "Custom",
        ["combined"] = "Combined result",
    };
    /// <summary>
    /// Formats with the invariant culture so the text is always zero-padded year-month-day whatever
    /// the thread's culture is.
    /// </summary>
    internal static string D(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The only values CreateAsync accepts for passRule; anything else fails with bad_pass_rule and
    /// status 422.
    /// </summary>
    public static readonly string[] PassRules = ["each_paper", "subject_total"];

    /// <summary>
    /// Built from the same CampusSession, so permission checks apply to the same user and campus as
    /// the queries.
    /// </summary>
    private Authorizer Auth { get; } = new(db);

    /// <summary>Make an exam with its papers. Needs results.approve.</summary>
    public async Task<ExamRow> CreateAsync(Guid sessionId, string name, string kind, DateOnly startsOn,
        IReadOnlyList<PaperInput> papers, string passRule = "each_paper", Guid? gradeScaleId = null)
    {
        // The permission check comes before validation, so a caller without results.approve gets
        // the access error even when the input is also bad.
        await Auth.RequireAsync("results.approve");
        if (!PassRules.Contains(passRule))
            throw new DomainError("bad_pass_rule", "Choose how subjects with theory and practical papers are passed.", 422);
        name = name.Trim();
        // The name is trimmed before this check, so a name of only spaces has length 0 and is
        // rejected just like an empty one.
        if (name.Length is > 80 or 0)
            throw new DomainError("validation_failed", "Give the exam a name (up to 80 characters).");
        if (!Kinds.Contains(kind))
            throw new DomainError("validation_failed", "Choose the kind of exam.");
        foreach (var p in papers)
        {
            // Every paper is checked before any write, so one bad paper leaves nothing inserted;
            // an empty list passes and yields an exam with no papers.
            if (p.max is < 1 or > 1000 || p.pass < 0)
                throw new DomainError("validation_failed", "Maximum marks are 1 to 1000 and passing marks cannot be negative.");
            // For example max 100 with pass 33 is accepted, while max 25 with pass 30 fails here.
            if (p.pass > p.max)
                throw new DomainError("validation_failed", "Passing marks cannot be more than the maximum.");
            // Only these three component values pass; CreateForSectionsAsync only ever produces
            // them.
            if (p.component is not ("total" or "theory" or "practical"))
                throw new DomainError("validation_failed", "A paper is the whole subject, its theory or its practical.");
        }
        // The session check, the exam insert, the outbox entry and every paper insert all run
        // inside this one transaction call.
        return await db.InTransactionAsync(async () =>
        {
            // The session must belong to the current campus; an id from another campus reads as
            // not found.
            var session = await db.ScalarAsync<Guid?>(
                "SELECT id FROM academic_sessions WHERE id = @id AND campus_id = @c",
                new { id = sessionId, c = db.Campus })
                ?? throw DomainError.NotFound("That session was not found on this campus.");
            // An exam always has a scale; fall back to the default one.
            var scale = gradeScaleId is { } gid
                ? await db.ScalarAsync<Guid?>("SELECT id FROM grade_scales WHERE id = @id", new { id = gid })
                : null;
            // A scale id that finds no row leaves scale null, so the default scale is used
            // silently instead of raising an error.
            scale ??= (await new GradeScales(db).EnsureDefaultAsync()).id;
            // Version 7 GUIDs begin with a timestamp, so ids made later sort after earlier ones.
            var id = Guid.CreateVersion7();
            await db.ExecuteAsync("""
                INSERT INTO exams (id, tenant_id, campus_id, session_id, grade_scale_id, name, kind, starts_on, pass_rule, created_at, updated_at)
                VALUES (@id, @t, @c, @s, @g, @n, @k, @on::date, @r, now(), now())
                """, new { id, t = db.Tenant, c = db.Campus, s = session, g = scale, n = name, k = kind, on = SchoolDates.P(startsOn), r = passRule });
            // Only the exam row is queued here; the paper inserts that follow make no outbox call.
            await new Outbox(db).UpsertAsync("exams", id);
            // Each paper gets a fresh id. Its section, subject and teacher ids are written exactly
            // as the caller gave them.
            foreach (var p in papers)
                await db.ExecuteAsync("""
                    INSERT INTO exam_papers (id, tenant_id, exam_id, section_id, subject_id, teacher_id, max_marks, pass_marks, component, group_key, created_at, updated_at)
                    VALUES (@pid, @t, @e, @sec, @sub, @teacher, @max, @pass, @comp, @grp, now(), now())
                    """, new { pid = Guid.CreateVersion7(), t = db.Tenant, e = id, sec = p.section_id,
                        sub = p.subject_id, teacher = p.teacher_id, max = p.max, pass = p.pass,
                        comp = p.component, grp = p.group_key });
            // The exam is read back so the result carries the values the database filled in, such
            // as status.
            return await ExamAsync(db, id);
        });
    }

    /// <summary>
    /// One exam for several sections: each picks its own subjects, and each
    /// paper's examiner is who that section is timetabled with that subject.
    /// </summary>
    public async Task<Created> CreateForSectionsAsync(string name, string kind, DateOnly startsOn,
        string passRule, IReadOnlyList<Guid> sections,
        IReadOnlyDictionary<Guid, SubjectChoice> subjects, Guid? gradeScaleId = null)
    {
        // This method and the CreateAsync call at its end both require results.approve.
        await Auth.RequireAsync("results.approve");
        if (sections.Count == 0) throw new DomainError("validation_failed", "Choose at least one section.");
        // Papers always go to the current session; with none set this fails with no_session and
        // status 404.
        var session = await CurrentSessionAsync();

        // Each teacher takes a few periods a week; whoever takes most of the
        // subject across these sections is who marks for it.
        var published = await db.ScalarAsync<Guid?>("""
            SELECT id FROM timetables WHERE campus_id = @c AND session_id = @s
                AND status = 'published' ORDER BY effective_from DESC LIMIT 1
            """, new { c = db.Campus, s = session.id });
        // Keys are "section|subject"; each value is the teacher with the most timetabled periods
        // for that pair in that one section.
        var teachers = new Dictionary<string, Guid>();
        // With no published timetable the dictionary stays empty and every paper falls back to the
        // class teacher. With one, periods are counted per section, subject and teacher: if
        // teacher A has 4 periods and B has 2 for the same pair, A is kept.
        if (published is { } tt)
            foreach (var g in (await db.QueryAsync<(Guid section_id, Guid subject_id, Guid teacher_id, int n)>(
                """
                SELECT section_id, subject_id, teacher_id, count(*)::int AS n FROM timetable_entries
                WHERE timetable_id = @t AND teacher_id IS NOT NULL AND subject_id IS NOT NULL
                GROUP BY section_id, subject_id, teacher_id
                """, new { t = tt })).GroupBy(r => $"{r.section_id}|{r.subject_id}"))
                teachers[g.Key] = g.OrderByDescending(r => r.n).First().teacher_id;
        // The class teacher is the fallback; a subject a teacher is paired with
        // in the timetable is marked by that teacher.
        var owner = (await db.QueryAsync<(Guid id, Guid? class_teacher_id)>(
            "SELECT id, class_teacher_id FROM sections WHERE id = ANY(@ids) AND campus_id = @c",
            new { ids = sections.ToArray(), c = db.Campus }))
            .ToDictionary(r => r.id, r => r.class_teacher_id);
        // Sections that are missing or on another campus shrink the lookup below the distinct
        // count, and the whole request is rejected. Repeated ids are allowed because both sides
        // count distinct ids.
        if (owner.Count != sections.Distinct().Count())
            throw new DomainError("validation_failed", "Choose sections of this campus.");

        var papers = new List<PaperInput>();
        // Distinct keeps a section listed twice from getting its papers twice.
        foreach (var sec in sections.Distinct())
            foreach (var (subject, c) in subjects)
            {
                // Subjects switched off make no paper.
                if (!c.on) continue;
                // The timetable teacher wins; otherwise the class teacher, which is null when the
                // section has none, leaving the paper without a teacher.
                var teacher = teachers.TryGetValue($"{sec}|{subject}", out var t) ? t : owner.GetValueOrDefault(sec);
                // Missing marks default to 100 and 33. A subject with a practical has its main
                // paper marked "theory" and gets a second "practical" paper, defaulting to 25 and
                // 8. Both papers share the same teacher and no group_key.
                papers.Add(new PaperInput(sec, subject, teacher,
                    c.max ?? 100m, c.pass ?? 33m, c.practical ? "theory" : "total"));
                if (c.practical)
                    papers.Add(new PaperInput(sec, subject, teacher,
                        c.pmax ?? 25m, c.ppass ?? 8m, "practical"));
            }
        // The count is sections times chosen subjects, plus one per practical subject in each
        // section. For example 3 sections and 5 subjects, one with a practical, give 3 × 6 = 18
        // papers; all subjects off gives 0 and this error.
        if (papers.Count == 0)
            throw new DomainError("no_subjects", "Choose at least one subject.");

        // CreateAsync checks the permission and every paper again, and its transaction covers the
        // writes; the returned count is the number of paper rows built here.
        return new Created(
            await CreateAsync(session.id, name, kind, startsOn, papers, passRule, gradeScaleId), papers.Count);
    }

    /// <summary>One paper, as it is marked: on its own.</summary>
    public sealed record PaperInput(Guid section_id, Guid subject_id, Guid? teacher_id,
        decimal max, decimal pass, string component = "total", string? group_key = null);

    /// <summary>One subject chosen for the whole exam: its marks, and theory plus practical if it has both.</summary>
    public sealed record SubjectChoice(bool on, decimal? max = null, decimal? pass = null,
        bool practical = false, decimal? pmax = null, decimal? ppass = null);

    /// <summary>The exam just made, and how many subject rows it has.</summary>
    public sealed record Created(ExamRow exam, int papers);

    /// <summary>An academic session and its dates.</summary>
    public sealed record SessionRef(Guid id, string name, DateOnly starts_on, DateOnly ends_on);

    /// <summary>The campus's current academic session.</summary>
    public async Task<SessionRef> CurrentSessionAsync() =>
        await db.FirstOrDefaultAsync<SessionRef>(
            "SELECT id, name, starts_on, ends_on FROM academic_sessions WHERE campus_id = @c AND is_current LIMIT 1",
            new { c = db.Campus })
        ?? throw new DomainError("no_session", "No current session.", 404);

    /// <summary>One exam.</summary>
    public static Task<ExamRow?> ExamAsync(CampusSession db, Guid id) => db.FirstOrDefaultAsync<ExamRow>("""
        SELECT id, campus_id, session_id, grade_scale_id, name, kind, starts_on, status, published_version, pass_rule, attendance_from
        FROM exams WHERE id = @id AND campus_id = @c
        """, new { id, c = db.Campus });

    /// <summary>One exam or NotFound.</summary>
    public static async Task<ExamRow> RequireExamAsync(CampusSession db, Guid id) =>
        await ExamAsync(db, id) ?? throw DomainError.NotFound("Exam not found.");

    /// <summary>The page behind /exams: every exam, and the mark entry work.</summary>
    public async Task<ExamsPage> IndexAsync(string? q = null,
        PageRequest? exams = null, PageRequest? papers = null)
    {
        // Needs only marks.enter, so teachers who can enter marks but not approve results can open
        // this page.
        await Auth.RequireAsync("marks.enter");
        // One parsed search filters both the exam list and the paper list.
        var search = ListSearch.Parse(q);

        // search.Sql adds its parameters to this bag and returns a WHERE fragment. Kind is
        // searched with underscores turned to spaces, so "class test" matches class_test. The last
        // column lets the class and section names of an exam's papers match too.
        var e = new DynamicParameters(new { c = db.Campus });
        var where = search.Sql(e, ["e.name", "replace(e.kind, '_', ' ')", "a.name",
            "(SELECT string_agg(DISTINCT k.name || ' ' || x.name, ' ') FROM exam_papers xp " +
            "JOIN sections x ON x.id = xp.section_id JOIN school_classes k ON k.id = x.class_id WHERE xp.exam_id = e.id)"]);
        // Without a request, the first page of 20 is shown, newest start date first, with name and
        // id to break ties.
        var list = await Paging.OffsetAsync<ExamRow>(db,
            "e.id, e.campus_id, e.session_id, e.grade_scale_id, e.name, e.kind, e.starts_on, e.status, e.published_version, e.pass_rule, e.attendance_from",
            "FROM exams e LEFT JOIN academic_sessions a ON a.id = e.session_id WHERE e.campus_id = @c AND " + where,
            "e.starts_on DESC, e.name, e.id", e, exams ?? new PageRequest(1, 20));

        // A separate parameter bag, since search.Sql writes its own parameters into whichever bag
        // it is given.
        var p = new DynamicParameters(new { u = db.UserId, c = db.Campus });
        var pWhere = search.Sql(p, ["e.name", "s.name", "c.name || ' ' || sec.name"]);
        // Only papers whose teacher is the signed-in user, on this campus.
        var mine = await Paging.OffsetAsync<MyPaper>(db,
            "p.id, p.status, p.max_marks::text AS max_marks, e.name AS exam, e.published_version, s.name AS subject, c.name || ' ' || sec.name AS section",
            """
            FROM exam_papers p JOIN exams e ON e.id = p.exam_id JOIN subjects s ON s.id = p.subject_id
            JOIN sections sec ON sec.id = p.section_id JOIN school_classes c ON c.id = sec.class_id
            WHERE p.teacher_id = @u AND e.campus_id = @c
            """ + " AND " + pWhere,
            "e.starts_on DESC, c.level_order, sec.name, s.name, p.id", p, papers ?? new PageRequest(1, 20));

        // This count ignores the search and paging, so it shows all of the user's draft papers on
        // the campus.
        var toComplete = await db.ScalarAsync<int>("SELECT count(*)::int FROM exam_papers p JOIN exams e ON e.id = p.exam_id WHERE p.teacher_id = @u AND e.campus_id = @c AND p.status = 'draft'", new { u = db.UserId, c = db.Campus });

        // Remarking is open for a section you are class teacher of, whoever set the exam.
        var remarkExams = (await db.QueryAsync<RemarkExam>("""
            SELECT e.id, e.name, e.published_version FROM exams e
            WHERE e.campus_id = @c AND EXISTS (SELECT 1 FROM exam_papers p JOIN sections sec ON sec.id = p.section_id
                WHERE p.exam_id = e.id AND sec.class_teacher_id = @u)
            ORDER BY e.starts_on DESC LIMIT 4
            """, new { c = db.Campus, u = db.UserId }).ConfigureAwait(false)).ToList();

        // The two flags are checks without throwing, so the page can hide management and
        // publishing for users who lack them.
        return new ExamsPage(list, mine, toComplete, remarkExams,
            await Auth.CanAsync("results.approve"), await Auth.CanAsync("results.publish"));
    }

    /// <summary>An exam you can write remarks for.</summary>
    public sealed record RemarkExam(Guid id, string name, int published_version);

    /// <summary>Everything the exams page shows.</summary>
    public sealed record ExamsPage(Paged<ExamRow> list, Paged<MyPaper> papers, int to_complete,
        IReadOnlyList<RemarkExam> remark_exams, bool can_manage, bool can_publish);

    /// <summary>One of your own papers, with what it is graded against.</summary>
    public sealed record MyPaper(Guid id, string status, string max_marks, string exam,
        int published_version, string subject, string section);

    /// <summary>A subject, as the picker shows it.</summary>
    public sealed record SubjectOption(Guid id, string code, string name, string? name_ur);

    /// <summary>A section from what is set up this year.</summary>
    public sealed record SectionOption(Guid id, string label);

    /// <summary>Everything the new-exam form needs.</summary>
    public sealed record NewExamForm(SessionRef session, IReadOnlyList<SectionOption> sections,
        IReadOnlyList<SubjectOption> subjects, IReadOnlyList<GradeScales.Scale> scales,
        IReadOnlyDictionary<string, string> kinds);

    /// <summary>What the form needs: the current session's sections and the subjects.</summary>
    public async Task<NewExamForm> NewFormAsync()
    {
        // Sections and subjects come from the current session, so the form fails with no_session
        // when none is set.
        await Auth.RequireAsync("results.approve");
        var session = await CurrentSessionAsync();
        // Only sections of the current session, ordered by class level, then section name.
        var sections = await db.QueryAsync<SectionOption>("""
            SELECT s.id, c.name || ' ' || s.name AS label FROM sections s JOIN school_classes c ON c.id = s.class_id
            WHERE s.session_id = @s ORDER BY c.level_order, s.name
            """, new { s = session.id });
        // Every subject row is listed, with no campus or session filter.
        var subjects = await db.QueryAsync<SubjectOption>(
            "SELECT id, code, name, name_ur FROM subjects ORDER BY name", null);
        // "combined" is dropped from the kinds, matching Kinds, which CreateAsync checks against.
        return new NewExamForm(session, sections.ToList(), subjects.ToList(),
            await new GradeScales(db).ListAsync(),
            KindLabels.Where(k => k.Key != "combined").ToDictionary(k => k.Key, k => k.Value));
    }

    /// <summary>One exam with every paper's numbers.</summary>
    public sealed record ExamDetail(ExamRow exam, string? scale_name,
        IReadOnlyList<ResultService.PaperProgress> papers, bool can_publish,
        IReadOnlyList<GradeScales.Scale> scales, IReadOnlyList<ResultRemarks.RemarkSection> remark_sections,
        IReadOnlyList<CombinedResults.Part> parts, IReadOnlyList<Publication> publications);

    /// <summary>Who published which version, when, and why.</summary>
    public sealed record Publication(Guid id, int version, Guid published_by,
        string? published_by_name, string? reason, int students, DateTime created_at);

    /// <summary>The exam, its grading scale, and the marks work.</summary>
    public async Task<ExamDetail> ShowAsync(Guid examId)
    {
        // Viewing one exam needs results.approve, unlike the list in IndexAsync, which needs only
        // marks.enter.
        await Auth.RequireAsync("results.approve");
        var exam = await RequireExamAsync(db, examId);
        // Newest version first. The LEFT JOIN keeps a publication whose user row is gone, with a
        // null publisher name.
        var publications = await db.QueryAsync<Publication>("""
            SELECT rp.id, rp.version, rp.published_by, u.name AS published_by_name, rp.reason, rp.students, rp.created_at
            FROM result_publications rp LEFT JOIN users u ON u.id = rp.published_by WHERE rp.exam_id = @e ORDER BY rp.version DESC
            """, new { e = examId });
        // The scale name is fetched separately and is null if the scale row is gone. Combined
        // parts are only loaded for a "combined" exam; every other kind gets an empty list.
        return new ExamDetail(
            exam,
            await db.ScalarAsync<string?>("SELECT name FROM grade_scales WHERE id = @id", new { id = exam.grade_scale_id }),
            await new ResultService(db).ProgressAsync(examId),
            await Auth.CanAsync("results.publish"),
            await new GradeScales(db).ListAsync(),
            await new ResultRemarks(db).SectionsAsync(examId),
            exam.kind == "combined" ? await new CombinedResults(db).PartsAsync(examId) : [],
            publications.ToList());
    }
}
