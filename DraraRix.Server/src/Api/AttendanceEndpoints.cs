using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Academics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

/// <summary>
/// One JSON wire shape for every endpoint: snake_case property names, and money (decimal) as
/// text, so that a value survives a JavaScript client whose number type cannot hold every amount.
/// </summary>
internal static class DomainJson
{
    /// <summary>
    /// Money is written as text with one canonical spelling, so the same amount always appears
    /// identically on the wire.
    /// </summary>
    private sealed class MoneyText : JsonConverter<decimal>
    {
        /// <summary>
        /// A quoted amount goes through Money.Of, and a bare JSON number is read directly. Clients
        /// may send either spelling, but the server always writes text.
        /// </summary>
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.String ? Money.Of(reader.GetString()) : reader.GetDecimal();

        // One canonical spelling, however many fraction digits the database returned.
        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
            writer.WriteStringValue(Money.Text(value));
    }

    /// <summary>
    /// The one place that decides how the wire spells a value: properties in snake_case,
    /// dictionary keys as they stand, and money (decimal) as text.
    /// Endpoints serialise through <see cref="Data"/>, so an endpoint cannot invent its
    /// own shape.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new MoneyText() }
    };

    /// <summary>
    /// Every payload is wrapped under a top-level "data" property, and status defaults to 200. A
    /// caller passes a status only when it differs, as the 201 for a correction does.
    /// </summary>
    public static IResult Data(object data, int status = 200) =>
        Results.Json(new { data }, Options, statusCode: status);
}

/// <summary>
/// Staff-device endpoints for timetables, registers, corrections and leave. All responses go
/// through DomainJson.
/// </summary>
public static class AttendanceEndpoints
{
    /// <summary>
    /// A school date on a route: a malformed or impossible one is a 404, never an error page.
    /// Rejects an impossible day before Core sees it.
    /// </summary>
    private static DateOnly RouteDate(string date) =>
        Regex.IsMatch(date, @"^\d{4}-\d{2}-\d{2}$") && SchoolDates.TryParse(date) is { } day
            ? day
            : throw new DomainError("not_found", "That period is not on the timetable for this date.", 404);

    /// <summary>
    /// A period register and a daily sheet open through one shape, so the client has one sheet:
    /// the register, its students and marks, the date, and whether this caller may correct it.
    /// </summary>
    private static object Sheet(AttendanceService.Opened o, TeacherDay.RegisterInfo info,
        DateOnly date, bool canCorrect, string kind) => new
    {
        kind,
        register = o.register,
        info,
        students = o.students,
        marks = o.marks,
        date = SchoolDates.Ymd(date),
        can_correct = canCorrect,
        read_only = o.read_only,
    };

    /// <summary>
    /// Registers every attendance route on one group, so the device filter applies to all of them.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        // Every route in this group runs behind DeviceAuth and requires a staff_device. A route
        // mapped on api directly would not get that check.
        var group = api.MapGroup("")
            .AddEndpointFilter(new DeviceAuth(new[] { "staff_device" }));

        // One teacher's timetable for the day: ?at= is the moment being asked about, read on the
        // Karachi day.
        group.MapGet("teacher/today", async (string? at, RequestContext rc) =>
            DomainJson.Data(await new TeacherDay(await rc.DbAsync())
                .TodayAsync(SchoolDates.KarachiAt(at)), 200));

        // The school's day: the attendance picture plus who is absent.
        group.MapGet("attendance/today", async (string? at, RequestContext rc) =>
        {
            // The moment is resolved once, so the attendance picture and the absentee list
            // describe the same Karachi day.
            var (db, p) = (await rc.DbAsync(), SchoolDates.KarachiAt(at));
            var report = new AttendanceReport(db);
            var day = await report.DayAsync(p);
            var absentees = await report.AbsenteesAsync(p);
            return DomainJson.Data(new { day, absentees }, 200);
        });

        // Open a period register — the teacher's sheet for one lesson on one date.
        group.MapGet("attendance/{entry:guid}/{date}", async (Guid entry, string date, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The date is checked before the register is opened, so a malformed or impossible date
            // yields a 404 and never reaches the attendance service.
            var day = RouteDate(date);
            var o = await new AttendanceService(db).OpenAsync(entry, day);
            var info = await new TeacherDay(db).PeriodInfoAsync(entry);
            // can_correct reports whether this caller holds attendance.correct. It only tells the
            // client whether to offer correction on the sheet.
            var can = await new Authorizer(db).CanAsync("attendance.correct");
            return DomainJson.Data(Sheet(o, info, day, can, "period"), 200);
        });

        // Open the daily sheet — one teacher marks a whole class for the day.
        group.MapGet("attendance/daily/{section:guid}/{date}", async (Guid section, string date, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var day = RouteDate(date);
            var o = await new AttendanceService(db).OpenDailyAsync(section, day);
            var info = await new TeacherDay(db).DailyInfoAsync(section);
            var can = await new Authorizer(db).CanAsync("attendance.correct");
            return DomainJson.Data(Sheet(o, info, day, can, "daily"), 200);
        });

        // Save or submit a register — one endpoint for both writes.
        group.MapPost("attendance/registers/{register:guid}", async (Guid register, SaveRegisterRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A body without marks saves an empty change set, and a missing submit flag means a
            // draft is saved, never a submission.
            var r = await new AttendanceService(db).SaveAsync(
                register, req.Marks ?? new Dictionary<Guid, string>(), req.Submit ?? false);
            // The message follows the status the service returned, not the Submit flag sent in, so
            // the text matches what was actually stored.
            var m = MonthlyFeesEndpoints.Msg(r.status == "submitted" ? "Register submitted." : "Draft saved.");
            return DomainJson.Data(new
            {
                register = r,
                message = m.message,
                template = m.template,
                args = m.args,
            }, 200);
        });

        // Request a correction on a submitted register. The changed marks travel with the reason;
        // the principal approves or returns it.
        group.MapPost("attendance/registers/{register:guid}/correction", async (Guid register, CorrectionRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var c = await new AttendanceCorrections(db).RequestAsync(
                register, req.Marks ?? new Dictionary<Guid, string>(), req.Reason);

            // RequestAsync can return a correction that is already "approved". In that case the
            // marks were applied at once, and the message must say so rather than promise a
            // principal's decision.
            var m = MonthlyFeesEndpoints.Msg(c.status == "approved"
                ? "Correction applied — the change and its reason are kept in the register’s history."
                : "Correction requested — the principal will approve or return it. The register stays as submitted until then.");
            return DomainJson.Data(new
            {
                correction = new
                {
                    c.id, c.register_id, c.requested_by, c.reason,
                    changes = c.Changes(), c.status, c.decided_by, c.decided_at,
                    c.decision_note, c.created_at,
                },
                message = m.message,
                template = m.template,
                args = m.args,
            }, 201);
        });

        // The principal's inbox: pending corrections, and the decided ones beneath them, paged.
        // can_decide tells a browser whether to offer the decision.
        group.MapGet("attendance/corrections", async (HttpContext http, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var corrections = new AttendanceCorrections(db);
            // Search text and page come from the query string, and both lists of the inbox are
            // paged by them.
            var inbox = await corrections.InboxAsync(ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            // Deciding corrections uses the same attendance.correct permission as correcting a
            // register, so one grant covers both.
            var can = await new Authorizer(db).CanAsync("attendance.correct");
            return DomainJson.Data(new { pending = inbox.Pending, decided = inbox.Decided, can_decide = can }, 200);
        });

        group.MapPost("attendance/corrections/{id:guid}", async (Guid id, DecisionRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var verdicts = new AttendanceCorrections(db);
            // Only the exact, case-sensitive string "approve" approves. Any other value, including
            // null, rejects the correction.
            var approve = req.Decision == "approve";
            if (approve) await verdicts.ApproveAsync(id, req.Note);
            else await verdicts.RejectAsync(id, req.Note);
            var m = MonthlyFeesEndpoints.Msg(approve
                ? "Correction approved and applied."
                : "Correction returned to the teacher with your note.");
            // No status is passed, so a decision answers 200.
            return DomainJson.Data(new
            {
                id,
                status = approve ? "approved" : "rejected",
                message = m.message,
                template = m.template,
                args = m.args,
            });
        });

        // The leave inbox: pending requests, and the decided ones beneath them, paged.
        group.MapGet("attendance/leave", async (HttpContext http, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var q = ListQuery.Search(http.Request);
            var page = ListQuery.PageRequest(http.Request);
            var inbox = await new LeaveRequests(db).InboxAsync(q, page);
            return DomainJson.Data(new
            {
                pending = inbox.Pending,
                decided = inbox.Decided,
            }, 200);
        });

        group.MapPost("attendance/leave/{id:guid}", async (Guid id, DecisionRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // As with corrections, anything other than exactly "approve" declines the leave
            // request.
            var approve = req.Decision == "approve";
            await new LeaveRequests(db).DecideAsync(id, approve, req.Note);
            var m = MonthlyFeesEndpoints.Msg(approve
                ? "Leave approved — the family sees it, and registers for those days show “leave”."
                : "Leave declined with your note.");
            return DomainJson.Data(new
            {
                id,
                status = approve ? "approved" : "declined",
                message = m.message,
                template = m.template,
                args = m.args,
            });
        });
    }

    // submit distinguishes the two writes through the one endpoint.
    public sealed record SaveRegisterRequest(Dictionary<Guid, string> Marks, bool? Submit);
    public sealed record CorrectionRequest(Dictionary<Guid, string> Marks, string Reason);
    /// <summary>
    /// Note is optional and is passed to the decision as sent, null included.
    /// </summary>
    public sealed record DecisionRequest(string Decision, string? Note);
}
