/*
 * Maps two endpoints behind staff-device authentication. One tells the desktop app about a Windows
 * release for its version and channel. The other stores error reports the app sends. Both go
 * through the platform database, and both skip it when the platform has no data source configured,
 * returning null data or an accepted report.
 */
using DraraRix.Core.Data;
using DraraRix.Core.Updates;

namespace DraraRix.Server.Api;

/// <summary>
/// The desktop app: its update check and its error reports, for linked staff devices.
/// </summary>
public static class AppOpsEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var v1 = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        v1.MapGet("app/update", async (string? current, string? channel, RequestContext rc, PlatformDb platform, HttpContext http) =>
        {
            // A missing version is treated as 0.0.0, so it is checked as the lowest version rather
            // than rejected.
            current ??= "0.0.0";
            if (!AppReleases.VersionValid(current)) return ApiResults.Error(422, "invalid", "current must be a version like 1.2.3");
            if (platform.Source is null) return DomainJson.Data(null);
            // The key passed along is the token id, else the user id, else the caller's IP
            // address, else an empty string.
            var campus = rc.Token?.token_id.ToString() ?? rc.Token?.user_id?.ToString() ?? http.Connection.RemoteIpAddress?.ToString() ?? "";
            await using var pdb = await platform.OpenAsync();
            // Only the exact value "beta" selects that channel; null or any other value falls back
            // to stable.
            var update = await new AppReleases(pdb).UpdateForAsync(current, campus, channel == "beta" ? "beta" : "stable", "windows");
            return DomainJson.Data(update);
        });

        // The desktop app reports what it caught; it is kept with the platform's error reports,
        // tagged with the school and campus it came from.
        v1.MapPost("errors", async (ErrorRequest req, RequestContext rc, PlatformDb platform) =>
        {
            // Os and Screen may be null, because a null length compares as false; so only overlong
            // values are refused, for example a 120-character Screen.
            if (string.IsNullOrWhiteSpace(req.Exception) || req.Exception.Length > 160
                || string.IsNullOrWhiteSpace(req.Message) || req.Message.Length > 2000
                || (req.Stack?.Length ?? 0) > 20000 || (req.Location?.Length ?? 0) > 300
                || string.IsNullOrWhiteSpace(req.AppVersion) || req.AppVersion.Length > 20
                || req.Os?.Length > 80 || req.Screen?.Length > 80)
                return ApiResults.Error(422, "validation_failed", "The error report is not complete.");

            var db = await rc.DbAsync();
            // Without a platform data source the report is not stored, yet the caller still gets
            // 202 below.
            if (platform.Source is not null)
            {
                await using var pdb = await platform.OpenAsync();
                await new ErrorReports(pdb).RecordAsync(new ErrorReports.Report(
                    "windows", req.Exception, req.Message, req.Location, req.Stack, req.AppVersion,
                    db.TenantId, db.CampusId,
                    Details: new Dictionary<string, string?> { ["os"] = req.Os, ["screen"] = req.Screen }));
            }
            return DomainJson.Data(new { received = true }, 202);
        });
    }

    public sealed record ErrorRequest(string Exception, string Message, string? Stack, string? Location,
        string AppVersion, string? Os, string? Screen);
}
