/*
 * Exposes the transport HTTP endpoints: the route registry, adding and saving routes, saving
 * stops, assigning riders, ending an assignment, printing a route register and a student's
 * transport tab. Each handler opens the request's database through RequestContext and builds a
 * Transport over it. It then wraps the result with DomainJson.Data and a status code. Writes
 * return the message, template and args from MonthlyFeesEndpoints.Msg. PageAsync assembles a
 * route's page, and the stops save reuses it so the client gets the refreshed page in the same
 * response.
 */
using DraraRix.Core;
using DraraRix.Core.Academics;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Services;

namespace DraraRix.Server.Api;

/// <summary>
/// Transport — the routes, their stops, and who rides what.
///
/// <para>Every route stays under the staff-device filter.</para>
/// </summary>
public static class TransportEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // MapGroup("") adds no path prefix, so its only effect is to put the DeviceAuth filter on
        // every endpoint mapped on group below, the student transport tab included.
        var group = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        group.MapGet("transport/routes", // the registry
            async (HttpContext http, RequestContext rc) =>
            {
                var rows = await new Transport(await rc.DbAsync()).RoutesAsync();
                // The whole route list goes out as data. A separate paged view is filtered by the
                // request's search and page parameters, and the Kinds and Trips lists are sent
                // alongside.
                return DomainJson.Data(new { data = rows, page = Transport.RoutesPage(rows, ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request)), kinds = Transport.Kinds, trips = Transport.Trips }, 200);
            });
        group.MapPost("transport/routes", // add the route
            async (Transport.RouteInput req, RequestContext rc) =>
            {
                // A null id is the add case. The save endpoint below passes the route's own id
                // instead, and the new id returned here is sent back with 201.
                var id = await new Transport(await rc.DbAsync()).SaveRouteAsync(null, req);
                var m = MonthlyFeesEndpoints.Msg("Route added. Now add its stops.");
                return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args }, 201);
            });
        group.MapPost("transport/routes/{id:guid}", // save the route
            async (Guid id, Transport.RouteInput req, RequestContext rc) =>
            {
                await new Transport(await rc.DbAsync()).SaveRouteAsync(id, req);
                var m = MonthlyFeesEndpoints.Msg("Route saved.");
                return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args }, 200);
            });

        group.MapGet("transport/routes/{id:guid}", // the route's page
            async (Guid id, string? find, HttpContext http, RequestContext rc) => DomainJson.Data(await PageAsync(rc, id, find, ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request)), 200));
        group.MapPost("transport/routes/{id:guid}/stops", async (Guid id, StopsRequest req, RequestContext rc) =>
        {
            // A missing Stops list becomes empty rather than null. The saved count fills the ":n"
            // placeholder, so saving 3 stops gives args n=3.
            var saved = await new Transport(await rc.DbAsync()).SaveStopsAsync(id, req.Stops ?? []);
            var m = MonthlyFeesEndpoints.Msg(":n stops saved.", ("n", saved));
            // Passing null as find makes the returned page carry an empty candidates list.
            return DomainJson.Data(new { saved, message = m.message, template = m.template, args = m.args, data = await PageAsync(rc, id, null) }, 200);
        });
        group.MapPost("transport/routes/{id:guid}/riders", // attach a student to a stop
            async (Guid id, AssignRequest req, RequestContext rc) =>
            {
                // A missing student id and a missing stop id both answer 404 with the same "Stop
                // not found." message.
                if (req.StudentId is not { } student) throw new DomainError("not_found", "Stop not found.", 404);
                if (req.StopId is not { } stop) throw new DomainError("not_found", "Stop not found.", 404);
                // An empty trip defaults to "both". A blank start date passes null, while any
                // other value must parse through SchoolDates.Require or fail with "Enter a valid
                // date." The monthly fee is passed on as the raw string.
                var assignmentId = await new Transport(await rc.DbAsync()).AssignAsync(student, stop, string.IsNullOrEmpty(req.Trip) ? "both" : req.Trip, string.IsNullOrWhiteSpace(req.StartsOn) ? null : SchoolDates.Require(req.StartsOn, "Enter a valid date."), req.MonthlyFee);
                var m = MonthlyFeesEndpoints.Msg("Student added to the route. The transport fee is raised with the month’s dues.");
                return DomainJson.Data(new { id = assignmentId, message = m.message, template = m.template, args = m.args }, 201);
            });
        group.MapPost("transport/assignments/{id:guid}/end", // stop riding
            async (Guid id, EndRequest req, RequestContext rc) =>
            {
                // A blank last day falls back to Clock.Today(). The date actually applied is
                // echoed back as lastDay in SchoolDates.Ymd form.
                var last = string.IsNullOrWhiteSpace(req.LastDay) ? Clock.Today() : SchoolDates.Require(req.LastDay, "Enter a valid date.");
                await new Transport(await rc.DbAsync()).EndAsync(id, last);
                var m = MonthlyFeesEndpoints.Msg("Transport stopped for that student.");
                return DomainJson.Data(new { id, lastDay = SchoolDates.Ymd(last), message = m.message, template = m.template, args = m.args }, 200);
            });
        group.MapPost("transport/routes/{id:guid}/print", // the route's register document
            async (Guid id, RequestContext rc) =>
            {
                var db = await rc.DbAsync();
                var doc = await new Transport(db).PrintAsync(id);
                // The printed document is fetched back by its id, and Single() throws unless
                // exactly one document comes back.
                return DomainJson.Data(new { document = (await ExamsEndpoints.DocumentsAsync(db, new[] { doc.Id })).Single() }, 200);
            });

        group.MapGet("students/{id:guid}/transport", // the student profile's Transport tab
            async (Guid id, RequestContext rc) =>
            {
                var db = await rc.DbAsync();
                // On top of the device filter, this endpoint requires the students.view permission
                // before reading.
                await new Authorizer(db).RequireAsync("students.view");
                return DomainJson.Data(await new Transport(db).ForStudentAsync(id), 200);
            });
    }

    /// <summary>
    /// q drives the candidates list, which is filled by WalkersAsync only when q is not blank.
    /// search and request page the riders returned under "walkers", defaulting to page 1 of 20 when
    /// no request is given, as in the stops save.
    /// </summary>
    private static async Task<object> PageAsync(RequestContext rc, Guid id, string? q, string? search = null, PageRequest? request = null)
    {
        var db = await rc.DbAsync();
        var transport = new Transport(db); var page = await transport.ShowAsync(id);
        return new { route = page.route, stops = page.stops, riders = page.riders, walkers = await transport.RidersAsync(id, search, request ?? new PageRequest(1, 20, null, null)), count = page.count, fees = page.fees, kinds = Transport.Kinds, trips = Transport.Trips, q = q ?? "", candidates = string.IsNullOrWhiteSpace(q) ? [] : await transport.WalkersAsync(q) };
    }

    public sealed record StopsRequest(IReadOnlyList<Transport.StopInput> Stops);
    /// <summary>
    /// Every field is nullable, so the riders handler checks the ids itself and applies the
    /// defaults for trip and start date.
    /// </summary>
    public sealed record AssignRequest(Guid? StudentId, Guid? StopId, string? Trip, string? StartsOn, string? MonthlyFee);
    public sealed record EndRequest(string? LastDay);
}
