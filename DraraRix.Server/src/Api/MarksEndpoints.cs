/*
 * Serves the marks sheet of one exam paper to staff devices: reading it, saving entries and
 * optionally submitting, and approving it or returning it to the teacher. Each handler checks the
 * request, opens its own database connection from the request context and passes the work to
 * MarksService. It then reads the paper's status back so the client sees the result of that call.
 */
using DraraRix.Core;
using DraraRix.Core.Exams;

namespace DraraRix.Server.Api;

public static class MarksEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps the routes directly under api, while every route below runs the
        // DeviceAuth filter for staff_device.
        var tea = api.MapGroup("").AddEndpointFilter(new DeviceAuth(new[] { "staff_device" }));

        tea.MapGet("marks/{paper:guid}", async (Guid paper, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            return DomainJson.Data(await new MarksService(db).SheetAsync(paper));
        });

        tea.MapPost("marks/{paper:guid}", async (Guid paper, SaveMarksRequest req, RequestContext rc) =>
        {
            // The save is refused outright without a lock version, and the client is told to
            // reload the sheet.
            if (req.LockVersion is null)
                throw new DomainError("validation_failed", "Reload the marks sheet and try again.");
            // Null rows become an empty map, so a request carrying only a reason or a submit still
            // goes through the save.
            var rows = req.Rows ?? [];
            // Null or empty statuses pass, but anything else must be in Statuses. An Obtained of
            // eight characters such as "12345678" fails, as does a reason over 300. All three
            // failures share the bad_status code.
            if (rows.Values.Any(r => r.Status is { Length: > 0 } s && !MarksService.Statuses.Contains(s))
                || rows.Values.Any(r => r.Obtained?.Length > 7) || req.Reason?.Length > 300)
                throw new DomainError("bad_status", "Use marks, Absent, Exempt or Withheld.");

            await using var db = await rc.DbAsync();
            var marks = new MarksService(db);
            var lv = await marks.SaveAsync(paper, req.LockVersion.Value,
                rows.ToDictionary(r => r.Key, r => new MarksService.Entry(r.Value.Status, r.Value.Obtained)), req.Reason);
            // Submitting after saving means the submit covers the rows just saved.
            if (req.Submit == true) await marks.SubmitAsync(paper);
            var status = await db.ScalarAsync<string>("SELECT status FROM exam_papers WHERE id = @id", new { id = paper });
            // The time is 12-hour with AM/PM, for example "03:07:09 PM", and uses the invariant
            // culture so the text doesn't change with server locale.
            return DomainJson.Data(new { lockVersion = lv, status, savedAt = Clock.KarachiNow().ToString("hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture) });
        });

        // -- Approve / return to the teacher --
        tea.MapPost("marks/{paper:guid}/decision", async (Guid paper, DecisionRequest req, RequestContext rc) =>
        {
            // Only the exact lowercase words pass.
            if (req.Action is not ("approve" or "return"))
                throw new DomainError("validation_failed", "Approve the paper or return it to the teacher.");
            if (req.Action == "return" && string.IsNullOrWhiteSpace(req.Reason))
                throw new DomainError("validation_failed", "Say why the paper goes back to the teacher.");

            await using var db = await rc.DbAsync();
            var marks = new MarksService(db);
            if (req.Action == "approve") await marks.ApproveAsync(paper);
            else await marks.ReturnToTeacherAsync(paper, req.Reason!.Trim());
            var msg = MonthlyFeesEndpoints.Msg(req.Action == "approve" ? "Paper approved." : "Returned to the teacher.");
            var status = await db.ScalarAsync<string>("SELECT status FROM exam_papers WHERE id = @id", new { id = paper });
            var exam = await db.ScalarAsync<Guid>("SELECT exam_id FROM exam_papers WHERE id = @id", new { id = paper });
            return DomainJson.Data(new { id = paper, status, examId = exam, message = msg.message, template = msg.template, args = msg.args });
        });
    }

    public sealed record MarkRow(string? Status, string? Obtained);
    public sealed record SaveMarksRequest(int? LockVersion, Dictionary<Guid, MarkRow>? Rows,
        string? Reason, bool? Submit);
    public sealed record DecisionRequest(string Action, string? Reason);
}
