using System.Text.Json;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Exams;

namespace DraraRix.Server.Api;

// Results and the gazette. The gazette reads live; the frozen, printable
// copy is a snapshot.
public static class ResultsEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // ---- staff ---------------------------------------------------------
        var results = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        results.MapPost("exams/{id:guid}/publish", async (Guid id, PublishRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A request with no body publishes with no reason.
            var version = await new ResultService(db).PublishAsync(id, req?.Reason);
            var msg = MonthlyFeesEndpoints.Msg("Results published (version :v). Families can now see them.",
                ("v", version));
            return DomainJson.Data(new { published = id, version, msg.message, msg.template, msg.args });
        });

        results.MapGet("exams/{id:guid}/results/{section:guid}", async (Guid id, Guid section, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The staff device filter alone is not enough to read a section's sheet; approval
            // rights are also needed.
            await new Authorizer(db).RequireAsync("results.approve");
            var sheet = await new ResultService(db).SectionResultsAsync(id, section);
            return DomainJson.Data(sheet);
        });

        // ---- teacher remarks -----------------------------------------------
        // Which section decides the editor: the one asked for if it may be
        // written, otherwise the first that may.
        async Task<(ResultRemarks remarks, IReadOnlyList<ResultRemarks.RemarkSection> sections, ResultRemarks.RemarkSection section)> RemarksAsync(
            RequestContext rc, Guid exam, Guid? preferred)
        {
            var db = await rc.DbAsync();
            var remarks = new ResultRemarks(db);
            var sections = await remarks.SectionsAsync(exam);
            // An empty list means the caller may write remarks for no section. Checking here also
            // keeps sections[0] below from failing.
            if (sections.Count == 0)
                throw new DomainError("forbidden", "Only the class teacher or the principal writes remarks.", 403);

            // A preferred id that is null or not writable falls back to the first writable
            // section.
            var section = sections.FirstOrDefault(s => s.id == preferred) ?? sections[0];
            return (remarks, sections, section);
        }

        results.MapGet("exams/{id:guid}/remarks", async (Guid id, Guid? section, RequestContext rc) =>
        {
            var (remarks, sections, chosen) = await RemarksAsync(rc, id, section);
            return DomainJson.Data(new { sections, section = chosen, sheet = await remarks.SheetAsync(id, chosen.id) });
        });

        // One save whichever remark is being written.
        results.MapPost("exams/{id:guid}/remarks/{section:guid}", async (Guid id, Guid section, RemarksRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A missing Rows map saves nothing. Its keys are already unique, so ToDictionary
            // cannot meet a duplicate.
            var n = await new ResultRemarks(db).SaveAsync(id, section,
                (req.Rows ?? new()).ToDictionary(
                    r => r.Key,
                    r => new ResultRemarks.Input(r.Value.Conduct, r.Value.CoCurricular, r.Value.TeacherRemark, r.Value.PrincipalRemark)));

            // A count of zero means no remark differed from what was stored.
            var msg = n > 0
                ? MonthlyFeesEndpoints.Msg("Saved for :n student(s). They print on the result card when results are published.", ("n", n))
                : MonthlyFeesEndpoints.Msg("Nothing changed.");
            return DomainJson.Data(new { saved = n, msg.message, msg.template, msg.args });
        });

        // Live gazette — may change until publication.
        results.MapGet("exams/{id:guid}/gazette", async (Guid id, Guid? section, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var gazette = await new Gazette(db).BuildAsync(id, section);
            return DomainJson.Data(gazette);
        });

        // Build and store the frozen gazette; this is a write, so it goes
        // through POST.
        results.MapPost("exams/{id:guid}/gazette/print", async (Guid id, Guid? section, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var snap = await new ExamDocuments(db).GazetteAsync(id, section);
            // The stored snapshot, shaped like every other document.
            var docs = await ExamsEndpoints.DocumentsAsync(db, new[] { snap.Id });
            // Only one id was asked for, so the single document is the first entry.
            return DomainJson.Data(docs[0]);
        });

        // The individual result cards, in roll order: one printable card per
        // row, where the gazette is for display.
        results.MapGet("exams/{id:guid}/result-cards", async (Guid id, Guid? section, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var gazette = new Gazette(db);
            var g = await gazette.BuildAsync(id, section);

            // The same roll order; the section resolves once, so every card
            // is of the same sheet.
            var ids = await gazette.CardsInRollOrderAsync(id, g.section.id);

            var docs = await ExamsEndpoints.DocumentsAsync(db, ids);
            return DomainJson.Data(new { title = $"{g.exam.name} · {g.section.label}", g.section, docs });
        });

        // ---- families ------------------------------------------------------
        var family = api.MapGroup("").AddEndpointFilter(
            new DeviceAuth("staff_device", "family_device"));

        family.MapGet("family/children/{id:guid}/results", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Access to this child is checked before any result is read.
            await new FamilyAccess(db).RequireAsync(id, "can_view_results");
            var published = await new ResultService(db).PublishedForStudentAsync(id);
            return DomainJson.Data(published);
        });

        // A frozen document a family is allowed to see — its own result card,
        // challan or payment receipt. The document was already rendered; this
        // only releases it to someone allowed to see it.
        family.MapGet("family/documents/{snapshot:guid}", async (Guid snapshot, RequestContext rc) =>
        {
            var db = await rc.DbAsync();

            var doc = await db.FirstOrDefaultAsync<(
                Guid id, string kind, string subjectType, Guid subjectId, string layout, string data,
                string branding, DateTime createdAt, string sha256)>(
                @"SELECT id, kind, subject_type, subject_id, layout::text, data::text,
                         branding::text, created_at, sha256
                    FROM document_snapshots WHERE id = @id", new { id = snapshot });

            // 404, as for any document that does not exist — so this route
            // cannot be used to discover which ids are real.
            var hidden = new DomainError("not_found", "That record was not found, or you cannot see it.", 404);

            // A missing row comes back as the default tuple, whose id is Guid.Empty, so that
            // stands for "no such document".
            if (doc.id == Guid.Empty)
                throw hidden;

            // Which child does it belong to? A card is the student's own;
            // a challan and a payment carry a student id.
            var academic = doc.kind == "result_card";
            // Only a result card may name a student directly. Any other subject type, or a student
            // subject on another kind, gives null. A challan or payment whose row is gone also
            // gives null, and both end in the same 404.
            Guid? childId = doc.subjectType switch
            {
                "challan" => await db.ScalarAsync<Guid?>(
                    "SELECT student_id FROM challans WHERE id = @id", new { id = doc.subjectId }),
                "payment" => await db.ScalarAsync<Guid?>(
                    "SELECT student_id FROM payments WHERE id = @id", new { id = doc.subjectId }),
                "student" when academic => doc.subjectId,
                _ => null
            };

            if (childId is null)
                throw hidden;

            // Result cards need the results permission. Every other kind released here is a fee
            // document and needs the fees permission.
            await new FamilyAccess(db).RequireAsync(childId.Value, academic ? "can_view_results" : "can_view_fees");

            // Only a card of the currently published version is released.
            if (academic)
            {
                // JsonDocument holds pooled buffers, so it is disposed when the block ends.
                using var snapData = JsonDocument.Parse(doc.data);
                // A missing or non-integer version reads as 0 and a missing exam id as Guid.Empty.
                // A card of an earlier version stops matching once a newer one is published, so
                // republishing withdraws the older cards.
                var version = snapData.RootElement.TryGetProperty("version", out var v) && v.TryGetInt32(out var vv) ? vv : 0;
                var examId = snapData.RootElement.TryGetProperty("exam_id", out var e) && Guid.TryParse(e.GetString(), out var ee)
                    ? ee
                    : Guid.Empty;

                var current = await db.ScalarAsync<int>(
                    "SELECT published_version FROM exams WHERE id = @id", new { id = examId });

                if (version != current)
                    throw hidden;
            }

            return DomainJson.Data(ExamsEndpoints.Document(
                doc.id, doc.kind, doc.subjectType, doc.subjectId, doc.layout, doc.data, doc.branding, doc.createdAt, doc.sha256));
        });
    }

    public sealed record PublishRequest(string? Reason);

    // The teacher or principal's remarks, one key per edited student.
    public sealed record RemarksRequest(Dictionary<Guid, RemarkRow> Rows);

    public sealed record RemarkRow(string? Conduct, string? CoCurricular, string? TeacherRemark, string? PrincipalRemark);
}
