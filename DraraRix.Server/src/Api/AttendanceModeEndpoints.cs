/*
 * Registers staff endpoints that read and change the attendance mode setting, each checking the
 * "settings.manage" permission before touching settings.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Settings;

namespace DraraRix.Server.Api;

public static class AttendanceModeEndpoints
{
    public static void Map(RouteGroupBuilder staff)
    {
        staff.MapGet("settings/attendance", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("settings.manage");
            var s = new AttendanceMode(db);
            var raw = await s.GetAsync();
            var chosen = await s.ChosenAsync();
            var modulesOn = await new SchoolModules(db).OnAsync("timetable");
            // The response combines the stored mode value, the chosen flag and whether the
            // timetable module is on.
            return ApiResults.Data(new { mode = raw, chosen, modulesOn }, 200);
        });

        staff.MapPost("settings/attendance/mode", async (ModeRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("settings.manage");
            // A missing Mode is saved as an empty string, but the response echoes req.Mode, which
            // may then be null.
            await new AttendanceMode(db).SaveAsync(req.Mode ?? "");
            return ApiResults.Data(new { mode = req.Mode }, 200);
        });
    }

    public sealed record ModeRequest(string Mode);
}
