/*
 * Registers the staff-device routes for exams: listing, creating exams across sections with chosen
 * subjects, building combined results from weighted exams, managing grade scales, showing one exam
 * and its results summary. Each handler opens its own database session from the RequestContext,
 * hands the work to a service, and wraps the result with DomainJson.Data. Creating or saving
 * routes also return a message from MonthlyFeesEndpoints.Msg as rendered text plus its template
 * and arguments. The helpers below turn stored document snapshots into JSON-ready objects in the
 * order the caller asked for.
 */
using System.Linq;
using System.Text.Json;
using Dapper;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;
using DraraRix.Core.Exams;

namespace DraraRix.Server.Api;

public static class ExamsEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix leaves the paths unchanged but applies the device filter to every route
        // registered on this group.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // --------------------------------------------------- exams
        g.MapGet("exams", async (int? papers_page, HttpContext http, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // Exams are filtered and paged from the query string, while papers are paged on their
            // own through papers_page, at 20 per page and page 1 when it is absent.
            var page = await new ExamService(db).IndexAsync(ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request), new PageRequest(papers_page ?? 1, 20).Normalized());
            return DomainJson.Data(page);
        });

        g.MapGet("exams/new", async (RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            return DomainJson.Data(await new ExamService(db).NewFormAsync());
        });

        g.MapPost("exams", async (ExamRequest req, RequestContext rc) =>
        {
            // The date is checked before any database session is opened, so a missing or
            // unreadable date fails as validation_failed at no cost.
            var starts = SchoolDatesTry(req.StartsOn) ?? throw new DomainError("validation_failed", "Enter the date the exam starts.");

            // A missing On or Practical flag counts as false, and the mark values stay nullable.
            var subjects = (req.Subjects ?? new()).ToDictionary(s => s.Key, s => new ExamService.SubjectChoice(
                s.Value.On ?? false, s.Value.Max, s.Value.Pass, s.Value.Practical ?? false, s.Value.Pmax, s.Value.Ppass));
            // Only subjects switched on are checked, and a null mark passes because null never
            // matches a range pattern. For example, Max 0 is rejected, and Max null reaches the
            // service unchecked.
            if (subjects.Values.Any(s => s.on && ((s.max is < 1 or > 1000) || s.pass is < 0
                || (s.pmax is < 1 or > 1000) || s.ppass is < 0)))
                throw new DomainError("validation_failed", "Maximum marks are 1 to 1000 and passing marks cannot be negative.");

            await using var db = await rc.DbAsync();
            // A missing name or kind becomes an empty string, the pass rule defaults to
            // "each_paper", and a missing section list becomes empty. The result carries the new
            // exam and the number of papers created.
            var c = await new ExamService(db).CreateForSectionsAsync(
                req.Name ?? "", req.Kind ?? "", starts, req.PassRule ?? "each_paper",
                req.Sections ?? new(), subjects, req.GradeScaleId);

            // The :n placeholder is filled with the paper count from the create call.
            var m = MonthlyFeesEndpoints.Msg(":n papers created. Teachers come from the timetable (or the class teacher); they see their papers under “My papers”.", ("n", c.papers));
            return DomainJson.Data(new { exam_id = c.exam.id, papers = c.papers, message = m.message, message_t = m.template, message_a = m.args }, 201);
        });

        // ------------- combined results ----------
        g.MapGet("exams/combined/new", async (RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // This form is only served to callers holding the results.approve permission.
            await new Authorizer(db).RequireAsync("results.approve");
            // Only exams of the current session are offered.
            var session = await new ExamService(db).CurrentSessionAsync();
            // Any exam of the session may be rolled into one result sheet; only
            // another combined one is barred
            var exams = await db.QueryAsync<ExamRow>(
                "SELECT id, campus_id, session_id, grade_scale_id, name, kind, starts_on, status, published_version, pass_rule, attendance_from"
                + " FROM exams WHERE campus_id = @c AND session_id = @s AND kind <> 'combined' ORDER BY starts_on, name",
                new { c = db.Campus, s = session.id });
            return DomainJson.Data(new { session, grade_scales = await new GradeScales(db).ListAsync(), exams = exams.ToList() });
        });

        g.MapPost("exams/combined", async (CombinedRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var session = await new ExamService(db).CurrentSessionAsync();
            // Weights that are null or outside 1 to 100 are dropped without an error. For example,
            // {A: 60, B: 0, C: null} becomes {A: 60}.
            var weights = (req.Weights ?? new())
                .Where(w => w.Value is > 0 and <= 100).ToDictionary(w => w.Key, w => w.Value!.Value);
            var exam = await new CombinedResults(db)
                .CreateAsync(session.id, req.Name ?? "", weights, req.GradeScaleId);
            var m = MonthlyFeesEndpoints.Msg("Combined result created. Publish it once its exams are published; class teachers can add remarks meanwhile.");
            return DomainJson.Data(new { id = exam.id, message = m.message, message_t = m.template, message_a = m.args }, 201);
        });

        // ------------- grade scales ----------------
        g.MapGet("exams/grade-scales", async (RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            return DomainJson.Data(await new GradeScales(db).ListAsync());
        });
        g.MapPost("exams/grade-scales", async (ScaleRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var s = await new GradeScales(db).SaveAsync(req.Id, req.Name ?? "",
                (req.Bands ?? new()).Select(b => new GradeScales.BandInput(b.Min, b.Grade, b.Remark)).ToList());
            var m = MonthlyFeesEndpoints.Msg("Grade scale “:name” saved. Published result cards keep the grades they were published with.", ("name", s.name));
            return DomainJson.Data(new { id = s.id, name = s.name, bands = s.bands, message = m.message, message_t = m.template, message_a = m.args });
        });
        // The guid route constraint keeps this path apart from "exams/grade-scales" and
        // "exams/combined".
        g.MapPost("exams/{id:guid}/grade-scale", async (Guid id, UseScaleRequest req, RequestContext rc) =>
        {
            // A missing scale is rejected before a session is opened.
            if (req.GradeScaleId is null) throw new DomainError("validation_failed", "Choose the grade scale.");
            await using var db = await rc.DbAsync();
            await new GradeScales(db).UseForAsync(id, req.GradeScaleId.Value);
            var m = MonthlyFeesEndpoints.Msg("Grade scale changed. It applies to this exam’s next publication.");
            return DomainJson.Data(new { id, message = m.message, message_t = m.template, message_a = m.args });
        });

        g.MapGet("exams/{id:guid}", async (Guid id, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            return DomainJson.Data(await new ExamService(db).ShowAsync(id));
        });

        // ------------- the results centre summary --------
        g.MapGet("exams/{id:guid}/summary", async (Guid id, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var rows = await new ResultService(db).SummaryAsync(id);
            var exam = await ExamService.RequireExamAsync(db, id);
            // The reply bundles the exam header, the per-paper rows, a Karachi-time stamp and the
            // campus name, which may be null.
            return DomainJson.Data(new
            {
                exam,
                papers = rows,
                clock = DraraRix.Core.Clock.KarachiNow().ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture),
                campus = await db.ScalarAsync<string?>("SELECT name FROM campuses WHERE id = @c", new { c = db.Campus })
            });
        });
    }

    /// <summary>
    /// Thin wrapper so the date parsing is reachable from other endpoint classes in the assembly.
    /// </summary>
    internal static DateOnly? SchoolDatesTry(string? s) => SchoolDates.TryParse(s);

    /// <summary>The stored document snapshots with the given ids, in the order asked.</summary>
    internal static async Task<List<object>> DocumentsAsync(CampusSession db, IReadOnlyList<Guid> ids)
    {
        // An empty id list returns at once, with no query.
        if (ids.Count == 0) return new();
        // The JSON columns are cast to text so they arrive as strings and can be parsed in
        // Document. The campus filter means ids from other campuses come back as missing rows.
        var rows = await db.QueryAsync<(Guid id, string kind, string subject_type, Guid subject_id, string layout, string data, string branding, DateTime created_at, string sha256)>(
            "SELECT id, kind, subject_type, subject_id, layout::text, data::text, branding::text, created_at, sha256 FROM document_snapshots"
            + " WHERE id = ANY(@ids) AND campus_id = @c", new { ids = ids.ToArray(), c = db.Campus });
        // Rows are keyed by id so the caller's order can be rebuilt.
        var byId = rows.ToDictionary(r => r.id);
        // Duplicate ids keep only their first position, and ids with no row are skipped. For
        // example, [B, A, B, X] with no row for X yields [B, A].
        return ids.Distinct().Where(byId.ContainsKey).Select(i => byId[i])
            .Select(d => Document(d.id, d.kind, d.subject_type, d.subject_id, d.layout, d.data, d.branding, d.created_at, d.sha256))
            .ToList();
    }

    /// <summary>
    /// created_at is labelled as UTC without any shift, and the three JSON strings are parsed into
    /// elements so they serialise as nested JSON rather than quoted text. viewable is always null
    /// here.
    /// </summary>
    internal static object Document(Guid id, string kind, string subjectType, Guid subjectId, string layout, string data, string branding, DateTime createdAt, string sha256)
        => new
        {
            id, kind, subject_type = subjectType, subject_id = subjectId, created_at = new DateTimeOffset(DateTime.SpecifyKind(createdAt, DateTimeKind.Utc)),
            sha256, layout = JsonDocument.Parse(layout).RootElement, data = JsonDocument.Parse(data).RootElement, branding = JsonDocument.Parse(branding).RootElement,
            viewable = (string?)null,
        };

    // ---------------- request shapes ----------------
    public sealed record SubjectChoiceRequest(bool? On, decimal? Max, decimal? Pass, bool? Practical, decimal? Pmax, decimal? Ppass);
    /// <summary>
    /// Sections and Subjects together pick which papers are created, and Subjects is keyed by
    /// subject id.
    /// </summary>
    public sealed record ExamRequest(string? Name, string? Kind, string? StartsOn, string? PassRule, List<Guid>? Sections, Dictionary<Guid, SubjectChoiceRequest>? Subjects, Guid? GradeScaleId);
    /// <summary>
    /// Weights are keyed by exam id, and a null weight drops that exam in the combined route.
    /// </summary>
    public sealed record CombinedRequest(string? Name, Dictionary<Guid, int?>? Weights, Guid? GradeScaleId);
    /// <summary>
    /// Min is taken as a string and handed to GradeScales as it is.
    /// </summary>
    public sealed record BandRequest(string? Min, string? Grade, string? Remark);
    public sealed record ScaleRequest(Guid? Id, string? Name, List<BandRequest>? Bands);
    public sealed record UseScaleRequest(Guid? GradeScaleId);
}
