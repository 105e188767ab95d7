/*
 * Builds exam results from exam papers, mark rows and section rosters, and publishes them as
 * frozen per-student result cards. ProgressAsync compares each paper's mark rows with its roster,
 * and SummaryAsync adds per-paper aggregate figures on top of those rows. SectionResultsAsync
 * works out each student's paper lines, subject totals, percentage, grade and verdict in decimal
 * strings through Bc, then ranks the section; combined exams go to CombinedResults instead.
 * PublishAsync needs every paper approved, and for combined exams every part published. It then
 * locks the exam row, recomputes every section inside one transaction, freezes the cards and bumps
 * published_version, which PublishedForStudentAsync uses to return only the latest cards.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Exams;

/// <summary>Results: a section's full result sheet with passing decided honestly.</summary>
public sealed class ResultService(CampusSession db)
{
    /// <summary>
    /// Permission checks on the same session; SummaryAsync and PublishAsync call it before reading
    /// or writing anything.
    /// </summary>
    private Authorizer Auth { get; } = new Authorizer(db);
    /// <summary>
    /// Supplies per-paper rosters, which depend on the paper's section and group key, and the paper
    /// details used by SummaryAsync.
    /// </summary>
    private MarksService Marks { get; } = new(db);

    /// <summary>What teachers have entered so far — roster size against what's there per paper.</summary>
    private sealed class ProgressPaper
    {
        public System.Guid id { get; set; }
        public System.Guid section_id { get; set; }
        public string? group_key { get; set; }
        public string? teacher { get; set; }
        public string component { get; set; } = "total";
        public string status { get; set; } = "";
        /// <summary>
        /// Max marks come through the query's ::text cast, so the decimal stays exact as text.
        /// </summary>
        public string max_marks { get; set; } = "0";
        public string subject { get; set; } = "";
        /// <summary>
        /// Built in the query as class name, a space and section name.
        /// </summary>
        public string section { get; set; } = "";
    }

    /// <summary>
    /// A composed mark row: the paper, the student, the mark's status and
    /// the marks obtained.
    /// </summary>
    private sealed record Mark(Guid paper_id, Guid student_id, string status, string obtained);

    /// <summary>
    /// Per-paper counts by mark status; missing is the number of roster students with no mark row
    /// of any status on the paper.
    /// </summary>
    public sealed record PaperProgress(
        Guid id, string section, string subject, string component, string? teacher,
        string status, int roster, int entered, int absent, int exempt, int withheld,
        int missing, string max_marks);

    public async Task<IReadOnlyList<PaperProgress>> ProgressAsync(Guid examId)
    {
        // Papers come ordered by class level, section, subject, then component as total, theory,
        // anything else.
        List<ProgressPaper> papers = (await db.QueryAsync<ProgressPaper>("""
            SELECT p.id, p.section_id, p.group_key, p.component, p.status, p.max_marks::text AS max_marks, s.name AS subject, c.name || ' ' || sec.name AS section, u.name AS teacher
            FROM exam_papers p JOIN subjects s ON s.id = p.subject_id JOIN sections sec ON sec.id = p.section_id JOIN school_classes c ON c.id = sec.class_id
            LEFT JOIN users u ON u.id = p.teacher_id
            WHERE p.exam_id = @e ORDER BY c.level_order, sec.name, s.name, CASE p.component WHEN 'total' THEN 0 WHEN 'theory' THEN 1 ELSE 2 END
            """, new { e = examId })).ToList();

        // One count per paper and status, so each paper's statuses can be read without loading the
        // rows.
        IEnumerable<(Guid paper_id, string status, int n)> counts = await db.QueryAsync<(Guid, string, int)>(
            "SELECT paper_id, status, count(*)::int AS n FROM marks WHERE paper_id = ANY(@ids) GROUP BY paper_id, status",
            new { ids = papers.Select(p => p.id).ToArray() });
        // A paper with no marks gives an empty group here, so every status count falls back to
        // zero.
        ILookup<Guid, (Guid paper_id, string status, int n)> counts_ = counts.ToLookup(c => c.paper_id);
        // Who has a row on which paper, so a row left by a student no longer on the roster fills no place.
        HashSet<(Guid, Guid)> marked = (await db.QueryAsync<(Guid, Guid)>(
            "SELECT paper_id, student_id FROM marks WHERE paper_id = ANY(@ids)", new { ids = papers.Select(p => p.id).ToArray() })).ToHashSet();

        List<PaperProgress> out_ = [];
        foreach (ProgressPaper p in papers)
        {
            // Rosters are fetched per paper because a group key can narrow a section to part of
            // its students.
            var rosterRows = await this.Marks.RosterAsync(p.section_id, p.group_key);
            int roster = rosterRows.Count;
            // The missing figure counts every status, not only "entered", so absent, exempt and
            // withheld rows all count as present. Only rows of students on the current roster
            // count, as SubmitAsync counts them.
            Dictionary<string, int> got = counts_[p.id].ToDictionary(x => x.status, x => x.n);
            // The status counts come from the grouped query, while missing is checked against the
            // roster: roster 30 with rows for 28 of them gives missing 2.
            out_.Add(new PaperProgress(p.id, p.section, p.subject, p.component, p.teacher,
                p.status, roster, got.GetValueOrDefault("entered"), got.GetValueOrDefault("absent"),
                got.GetValueOrDefault("exempt"), got.GetValueOrDefault("withheld"), rosterRows.Count(s => !marked.Contains((p.id, s.id))), p.max_marks));
        }
        return out_;
    }

    /// <summary>
    /// Uses the exam's own grade scale, parsed from its stored bands text, or the default bands
    /// when the exam has none.
    /// </summary>
    internal async Task<List<Band>> BandsAsync(ExamRow exam) =>
        exam.grade_scale_id is Guid scale
            ? GradeScales.Parse(await db.ScalarAsync<string>("SELECT bands::text FROM grade_scales WHERE id = @id", new { id = scale }))
            : [.. GradeScales.DefaultBands()];

    /// <summary>A section's whole result: per-student maths, ranks and passing, all in exact decimal.</summary>
    public async Task<SectionResults> SectionResultsAsync(Guid examId, Guid sectionId)
    {
        ExamRow exam = await ExamService.RequireExamAsync(db, examId);
        List<Band> bands = await this.BandsAsync(exam);

        // Combined exams are worked out from other exams' results, so the whole computation is
        // handed over.
        if (exam.kind == "combined")
        {
            return await new CombinedResults(db).SectionResultsAsync(exam, sectionId, bands);
        }

        // Ordering by subject, then total, theory, other keeps each subject's components together
        // on the card.
        List<SectionPaper> papers = (await db.QueryAsync<SectionPaper>("""
            SELECT p.id, p.exam_id, p.section_id, p.subject_id, p.component, p.group_key, p.teacher_id, p.max_marks::text AS max_marks, p.pass_marks::text AS pass_marks,
                   p.status, p.lock_version, s.name AS subject, s.name_ur AS subject_ur
            FROM exam_papers p JOIN subjects s ON s.id = p.subject_id WHERE p.exam_id = @e AND p.section_id = @sec
            ORDER BY s.name, CASE p.component WHEN 'total' THEN 0 WHEN 'theory' THEN 1 ELSE 2 END
            """, new { e = examId, sec = sectionId })).ToList();

        IEnumerable<Mark> rows = await db.QueryAsync<Mark>(
            "SELECT paper_id, student_id, status, obtained::text AS obtained FROM marks WHERE paper_id = ANY(@ids)",
            new { ids = papers.Select(p => p.id).ToArray() });
        // Grouped by student; a student with no rows gets an empty group and therefore an empty
        // dictionary below.
        ILookup<Guid, Mark> marks = rows.ToLookup(m => m.student_id);

        // Paper id to the ids of students who sit it, so grouped papers are skipped for students
        // outside the group.
        Dictionary<Guid, HashSet<Guid>> sits = [];
        // Union of every paper's roster, each student once, in order of first appearance.
        List<MarksService.RosterStudent> roster = [];
        foreach (SectionPaper p in papers)
        {
            IReadOnlyList<MarksService.RosterStudent> r = await this.Marks.RosterAsync(p.section_id, p.group_key);
            sits[p.id] = r.Select(x => x.id).ToHashSet();
            foreach (MarksService.RosterStudent st in r)
            {
                if (roster.All(x => x.id != st.id))
                {
                    roster.Add(st);
                }
            }
        }

        List<StudentResult> students = [];
        foreach (MarksService.RosterStudent r in roster)
        {
            // Expects at most one mark row per student per paper; a second row for the same paper
            // would make ToDictionary throw.
            Dictionary<Guid, Mark> mine = marks[r.id].ToDictionary(m => m.paper_id);
            List<ResultLine> lines = [];
            // Running totals are decimal strings starting at "0", added with Bc so no binary
            // rounding creeps in.
            string obtained = "0", totalMax = "0";
            bool passed = true, witheld = false, incomplete = false;
            foreach (SectionPaper p in papers)
            {
                // A paper the student does not sit adds no line and no marks to the maximum.
                if (!sits[p.id].Contains(r.id))
                {
                    continue;
                }

                Mark? m = mine.GetValueOrDefault(p.id);
                // A missing row is treated as not yet entered.
                string status = m?.status ?? "not_entered";
                ResultLine line = new()
                {
                    subject = p.subject, subject_ur = p.subject_ur, component = p.component,
                    max = p.max_marks, pass_marks = p.pass_marks, status = status, obtained = m?.obtained,
                };
                if (status == "exempt")
                {
                    // Exempt papers count toward neither obtained nor maximum, and do not affect
                    // passing.
                    line.result = "exempt";
                }
                else if (status == "withheld")
                {
                    // Any withheld paper makes the whole result withheld and drops the percentage.
                    witheld = true;
                    line.result = "withheld";
                }
                else if (status == "not_entered")
                {
                    // Any unentered paper makes the whole result incomplete and drops the
                    // percentage.
                    incomplete = true;
                    line.result = "not_entered";
                }
                else
                {
                    // Reached by entered, absent and any other status; each adds the paper's full
                    // maximum.
                    totalMax = Bc.Add(totalMax, p.max_marks);
                    // Absent and other non-entered statuses score zero; for entered, m cannot be
                    // null because the status came from it.
                    string got = status == "entered" ? m!.obtained! : "0";
                    obtained = Bc.Add(obtained, got);
                    // Only an entered mark can pass, inclusive of the pass mark: 33 against pass
                    // marks of 33 passes. Absence fails the paper.
                    bool subjectPass = status == "entered" && Bc.Cmp(got, p.pass_marks) >= 0;
                    passed &= subjectPass;
                    // Absent stays labelled absent on the line but has already cleared passed.
                    line.result = status == "absent" ? "absent" : subjectPass ? "pass" : "fail";
                    // Grade from the paper's percentage, e.g. 45 of 60 is 75, graded by the first
                    // band whose minimum is at most 75.
                    line.grade = status == "entered" ? Grade((double)Bc.D(got) / (double)Bc.D(p.max_marks) * 100, bands) : null;
                }

                lines.Add(line);
            }

            // per-subject totals: theory+practical rolled into one line
            List<(SubjectTotal st, int sat, bool incomplete, bool witheld, bool allPass)> totals = [];
            // Subject name to its position in totals, so a subject keeps the place of its first
            // line.
            Dictionary<string, int> index = [];
            foreach (ResultLine ln in lines)
            {
                if (!index.TryGetValue(ln.subject, out int i))
                {
                    index[ln.subject] = i = totals.Count;
                    totals.Add((new SubjectTotal { subject = ln.subject, subject_ur = ln.subject_ur }, 0, false, false, true));
                }

                // t is a copy of the tuple, so changed counters persist only through the
                // write-back at the end of the loop.
                var t = totals[i];
                t.st.components.Add(ln.component);
                // exempt lines carry no marks and no verdict — for subject eligibility they are as if absent
                if (ln.result == "exempt")
                {
                    // Exempt components are listed on the subject but change no counter, so
                    // skipping the write-back loses nothing.
                    continue;
                }

                t.incomplete |= ln.result == "not_entered";
                t.witheld |= ln.result == "withheld";
                if (ln.result is not ("not_entered" or "withheld"))
                {
                    // Absent and entered components both count as sat; absent adds zero obtained
                    // but its full maximum and pass marks.
                    t.sat++;
                    t.st.obtained = Bc.Add(t.st.obtained, ln.status == "entered" ? ln.obtained! : "0");
                    t.st.max = Bc.Add(t.st.max, ln.max);
                    // Summed pass marks serve the subject_total rule: theory 40 (pass 25) plus
                    // practical 5 (pass 8) gives 45 against 33, a pass although practical failed.
                    t.st.pass_marks = Bc.Add(t.st.pass_marks, ln.pass_marks);
                    // Under the per-component rule the subject passes only if every sat component
                    // passed.
                    t.allPass = t.allPass && ln.result == "pass";
                }

                totals[i] = t;
            }

            foreach (var t in totals)
            {
                // Withheld outranks not entered, which outranks exempt; only a subject with
                // something sat and no gaps gets pass or fail under the exam's rule.
                t.st.result = t.witheld ? "withheld"
                    : t.incomplete ? "not_entered"
                    : t.sat == 0 ? "exempt"
                    : exam.pass_rule == "subject_total" ? (Bc.Cmp(t.st.obtained, t.st.pass_marks) >= 0 ? "pass" : "fail")
                    : t.allPass ? "pass" : "fail";
                // A subject grade needs a complete subject with sat components and a maximum above
                // zero, which also avoids dividing by zero.
                t.st.grade = t.sat > 0 && Bc.Cmp(t.st.max, "0") > 0 && !t.incomplete && !t.witheld
                    ? Grade((double)Bc.D(t.st.obtained) / (double)Bc.D(t.st.max) * 100, bands) : null;
            }

            if (exam.pass_rule == "subject_total")
            {
                // Under subject_total the overall verdict comes from subject verdicts only, so a
                // failed component inside a passing subject is forgiven; other rules keep the
                // per-paper AND.
                passed = totals.All(x => x.st.result != "fail");
            }

            // No percentage for withheld or incomplete results, or when nothing counted toward the
            // maximum, such as a student exempt from every paper; these students go unranked.
            double? pct = witheld || incomplete || Bc.Cmp(totalMax, "0") <= 0 ? null : Bc.Pct(obtained, totalMax);
            // Overall verdict order: withheld, then incomplete, then pass or fail.
            students.Add(new StudentResult
            {
                student_id = r.id, name = r.full_name, name_ur = r.full_name_ur,
                admission_no = r.admission_no, roll_no = r.roll_no, lines = lines,
                subjects = [.. totals.Select(x => x.st)], obtained = obtained, max = totalMax, percentage = pct,
                grade = pct is double v ? Grade(v, bands) : null,
                result = witheld ? "withheld" : incomplete ? "incomplete" : passed ? "pass" : "fail",
            });
        }

        // competition ranks from decimal percentages; ties share a rank and the next rank skips
        int rankedOutOf = Rank(students);
        // Parts are null here; only combined results carry the exams they were built from.
        return new SectionResults(papers, students, rankedOutOf, bands, exam.pass_rule, null);
    }

    /// <summary>Competition ranks from decimal percentages; returns how many were ranked.</summary>
    public static int Rank(IReadOnlyList<StudentResult> students)
    {
        // Only students with a percentage compete; the stable sort keeps roster order among equal
        // percentages.
        List<StudentResult> contenders = [.. students.Where(s => s.percentage is not null).OrderByDescending(s => s.percentage)];
        int pos = 0; double? prev = null;
        for (int i = 0; i < contenders.Count; i++)
        {
            // A new rank starts only when the percentage changes, so 90, 85, 85, 80 rank 1, 2, 2,
            // 4.
            if (contenders[i].percentage != prev)
            {
                pos = i + 1;
                prev = contenders[i].percentage;
            }

            // Writes the position onto the shared StudentResult objects; unranked students are
            // left untouched.
            contenders[i].position = pos;
        }

        // The count of ranked students, shown on cards as the number ranked out of.
        return contenders.Count;
    }

    public async Task<IReadOnlyList<Guid>> SectionsOfAsync(ExamRow exam)
    {
        if (exam.kind == "combined")
        {
            return await new CombinedResults(db).SectionsAsync(exam.id);
        }

        // The sections of a plain exam are those that have at least one paper in it.
        return (await db.QueryAsync<Guid>("SELECT DISTINCT section_id FROM exam_papers WHERE exam_id = @e", new { e = exam.id })).ToList();
    }

    /// <summary>Works everything out once and freezes every result card — then flips the exam to published.</summary>
    public async Task<int> PublishAsync(Guid examId, string? reason = null)
    {
        await Auth.RequireAsync("results.publish");
        ExamRow exam = await ExamService.RequireExamAsync(db, examId);
        // Counted up front but checked after the combined-parts check, so unpublished parts are
        // reported first.
        int notApproved = await db.ScalarAsync<int>("SELECT count(*)::int FROM exam_papers WHERE exam_id = @e AND status <> 'approved'", new { e = examId });
        if (exam.kind == "combined")
        {
            // A part whose published_version is still zero has never been published.
            List<string> unpublished = [.. (await new CombinedResults(db).PartsAsync(exam.id))
                .Where(p => p.published_version == 0).Select(p => p.name)];
            if (unpublished.Count > 0)
            {
                throw DomainError.Of("parts_not_published", "Publish :exams first — a combined result is worked out only from published results.",
                    ("exams", string.Join(", ", unpublished)));
            }
        }

        if (notApproved > 0)
        {
            throw DomainError.Of("papers_not_approved", ":n paper(s) are not approved yet. See exam progress for which section, subject and teacher.", ("n", notApproved));
        }

        // Version 1 is the first publication; every later one is a correction that requires a
        // reason.
        int version = exam.published_version + 1;
        if (version > 1 && string.IsNullOrWhiteSpace(reason))
        {
            throw new DomainError("reason_required", "Republishing corrected results needs a reason; families will see the new version.", 422);
        }

        return await db.InTransactionAsync(async () =>
        {
            // FOR UPDATE locks the exam row; a concurrent publisher blocks here, then sees the
            // bumped version and gets a conflict instead of publishing twice.
            if (await db.ScalarAsync<int>("SELECT published_version FROM exams WHERE id = @id FOR UPDATE", new { id = exam.id }) != exam.published_version)
            {
                throw new DomainError("already_published", "Someone else published these results just now. Reload to see the new version.", 409);
            }

            int count = 0;
            List<Guid> publishedIds = [];
            Snapshots snaps = new(db);
            ResultRemarks remarks = new(db);
            string? scaleName = await db.ScalarAsync<string>("SELECT name FROM grade_scales WHERE id = @id", new { id = exam.grade_scale_id });
            // The publication date uses Karachi time and the invariant culture, so the dd/MM/yyyy
            // format ignores the server's culture.
            string publishedAt = Clock.KarachiNow().ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            foreach (Guid sectionId in await this.SectionsOfAsync(exam))
            {
                // Results are recomputed inside the transaction, so the cards match the marks at
                // the moment of publishing.
                SectionResults results = await this.SectionResultsAsync(exam.id, sectionId);
                (string class_name, string name, string medium) section = await db.FirstOrDefaultAsync<(string, string, string)>("SELECT c.name AS class_name, s.name, s.medium FROM sections s JOIN school_classes c ON c.id = s.class_id WHERE s.id = @id", new { id = sectionId });
                // Attendance and remarks per student; a student with none gets null values on the
                // card.
                Dictionary<Guid, ResultRemarks.ForCard> extra = await remarks.ForCardsAsync(exam, [.. results.students.Select(s => s.student_id)]);

                // a combined exam only has results for the students who came in from a section
                // event — a roster student absent from every source has nothing to freeze
                foreach (StudentResult s in results.students.Where(st => results.pass_rule != "combined" || st.lines.Count > 0))
                {
                    // Collected for notification; the Distinct at the end ensures one notice per
                    // student.
                    publishedIds.Add(s.student_id);
                    ResultRemarks.ForCard? ex = extra.GetValueOrDefault(s.student_id);
                    // Each card is a frozen snapshot of everything displayed, so later mark edits
                    // do not change a published card.
                    _ = await snaps.FreezeAsync("result_card", "student", s.student_id, new ResultCardData
                    {
                        exam_id = exam.id, exam = exam.name, version = version,
                        section = section.class_name + " " + section.name, medium = section.medium,
                        student = new CardStudent(s.name, s.name_ur, s.admission_no, s.roll_no),
                        lines = s.lines, subjects = s.subjects, pass_rule = results.pass_rule,
                        obtained = s.obtained, max = s.max, percentage = s.percentage, grade = s.grade,
                        result = s.result, position = s.position, ranked_out_of = results.ranked_out_of,
                        bands = [.. results.bands], parts = results.parts is null ? null : [.. results.parts], published_at = publishedAt,
                        correction_reason = reason,
                        attendance = ex?.attendance, remarks = ex?.remarks, scale_name = scaleName,
                    });
                    // Counts cards frozen, which is recorded on the publication row and in the
                    // audit.
                    count++;
                }
            }

            // One publication row per version, with who published it, the reason and the number of
            // cards.
            _ = await db.ExecuteAsync(
                "INSERT INTO result_publications (id, tenant_id, exam_id, version, published_by, reason, students, created_at) " +
                "VALUES (@id, @t, @e, @v, @u, @r, @n, now())",
                new
                {
                    id = Guid.CreateVersion7(), t = db.Tenant, e = exam.id, v = version,
                    u = db.UserId, r = reason, n = count,
                });
            _ = await db.ExecuteAsync("UPDATE exams SET status = 'published', published_version = @v, updated_at = now() WHERE id = @id", new { id = exam.id, v = version });
            // Queues the changed exam row for sync after the status and version change.
            await new Outbox(db).UpsertAsync("exams", exam.id);
            await new Audit(db).RecordAsync("results.published", "exam", exam.id, reason, new { version, students = count });
            await Notifications.ResultsPublishedAsync(db, exam.id, exam.name, version, [.. publishedIds.Distinct()]);
            // The result is the new version number, not the card count.
            return version;
        });
    }

    public sealed record PublishedResult(Guid snapshot_id, string exam, int version, System.Text.Json.JsonElement data);

    /// <summary>Every published result for a student — corrections shown by their latest version only.</summary>
    public async Task<IReadOnlyList<PublishedResult>> PublishedForStudentAsync(Guid studentId)
    {
        // Keeping only snapshots whose version equals the exam's current published_version hides
        // cards replaced by a correction.
        return (await db.QueryAsync<(Guid id, string data, string name, int published_version)>(
            """
            SELECT d.id, d.data::text AS data, e.name, e.published_version
            FROM document_snapshots d JOIN exams e ON e.id = (d.data->>'exam_id')::uuid
            WHERE d.kind = 'result_card' AND d.subject_id = @id AND (d.data->>'version')::int = e.published_version
            ORDER BY e.starts_on DESC, e.kind = 'combined' DESC
            """, new { id = studentId })).Select(r =>
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(r.data);
            // Clone is needed because the JsonDocument is disposed when the lambda ends, and an
            // unclonned element would refer to freed memory.
            return new PublishedResult(r.id, r.name, r.published_version, doc.RootElement.Clone());
        }).ToList();
    }

    /// <summary>
    /// One row of an exam's aggregate report — a paper's status and
    /// weighting next to the honest mean-of-percentages figures.
    /// </summary>
    public sealed record SummaryRow(Guid id, string section, string subject, string component, string? teacher, string status,
        int roster, int entered, int absent, int exempt, int withheld, int missing, string max_marks,
        int eligible, int appeared, int not_entered, double? mean_student_percentage, int mean_denominator,
        double? combined_percentage, string? combined_obtained, string? combined_max, double? highest, double? lowest,
        bool comparable_scale, int passed, double? pass_rate);

    /// <summary>What a result report shows per paper: status, weighting, and the honest aggregate.</summary>
    public async Task<IReadOnlyList<SummaryRow>> SummaryAsync(Guid examId)
    {
        // Checks the reports permission before doing anything else.
        await this.Auth.RequireAsync("reports.academic");
        await ExamService.RequireExamAsync(db, examId);
        List<SummaryRow> rows = [];
        // Reuses the progress rows for the status counts, then adds the aggregate figures paper by
        // paper.
        foreach (PaperProgress p in await this.ProgressAsync(examId))
        {
            MarksService.Paper paper = await this.Marks.PaperAsync(p.id);
            IEnumerable<(Guid student_id, string status, string? obtained)> marks = await db.QueryAsync<(Guid, string, string?)>(
                "SELECT student_id, status, obtained::text AS obtained FROM marks WHERE paper_id = @p", new { p = p.id });
            Dictionary<Guid, (Guid student_id, string status, string? obtained)> m = marks.ToDictionary(x => x.student_id);
            List<ResultMetrics.Input> input = [];
            int passed = 0;
            foreach (MarksService.RosterStudent s in await this.Marks.RosterAsync(paper))
            {
                bool has = m.TryGetValue(s.id, out (Guid student_id, string status, string? obtained) mine);
                // Roster students without a row are fed in as not entered with no marks, so the
                // aggregate sees the whole roster.
                input.Add(new ResultMetrics.Input(has ? mine.status : "not_entered", has ? mine.obtained : null, paper.max_marks));
                // Passing counts only entered marks at or above the paper's pass marks.
                if (has && mine.status == "entered" && Bc.Cmp(mine.obtained, paper.pass_marks) >= 0)
                {
                    passed++;
                }
            }

            ResultMetrics.Stats g = ResultMetrics.Summarise(input);
            // The pass rate is over students who appeared: 17 passing of 24 appeared gives about
            // 70.8, and no one appearing gives null.
            rows.Add(new SummaryRow(
                p.id, p.section, p.subject, p.component, p.teacher, p.status,
                p.roster, p.entered, p.absent, p.exempt, p.withheld, p.missing, p.max_marks,
                g.eligible, g.appeared, g.not_entered,
                g.mean_student_percentage, g.mean_denominator,
                g.combined_percentage, g.combined_obtained, g.combined_max,
                g.highest, g.lowest, g.comparable_scale,
                passed, g.appeared > 0 ? Bc.Round(passed * 100.0 / g.appeared, 1) : null));
        }

        return rows;
    }

    /// <summary>
    /// Returns the first band in list order whose minimum the percentage reaches, so the bands must
    /// run from the highest minimum down: with A 80, B 60, C 0, 75 gives B.
    /// </summary>
    public static string Grade(double pct, IReadOnlyList<Band> bands)
    {
        foreach (Band b in bands)
        {
            if (pct >= (double)b.min)
            {
                return b.grade;
            }
        }

        // A percentage below every minimum gets the last band, and an empty band list would throw
        // here.
        return bands[^1].grade;
    }
}
