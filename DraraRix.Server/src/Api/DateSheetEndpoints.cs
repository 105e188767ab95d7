/*
 * Maps the staff-side HTTP endpoints for an exam's date sheet, roll numbers and admission slips
 * onto the caller's route group. Each handler opens the request's database, hands the work to
 * DateSheet or ExamDocuments, and wraps the result with DomainJson.Data at status 200. Handlers
 * that change data build their user message with MonthlyFeesEndpoints.Msg and return the rendered
 * text together with its template and arguments. The print handlers first produce documents
 * through ExamDocuments, then load them by id through ExamsEndpoints.DocumentsAsync.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Exams;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

/// <summary>
/// The exam's date sheet: the grid of class × subject × day × slot, plus room and note.
/// It is read back with the candidates and sections and saved as a whole. The printed
/// sheet is frozen. Also covered here: roll numbers, withholding slips for outstanding
/// fees, releasing or withholding a single candidate's slip, and printing the slips.
/// </summary>
public static class DateSheetEndpoints
{
    /// <summary>
    /// Every field is nullable so that absent JSON values bind as null; the handlers below supply
    /// the defaults.
    /// </summary>
    public sealed record SlotRequest(Guid? ClassId, Guid? SubjectId, string? SitsOn, string? StartsAt, string? EndsAt, string? Room, string? Note);
    public sealed record DateSheetRequest(List<SlotRequest>? Rows);
    public sealed record RollNumbersRequest(int? Start);
    public sealed record WithholdRequest(string? Threshold);
    public sealed record CandidateRequest(bool? Eligible, string? Reason);

    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps each route's path relative to api, while every route in the group
        // passes the DeviceAuth filter built with "staff_device".
        var admin = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        admin.MapGet("exams/{id:guid}/date-sheet", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var sheet = new DateSheet(db);
            var g = await sheet.GridAsync(id);
            var candidates = await sheet.CandidatesAsync(id);
            // The caller's results.approve permission is checked on the same connection and
            // returned alongside the grid.
            var canApprove = await new Authorizer(db).CanAsync("results.approve");
            var sections = await sheet.SectionsAsync(id);
            // Only the exam, classes, complete and missing members of the grid result are
            // forwarded, flattened into one object with the extra lists.
            return DomainJson.Data(new { exam = g.exam, classes = g.classes, complete = g.complete, missing = g.missing, candidates, canApprove, sections }, 200);
        });

        admin.MapPost("exams/{id:guid}/date-sheet", async (Guid id, DateSheetRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A null Rows list becomes an empty list, so SaveAsync always receives a list. Dates,
            // times, room and note pass through unparsed as strings.
            var slots = (req.Rows ?? new()).Select(r => new DateSheet.SlotInput(r.ClassId, r.SubjectId, r.SitsOn, r.StartsAt, r.EndsAt, r.Room, r.Note)).ToList();
            var n = await new DateSheet(db).SaveAsync(id, slots);
            // The :n placeholder is filled from the ("n", n) pair, so saving 12 papers reads "Date
            // sheet saved (12 papers).".
            var msg = MonthlyFeesEndpoints.Msg("Date sheet saved (:n papers).", ("n", n));
            return DomainJson.Data(new { papers = n, message = msg.message, template = msg.template, args = msg.args }, 200);
        });

        admin.MapPost("exams/{id:guid}/roll-numbers", async (Guid id, RollNumbersRequest? req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A missing body or a missing Start makes numbering begin at 1001.
            var n = await new DateSheet(db).AssignRollNumbersAsync(id, req?.Start ?? 1001);
            // A count of zero selects the fixed message without an argument.
            var msg = n > 0
                ? MonthlyFeesEndpoints.Msg(":n roll numbers given.", ("n", n))
                : MonthlyFeesEndpoints.Msg("Everyone already has a roll number.");
            return DomainJson.Data(new { assigned = n, message = msg.message, template = msg.template, args = msg.args }, 200);
        });

        admin.MapPost("exams/{id:guid}/withhold", async (Guid id, WithholdRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A missing Threshold is passed on as an empty string, and its interpretation is left
            // to WithholdForDuesAsync.
            var n = await new DateSheet(db).WithholdForDuesAsync(id, req.Threshold ?? "");
            var msg = MonthlyFeesEndpoints.Msg(":n slip(s) withheld for outstanding fees.", ("n", n));
            return DomainJson.Data(new { released = n, message = msg.message, template = msg.template, args = msg.args }, 200);
        });

        admin.MapPost("exam-candidates/{id:guid}", async (Guid id, CandidateRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Only an explicit true releases the slip; false or an omitted Eligible both withhold
            // it, with Reason defaulting to an empty string.
            await new DateSheet(db).SetStatusAsync(id, req.Eligible == true, req.Reason ?? "");
            var msg = MonthlyFeesEndpoints.Msg(req.Eligible == true ? "Slip released." : "Slip withheld.");
            return DomainJson.Data(new { id, outcome = req.Eligible == true ? "eligible" : "withheld", message = msg.message, template = msg.template, args = msg.args }, 200);
        });

        admin.MapPost("exams/{id:guid}/date-sheet/print", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var frozen = await new ExamDocuments(db).DateSheetAsync(id);
            // A single frozen id is requested, so the handler returns only the first document of
            // the list.
            var docs = await ExamsEndpoints.DocumentsAsync(db, new[] { frozen.Id });
            return DomainJson.Data(docs[0], 200);
        });

        // section binds from the query string; when it is omitted, null is passed to SlipsAsync.
        admin.MapPost("exams/{id:guid}/slips/print", async (Guid id, Guid? section, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var r = await new ExamDocuments(db).SlipsAsync(id, section);
            var docs = await ExamsEndpoints.DocumentsAsync(db, r.slips.Select(s => s.Id).ToList());
            return DomainJson.Data(new { exam = r.exam, withheld = r.withheld, documents = docs }, 200);
        });
    }
}
