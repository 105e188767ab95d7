/*
 * Maps the hostel's HTTP routes for staff devices. These are a desk view that combines rooms,
 * recent out-passes, a student search and one id's guardians, a paged out-pass log, and posts that
 * save rooms, admit and discharge boarders, and issue and close out-passes. Each handler opens its
 * own database handle from the request context, wraps it in a new Hostel and replies through
 * DomainJson.Data. Write routes add a message built by MonthlyFeesEndpoints.Msg.
 */
using DraraRix.Core;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;
using DraraRix.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

/// <summary>The hostel: rooms and boarders.</summary>
public static class HostelEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps every path directly under api, while the DeviceAuth filter with
        // "staff_device" guards all routes added to this group.
        var staff = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        staff.MapGet("hostel",
            async (string? find, Guid? @out, HttpContext http, RequestContext rc) =>
            {
                await using var db = await rc.DbAsync();
                var hostel = new Hostel(db);
                // A null find becomes "" and is trimmed, so a blank or whitespace search skips
                // CandidatesAsync and returns an empty candidate array.
                var term = (find ?? "").Trim();
                var rooms = await hostel.RoomsAsync();
                // The room page reads the request's generic search and paging parameters, which
                // are separate from find.
                var roomPage = Hostel.RoomsPage(rooms, ListQuery.Search(http.Request),
                    ListQuery.PageRequest(http.Request));
                var outpasses = await hostel.OutpassesAsync(14);
                var candidates = term == "" ? Array.Empty<Hostel.Candidate>() : await hostel.CandidatesAsync(term);
                // Guardians load only when out is present, and out is echoed back so the client
                // knows which id the guardian list belongs to.
                var guardians = @out is Guid g ? await hostel.GuardiansOfAsync(g) : Array.Empty<Hostel.GuardianOption>();
                return DomainJson.Data(new { rooms, roomPage, outpasses, find = term, candidates, @out, guardians });
            });

        // Paged out-pass log; the desk's short list is above.
        staff.MapGet("hostel/outpasses", async (HttpContext http, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var page = await new Hostel(db).OutpassesAsync(ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            return DomainJson.Data(page);
        });

        staff.MapPost("hostel/rooms", async (Hostel.RoomInput req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // A null id makes SaveRoomAsync create a room; the id it returns is sent with status
            // 201.
            var id = await new Hostel(db).SaveRoomAsync(null, req);
            var m = MonthlyFeesEndpoints.Msg("Room saved.");
            return DomainJson.Data(new { id, m.message, m.template, m.args }, 201);
        });
        staff.MapPost("hostel/rooms/{id:guid}", async (Guid id, Hostel.RoomInput req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // The route id is passed through for an existing room, and the reply carries that same
            // id with the default status.
            await new Hostel(db).SaveRoomAsync(id, req);
            var m = MonthlyFeesEndpoints.Msg("Room saved.");
            return DomainJson.Data(new { id, m.message, m.template, m.args });
        });

        staff.MapPost("hostel/stays", async (AdmitRequest req, RequestContext rc) =>
        {
            // Missing ids are rejected as 404 before any database handle is opened.
            if (req.StudentId is not { } sid) throw new DomainError("not_found", "Student not found.", 404);
            if (req.RoomId is not { } rid) throw new DomainError("not_found", "Room not found.", 404);
            await using var db = await rc.DbAsync();
            // A blank StartsOn becomes null and leaves the start date to AdmitAsync, while a
            // non-blank string that fails to parse throws "Enter a valid date." MonthlyFee is
            // passed on as a raw string.
            var id = await new Hostel(db).AdmitAsync(sid, rid, req.BedNo,
                string.IsNullOrWhiteSpace(req.StartsOn) ? null : SchoolDates.Require(req.StartsOn, "Enter a valid date."),
                req.MonthlyFee);
            var m = MonthlyFeesEndpoints.Msg("Boarder given a bed. The boarding fee is raised with the month’s dues.");
            return DomainJson.Data(new { id, m.message, m.template, m.args }, 201);
        });
        staff.MapPost("hostel/stays/{id:guid}/leave", async (Guid id, LeaveRequest req, RequestContext rc) =>
        {
            // A blank LastNight defaults to today, and the reply echoes the date used as Ymd so
            // the client sees that default.
            var last = string.IsNullOrWhiteSpace(req.LastNight) ? Clock.Today()
                : SchoolDates.Require(req.LastNight, "Enter a valid date.");
            await using var db = await rc.DbAsync();
            await new Hostel(db).LeaveAsync(id, last);
            var m = MonthlyFeesEndpoints.Msg("Boarder has left the hostel.");
            return DomainJson.Data(new { id, lastNight = SchoolDates.Ymd(last), m.message, m.template, m.args });
        });

        staff.MapPost("hostel/outpasses", async (OutpassRequest req, RequestContext rc) =>
        {
            // A missing student id is reported as 422 "not boarding", not as 404.
            if (req.StudentId is not { } sid) throw new DomainError("invalid", "This student is not boarding.", 422);
            await using var db = await rc.DbAsync();
            // The out and due-back times go to Hostel unparsed, as strings.
            var id = await new Hostel(db).OutpassAsync(sid, new Hostel.OutpassInput(req.GuardianId, req.TakenBy,
                req.TakenByCnic, req.Reason, req.OutAt, req.DueBackAt));
            var m = MonthlyFeesEndpoints.Msg("Out-pass issued.");
            return DomainJson.Data(new { id, m.message, m.template, m.args }, 201);
        });
        staff.MapPost("hostel/outpasses/{id:guid}/back", async (Guid id, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            await new Hostel(db).BackAsync(id);
            var m = MonthlyFeesEndpoints.Msg("Marked back in the hostel.");
            return DomainJson.Data(new { id, m.message, m.template, m.args });
        });
    }

    /// <summary>
    /// Every field is nullable, so a field missing from the body binds as null and the handler
    /// decides which error to return.
    /// </summary>
    public sealed record AdmitRequest(Guid? StudentId, Guid? RoomId, int? BedNo, string? StartsOn, string? MonthlyFee);
    public sealed record LeaveRequest(string? LastNight);
    public sealed record OutpassRequest(Guid? StudentId, Guid? GuardianId,
        string? TakenBy, string? TakenByCnic, string? Reason, string? OutAt, string? DueBackAt);
}
