/*
 * Maps two staff routes for switching school modules. The GET route returns the full module
 * catalogue with each module's on/off state and the result of the "modules.manage" check. The POST
 * route sets one module by its route key and returns the state that SetAsync gives back.
 */
using System.Linq;
using DraraRix.Core.Access;
using DraraRix.Core.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

/// <summary>Which parts of this school's system are switched on.</summary>
public static class ModuleEndpoints
{
    /// <summary>The new switch position for one module.</summary>
    public sealed record SwitchRequest(bool Enabled);

    public static void Map(RouteGroupBuilder staff)
    {
        staff.MapGet("settings/modules", async (RequestContext rc) =>
        {
            var db    = await rc.DbAsync();
            var state = await new SchoolModules(db).StateAsync();
            var can   = await new Authorizer(db).CanAsync("modules.manage");

            // Each catalogue entry is listed with its switch position, read from the state by the
            // entry's Key.
            return ApiResults.Data(new
            {
                canManage = can,
                modules   = SchoolModules.Catalogue.Select(m => new
                {
                    m.Key, m.Name, m.Description, m.Needs, Enabled = state[m.Key],
                }),
            });
        });

        staff.MapPost("settings/modules/{key}", async (string key, SwitchRequest req, RequestContext rc) =>
        {
            var db    = await rc.DbAsync();
            // The key comes from the route path and the position from the JSON body.
            var state = await new SchoolModules(db).SetAsync(key, req.Enabled);

            return ApiResults.Data(new { state });
        });
    }
}
