/*
 * Builds the result gazette for one section of a published exam from stored result-card snapshots.
 * BuildAsync checks permission, requires a published exam and resolves the section. It then loads
 * that section's cards at the published version, ranks them, and accumulates per-subject and
 * overall figures. Branding comes from the earliest snapshot. CardsInRollOrderAsync reuses the
 * whole build and only reorders its rows by roll number.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Exams;

/// <summary>The section-level result gazette built from published result card snapshots.</summary>
public sealed class Gazette(CampusSession db)
{
    private Authorizer Auth { get; } = new Authorizer(db);

    /// <summary>The section-level result gazette for one published exam: every card of that
    /// section at its published version, ranked by class position then roll number, with
    /// per-subject statistics and aggregate pass numbers.</summary>
    public async Task<Built> BuildAsync(Guid examId, Guid? sectionId = null)
    {
        // Either permission is enough; both checks pass a null scope.
        if (!await Auth.CanAsync("reports.academic", null) &&
            !await Auth.CanAsync("results.publish", null))
            throw new DomainError("forbidden", "You do not have permission to see the result gazette.", 403);
        var exam = await ExamService.RequireExamAsync(db, examId);
        // A published_version of 0 means not published; the snapshot query below matches cards
        // against this version number.
        if (exam.published_version == 0)
            throw new DomainError("not_published", "The gazette is available once results are published.", 422);
        ResultService engine = new(db);
        var sections = await engine.SectionsOfAsync(exam);
        Guid[] sectionIds = sections.ToArray();
        List<SectionRef> sectionRows = [.. await db.QueryAsync<SectionRef>(
            "SELECT s.id, c.name || ' ' || s.name AS label FROM sections s " +
            "JOIN school_classes c ON c.id = s.class_id WHERE s.id = ANY(@ids) " +
            "ORDER BY c.level_order, s.name", new { ids = sectionIds })];
        // With no sectionId, the first section by class level_order then section name is used. If
        // no section sat the exam, or the given id is not among them, NotFound is thrown.
        SectionRef section = sectionRows.FirstOrDefault(s => s.id == (sectionId ?? sectionRows.FirstOrDefault()?.id))
            ?? throw DomainError.NotFound("That section did not sit this exam.");
        // The join keeps only students enrolled in the chosen section. exam_id is compared as text
        // and version cast to int, so cards from older published versions are excluded.
        var snaps = (await db.QueryAsync<(Guid id, string data, string roll_no, string branding)>(
            "SELECT d.id, d.data::text AS data, e.roll_no, d.branding::text AS branding\n" +
            "FROM document_snapshots d JOIN enrollments e ON e.student_id = d.subject_id AND e.section_id = @sec\n" +
            "WHERE d.kind = 'result_card' AND d.data->>'exam_id' = @e AND (d.data->>'version')::int = @v\n" +
            "ORDER BY d.created_at, d.id",
            new { sec = section.id, e = examId.ToString(), v = exam.published_version })).ToList();
        // Rows with no position sort last. Roll numbers are left-padded to 12 zeros before ordinal
        // comparison, so "7" ("000000000007") sorts before "12" ("000000000012").
        List<Row> rows = [.. snaps.Select(s =>
            {
                ResultCardData d = CardJson.Read(s.data);
                return new Row(s.id, s.roll_no, d.student, d.lines, d.subjects,
                    d.obtained, d.max, d.percentage, d.grade, d.result, d.position);
            })
            .OrderBy(r => r.position ?? int.MaxValue)
            .ThenBy(r => (r.roll_no ?? "").PadLeft(12, '0'), StringComparer.Ordinal)];
        // Subjects are looked up by linear search and kept in first-seen order. subject_ur, max
        // and pass_marks come from the first line seen for each subject.
        List<(string subject, string? subject_ur, string max, string? pass_marks, double sum, int n, int passed, double? top)> accs = [];
        foreach (Row r in rows)
            foreach (ResultLine l in r.lines)
            {
                int i = accs.FindIndex(x => x.subject == l.subject);
                if (i < 0) { accs.Add((l.subject, l.subject_ur, l.max, l.pass_marks, 0, 0, 0, null)); i = accs.Count - 1; }
                // A line without marks still registers its subject but adds nothing to sum, n,
                // passed or top.
                if (l.obtained is null) continue;
                var a = accs[i]; double o = (double)Bc.D(l.obtained); accs[i] = a with
                {
                    sum = a.sum + o, n = a.n + 1, passed = a.passed + (l.result == "pass" ? 1 : 0),
                    top = Math.Max(a.top ?? 0, o)
                };
            }
        // A row counts as appeared when it has a result. Each such row must also carry a
        // percentage, or the average below throws.
        List<Row> appeared = [.. rows.Where(r => r.result is not null)];
        int passed = rows.Count(r => r.result == "pass");
        // Pass rate is over appeared rows, e.g. 18 passes of 24 appeared gives 75.0. With nobody
        // appeared, the rates, average and highest are null. Missing grades are counted under the
        // "" key.
        Stats stats = new(rows.Count, appeared.Count, passed,
            appeared.Count > 0 ? Bc.Round(passed * 100.0 / appeared.Count, 1) : null,
            appeared.Count > 0 ? Bc.Round(appeared.Average(r => r.percentage!.Value), 2) : null,
            appeared.Count > 0 ? appeared.Max(r => r.percentage) : null,
            appeared.GroupBy(r => r.grade ?? "").OrderBy(g => g.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Count()));
        // A missing or non-object branding value falls back to an empty object.
        JsonObject branding = snaps.Count > 0
            ? (JsonNode.Parse(snaps[0].branding) as JsonObject ?? new JsonObject())
            : new JsonObject();
        // Subject averages and pass rates count only lines with marks, e.g. sum 150 over n 2 gives
        // 75.0. A subject with n 0 gets nulls.
        return new Built(exam, section, sectionRows, rows,
            [.. accs.Select(s => new Subject(s.subject, s.subject_ur, s.max, s.pass_marks, s.sum, s.n, s.passed, s.top,
                s.n > 0 ? Bc.Round(s.sum / s.n, 1) : null,
                s.n > 0 ? Bc.Round(s.passed * 100.0 / s.n, 0) : null))],
            stats, branding);
    }

    /// <summary>The card snapshot ids of one published section, in roll order.</summary>
    public async Task<IReadOnlyList<Guid>> CardsInRollOrderAsync(Guid examId, Guid? sectionId = null)
    {
        // Runs the full build, so the permission and publication checks apply here too.
        Built g = await BuildAsync(examId, sectionId);
        if (g.rows.Count == 0) throw new DomainError("no_cards", "No published result cards for this section.", 422);
        // Class position is ignored here; only the padded roll number orders the ids.
        return [.. g.rows.OrderBy(r => (r.roll_no ?? "").PadLeft(12, '0'), StringComparer.Ordinal).Select(r => r.snapshot_id)];
    }
    /// <summary>A typed payload → JsonElement.</summary>
    internal static JsonElement El(object o) => JsonSerializer.SerializeToElement(o);

    public sealed record SectionRef(Guid id, string label);
    public sealed record Row(Guid snapshot_id, string roll_no, CardStudent student,
        IReadOnlyList<ResultLine> lines, IReadOnlyList<SubjectTotal> subjects, string? obtained, string max,
        double? percentage, string? grade, string? result, int? position);
    public sealed record Subject(string subject, string? subject_ur, string max, string? pass_marks,
        double sum, int n, int passed, double? top, double? average, double? pass_rate);
    public sealed record Stats(int students, int appeared, int passed, double? pass_rate, double? average,
        double? highest, IReadOnlyDictionary<string, int> grades);
    public sealed record Built(ExamRow exam, SectionRef section, IReadOnlyList<SectionRef> sections,
        IReadOnlyList<Row> rows, IReadOnlyList<Subject> subjects, Stats stats, JsonObject branding);
}
