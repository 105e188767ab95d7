/*
 * Builds a combined exam's section results from the published result cards of its part exams, and
 * creates such combined exams. CreateAsync checks the chosen exams and weights, then writes the
 * exam row, its exam_parts rows, an outbox entry and an audit record in one transaction.
 * SectionResultsAsync reads the parts through PartsAsync, loads each active student's cards for
 * the published parts, and blends each subject's percentages by part weight. SubjectRows turns
 * each card into per-subject rows, and SubjectsOf collects the subject list that every student's
 * lines follow.
 */
using System.Data;
using System.Globalization;
using DraraRix.Core.Academics;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;
using Npgsql;

namespace DraraRix.Core.Exams;

/// <summary>
/// Combined results: a combined exam is built over already-built exams. Designing it
/// creates a kind = "combined" exam with exam_parts = [(part_exam_id, weight)] whose
/// weights sum to exactly 100. Combining does not recompute: it COMBINES, so the
/// student's total is the weighted percentage OF THE PUBLISHED RESULT CARDS of the
/// contributing exams. An exam not yet published leaves its subjects' totals out and
/// marks the result incomplete.
/// </summary>
public sealed class CombinedResults
{
    private readonly CampusSession db;

    public CombinedResults(CampusSession db)
    {
        this.db = db;
        // The authorizer shares this session, so permission checks run against the same campus and
        // connection as the queries.
        Auth = new Authorizer(db);
    }

    private Authorizer Auth { get; }

    /// <summary>Combined results of a section, weighted over the published cards of the
    /// parts: per printed subject (first part order), one totals line per student,
    /// obtained/max = the weighted percentage out of 100.</summary>
    public async Task<SectionResults> SectionResultsAsync(ExamRow exam, Guid sectionId, IReadOnlyList<Band> bands)
    {
        var parts = await PartsAsync(exam.id);
        // one cards query for every published part, matched per student in memory
        var published = parts.Where(p => p.published_version > 0).ToList();
        var students = (await db.QueryAsync<MarksService.RosterStudent>(
            """
            SELECT s.id, s.full_name, s.full_name_ur, s.admission_no, e.roll_no FROM enrollments e JOIN students s ON s.id = e.student_id
            WHERE e.section_id = @sec AND e.status = 'active' ORDER BY e.roll_no NULLS LAST, s.full_name
            """, new { sec = sectionId })).ToList();
        // Only the snapshot whose version equals the part's current published_version is matched,
        // so older published versions are ignored; subject_id on a result card holds the student's
        // id.
        var cards = await db.QueryAsync<Card>(
            """
            SELECT d.subject_id, x.id AS exam_id, d.data::text AS data FROM document_snapshots d JOIN exams x ON x.id = (d.data->>'exam_id')::uuid
            WHERE d.kind = 'result_card' AND x.id = ANY(@parts) AND (d.data->>'version')::int = x.published_version AND d.subject_id = ANY(@students)
            """, new { parts = published.Select(p => p.id).ToArray(), students = students.Select(s => s.id).ToArray() });
        var cardsByStudent = cards.ToLookup(c => c.subject_id);

        var snapshots = parts.Select(p => new PartInfo(p.id, p.name, p.weight, p.published_version > 0)).ToList();
        var results = new List<StudentResult>();
        foreach (var s in students)
        {
            var sets = new Dictionary<Guid, ResultCardData>();
            // If a student had two matching cards for one part, the later one read replaces the
            // earlier.
            foreach (var c in cardsByStudent[s.id]) sets[c.exam_id] = CardJson.Read(c.data);
            // A student with no published card in any part gets an incomplete result with no
            // lines, totals or percentage.
            if (sets.Count == 0)
            {
                results.Add(new StudentResult
                {
                    student_id = s.id, name = s.full_name, name_ur = s.full_name_ur,
                    admission_no = s.admission_no, roll_no = s.roll_no, result = "incomplete", parts_sat = [],
                });
                continue;
            }
            var lines = new List<ResultLine>();
            var obt = "0"; var max = "0";
            var anyWithheld = sets.Values.Any(c => c.result == "withheld");
            var incomplete = published.Count < parts.Count; // a part not yet published leaves its marks out
            var pass = true;
            foreach (var (subject, subjectUr) in SubjectsOf(parts, sets))
            {
                var total = 0d; var totalWeight = 0; Row? shape = null;
                var pShares = new Dictionary<string, double?>();
                var withheld = false;
                foreach (var part in parts)
                {
                    var prow = sets.TryGetValue(part.id, out var pcard) ? SubjectRows(pcard).GetValueOrDefault(subject) : null;
                    pShares[part.id.ToString()] = null;
                    // Missing, exempt, not-entered or zero-max rows add nothing to the weights, so
                    // the subject is averaged over the parts that actually count.
                    if (prow is null || prow.result is "exempt" or "not_entered" || Bc.D(prow.max) <= 0) continue;
                    if (prow.result == "withheld") { withheld = true; continue; }
                    // For example, part A (weight 40) with 30/50 gives share 0.6 and adds 0.24;
                    // part B (weight 60) with 72/100 adds 0.432, so total is 0.672 and totalWeight
                    // is 100.
                    var share = (double)(Bc.D(prow.obtained) / Bc.D(prow.max));
                    pShares[part.id.ToString()] = Bc.Round(share * 100, 2);
                    // shape ends up as the last counted part's row in part order, so the latest
                    // exam's max and pass marks define the combined line.
                    total += share * part.weight; totalWeight += part.weight; shape = prow;
                }
                var line = new ResultLine { subject = subject, subject_ur = subjectUr, component = "total", parts = pShares };
                // A withheld paper in any part withholds the whole subject line, even when other
                // parts have marks, and it also withholds the student's overall result.
                if (withheld)
                {
                    anyWithheld = true;
                    line.max = shape?.max; line.pass_marks = shape?.pass_marks;
                    line.status = "withheld"; line.result = "withheld"; lines.Add(line);
                }
                else if (totalWeight == 0)
                {
                    line.status = "exempt"; line.result = "exempt"; lines.Add(line);
                }
                else
                {
                    // Rescales the weighted share to the shape's max. With the numbers above and
                    // max 100 it gives 67.20. If only part A counted, 0.24/40×100 gives 60.00.
                    var compObtained = Math.Round((decimal)(total / totalWeight * (double)Bc.D(shape!.max)), 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
                    // The student passes overall only if every entered subject line reaches its
                    // pass marks.
                    var compPass = Bc.Cmp(compObtained, shape.pass_marks) >= 0; pass &= compPass;
                    obt = Bc.Add(obt, compObtained); max = Bc.Add(max, shape.max);
                    line.max = shape.max; line.pass_marks = shape.pass_marks; line.status = "entered"; line.obtained = compObtained;
                    // The grade uses the unrounded weighted percentage, not the rounded obtained
                    // mark.
                    line.result = compPass ? "pass" : "fail"; line.grade = ResultService.Grade(total / totalWeight * 100, bands);
                    lines.Add(line);
                }
            }
            // No percentage is given when anything is withheld, any part is unpublished, or the
            // summed max is zero. The grade follows the same rule.
            double? pct = (anyWithheld || incomplete || Bc.Cmp(max, "0") <= 0) ? null : Bc.Pct(obt, max);
            results.Add(new StudentResult
            {
                student_id = s.id, name = s.full_name, name_ur = s.full_name_ur,
                admission_no = s.admission_no, roll_no = s.roll_no, lines = lines,
                subjects = lines.Select(l => new SubjectTotal
                {
                    subject = l.subject, subject_ur = l.subject_ur, components = ["total"],
                    obtained = l.obtained ?? "0", max = l.max ?? "0", pass_marks = l.pass_marks ?? "0",
                    result = l.result, grade = l.grade, parts = l.parts,
                }).ToList(),
                obtained = obt, max = max, percentage = pct, grade = pct.HasValue ? ResultService.Grade(pct.Value, bands) : null,
                result = anyWithheld ? "withheld" : incomplete ? "incomplete" : pass ? "pass" : "fail",
                parts_sat = sets.Keys.ToList(),
            });
        }
        // Ranking is computed over every student result; the empty first argument and pass_rule
        // "combined" mark these as combined totals rather than paper-level results.
        return new SectionResults([], results, ResultService.Rank(results), bands, pass_rule: "combined", parts: snapshots);
    }

    /// <summary>The union of subjects over the parts' cards, first part order.</summary>
    private static List<(string subject, string subject_ur)> SubjectsOf(IReadOnlyList<Part> parts, Dictionary<Guid, ResultCardData> cards)
    {
        // The first part that has a subject supplies its Urdu name, and later parts' duplicates
        // are skipped.
        var seen = new Dictionary<string, string>();
        foreach (var part in parts.Where(p => cards.ContainsKey(p.id)))
            foreach (var (name, row) in SubjectRows(cards[part.id]))
                if (!seen.ContainsKey(name)) seen[name] = row.subject_ur;
        return seen.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    private static Dictionary<string, Row> SubjectRows(ResultCardData card)
    {
        var rows = new Dictionary<string, Row>();
        // Subject totals on the card are preferred. Otherwise its lines are used: a line not
        // entered counts as 0 obtained, and a later line for the same subject replaces an earlier
        // one.
        if (card.subjects is { Count: > 0 })
            foreach (var s in card.subjects)
                rows[s.subject] = new Row(s.subject_ur, s.obtained, s.max, s.pass_marks, s.result);
        else
            foreach (var l in card.lines)
                rows[l.subject] = new Row(l.subject_ur, l.status == "entered" ? l.obtained : "0", l.max, l.pass_marks, l.result);
        return rows;
    }

    /// <summary>Creates a combined exam over already-built exams of a session, the weights
    /// on the 100% scale.</summary>
    public async Task<ExamRow> CreateAsync(Guid sessionId, string name, IReadOnlyDictionary<Guid, int> weights, Guid? gradeScaleId = null)
    {
        await Auth.RequireAsync("results.approve");
        name = name.Trim();
        // Zero or negative weights drop their exam before the checks. With {A:40, B:60, C:0}, C is
        // removed, leaving two parts that sum to 100.
        var w = weights.Where(x => x.Value > 0).ToDictionary(x => x.Key, x => x.Value);
        if (name.Length == 0 || name.Length > 80) throw new DomainError("invalid", "Give the combined result a name.", 422);
        // two, three or four parts keep the weighted average readable
        if (w.Count is < 2 or > 4) throw new DomainError("invalid", "Choose two to four exams to combine, each with its weight.", 422);
        // Only positive weights are summed, so {A:50, B:40} is rejected with n = 90.
        if (w.Values.Sum() != 100) throw DomainError.Of("weights_not_100", "The weights add up to :n%; they must add up to 100%.", ("n", w.Values.Sum()));
        var rows = await db.QueryAsync<(Guid, DateOnly)>(
            "SELECT id, starts_on FROM exams WHERE campus_id = @c AND session_id = @s AND kind <> 'combined' AND id = ANY(@ids)",
            new { c = db.Campus, s = sessionId, ids = w.Keys.ToArray() });
        var parts = rows.ToList();
        // A count mismatch means some chosen id belongs to another campus or session, is itself
        // combined, or does not exist.
        if (parts.Count != w.Count) throw new DomainError("invalid", "Only exams of this session (not other combined results) can be combined.", 422);
        return await db.InTransactionAsync(async () =>
        {
            // A given grade scale is used only if its row is found; otherwise the default scale is
            // ensured and used.
            var scale = gradeScaleId is { } gs && await db.ScalarAsync<Guid?>("SELECT id FROM grade_scales WHERE id = @id", new { id = gs }) is { } s
                ? s : (await new GradeScales(db).EnsureDefaultAsync()).id;
            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                """
                INSERT INTO exams (id, tenant_id, campus_id, session_id, grade_scale_id, name, kind, starts_on, pass_rule, created_at, updated_at)
                VALUES (@id, @t, @c, @s, @g, @n, 'combined', @on::date, 'each_paper', now(), now())
                """, new { id, t = db.Tenant, c = db.Campus, s = sessionId, g = scale, n = name,
                    on = SchoolDates.P(parts.Max(p => p.Item2)) });
            // Queues the new exam row for sync inside the same transaction, so it is queued only
            // if the inserts commit.
            await new Outbox(db).UpsertAsync("exams", id);
            foreach (var (part, weight) in w)
                await db.ExecuteAsync(
                    "INSERT INTO exam_parts (id, tenant_id, exam_id, part_exam_id, weight, created_at, updated_at) VALUES (@pid, @t, @e, @p, @w, now(), now())",
                    new { pid = Guid.CreateVersion7(), t = db.Tenant, e = id, p = part, w = (short)weight });
            await new Audit(db).RecordAsync("results.combined_created", "exam", id, null, new { name, weights = w.ToDictionary(x => x.Key.ToString(), x => x.Value) });
            return await ExamService.ExamAsync(db, id);
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// The order by start date, then name, is the part order used for subjects, per-part shares and
    /// the parts list in results.
    /// </summary>
    public async Task<IReadOnlyList<Part>> PartsAsync(Guid examId) =>
        (await db.QueryAsync<Part>(
            """
            SELECT x.id, x.name, ep.weight::int AS weight, x.starts_on, x.published_version FROM exam_parts ep JOIN exams x ON x.id = ep.part_exam_id
            WHERE ep.exam_id = @e ORDER BY x.starts_on, x.name
            """, new { e = examId })).ToList();

    /// <summary>Sections that have papers in any part — only those the combined result covers.</summary>
    public async Task<IReadOnlyList<Guid>> SectionsAsync(Guid examId) =>
        (await db.QueryAsync<Guid>(
            "SELECT DISTINCT p.section_id FROM exam_parts ep JOIN exam_papers p ON p.exam_id = ep.part_exam_id WHERE ep.exam_id = @e", new { e = examId })).ToList();

    /// <summary>
    /// A part exam of a combined exam, carrying its weight and its published version, where 0 means
    /// not published.
    /// </summary>
    public sealed record Part(Guid id, string name, int weight, DateOnly starts_on, int published_version);

    private sealed record Card(Guid subject_id, Guid exam_id, string data);

    /// <summary>
    /// One subject's marks from a single card, as strings passed to the Bc helpers.
    /// </summary>
    private sealed record Row(string subject_ur, string obtained, string max, string pass_marks, string result);
}
