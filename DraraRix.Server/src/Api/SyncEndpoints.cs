/*
 * Serves the sync management routes for a staff device: reading status, pairing with and unpairing
 * from the cloud, resolving conflicts and forcing a sync run. Every route sits behind the device
 * filter, and each handler checks the "sync.manage" permission before doing any work. Apart from
 * sync/status, every route answers with the sync page built by PageAsync, so the client redraws
 * from one response. A forced run must first take the SyncGate from WorkerSignals, so it waits on
 * any run already holding that gate.
 */
using System.Text.Json.Nodes;
using Dapper;
using DraraRix.Core;
using DraraRix.Core.Access;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using DraraRix.Core.Sync;
using DraraRix.Core.Licensing;
using DraraRix.Server.Workers;

namespace DraraRix.Server.Api;

public static class SyncEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix adds no path segment; it only attaches the DeviceAuth filter to every
        // route mapped on g.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        g.MapGet("sync/status", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("sync.manage");
            // Returns just the status summary, without the link and conflicts that PageAsync adds.
            var s = await new SyncStatus(db).SummaryAsync();
            return DomainJson.Data(s);
        });

        g.MapGet("sync", async (RequestContext rc, CampusOpsOptions o, IOutboundHttp http)
            => DomainJson.Data(await PageAsync(rc, o, http)));

        g.MapPost("sync/connect", async (ConnectRequest req, RequestContext rc, CampusOpsOptions o, IOutboundHttp http, DraraRix.Core.Licensing.LicenceRuntime licence, PlatformDb platform, ServerOptions so) =>
        {
            // With an assumed licence, node is null, so ConnectAsync gets no device details and
            // the licence block below is skipped.
            var node = licence.Assumed ? null : SetupEndpoints.Device(licence, so.Version);
            var campusDb = await rc.DbAsync();
            await new Authorizer(campusDb).RequireAsync("sync.manage");
            var who = await new HostLinks(campusDb, http).ConnectAsync(req.CloudUrl ?? "", req.Key ?? "", node);
            // A failure to take the licence never fails the pairing.
            if (node is not null && platform.Source is not null && who.LicenceToken is not null)
            {
                // A second platform connection is opened as the acting user and is disposed when
                // the if block ends.
                await using var db = await LicenceEndpoints.OpenPlatformAsync(platform, licence, (await rc.DbAsync()).UserId);
                try
                {
                    // The cloud URL is trimmed of spaces and trailing slashes before use, and a
                    // DomainError here is swallowed so that pairing still succeeds.
                    await new LicenceService(licence, http, db,
                        (req.CloudUrl ?? "").Trim().TrimEnd('/'), so.Version).TakeFromJoinAsync(who.LicenceToken, who.LicenceError);
                }
                catch (DomainError) { }
            }
            // Msg fills the :school and :campus placeholders from the pairing result and also
            // returns the raw template and args for the client.
            var said = MonthlyFeesEndpoints.Msg("Connected to the cloud as :school · :campus. Changes and SMS/WhatsApp now go up every minute.", ("school", who.School), ("campus", who.Campus));
            return DomainJson.Data(new { school = who.School, campus = who.Campus,
                message = said.message, template = said.template, args = said.args, result = await PageAsync(rc, o, http) });
        });

        g.MapPost("sync/disconnect", async (RequestContext rc, CampusOpsOptions o, IOutboundHttp http) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("sync.manage");
            await new HostLinks(db, http).DisconnectAsync();
            var said = MonthlyFeesEndpoints.Msg("Disconnected. This campus keeps working; nothing is sent to the cloud until you connect again.");
            return DomainJson.Data(new { message = said.message, template = said.template, args = said.args, result = await PageAsync(rc, o, http) });
        });

        g.MapPost("sync/conflicts/{id:guid}/keep", async (Guid id, RequestContext rc, CampusOpsOptions o, IOutboundHttp http) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("sync.manage");
            // Both conflict routes record the acting user as the resolver before rebuilding the
            // page.
            await new SyncConflicts(db).KeepCloudAsync(id, db.UserId);
            return DomainJson.Data(await PageAsync(rc, o, http));
        });

        g.MapPost("sync/conflicts/{id:guid}/use-local", async (Guid id, RequestContext rc, CampusOpsOptions o, IOutboundHttp http) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("sync.manage");
            await new SyncConflicts(db).UseLocalAsync(id, db.UserId);
            return DomainJson.Data(await PageAsync(rc, o, http));
        });

        g.MapPost("sync/now", async (RequestContext rc, CampusOpsOptions o, IOutboundHttp http, IServiceProvider sp, WorkerSignals signals) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("sync.manage");
            // Waits up to 30 seconds for the gate; if it is not free by then the request fails
            // with 409 and nothing is released, because nothing was taken.
            if (!await signals.SyncGate.WaitAsync(TimeSpan.FromSeconds(30)))
                throw new DomainError("busy", "A sync run is already going; try again in a minute.", 409);
            IReadOnlyList<CampusSync.LinkRun> result;
            // force: true runs for this request's campus; the finally block hands the gate back
            // even when RunAsync throws.
            try { result = await CampusOps.Sync(sp).RunAsync(db.Campus, force: true); }
            finally { signals.SyncGate.Release(); }
            // An empty result is reported as 422 "not_connected"; when there are several entries
            // only the first is shown.
            var campus = result.FirstOrDefault() ?? throw new DomainError("not_connected", "This campus is not connected to the cloud yet.", 422);
            var said = MonthlyFeesEndpoints.Msg("Sync run finished. See the result below.");
            return DomainJson.Data(new
            {
                message = said.message, template = said.template, args = said.args,
                campus = new { campus.CampusId, campus.Error, seeded = campus.Seeded,
                    sync = campus.Sync is null ? null : new { campus.Sync.Sent, campus.Sync.Batches, campus.Sync.Error },
                    relay = campus.Relay is null ? null : new { campus.Relay.Relayed, campus.Relay.Updated, campus.Relay.Error },
                    exchange = campus.Exchange is null ? null : new { campus.Exchange.Error, campus.Exchange.Applied },
                    said = SyncText.Lines(campus).Select(Said) },
                result = await PageAsync(rc, o, http) });
        });
    }

    /// <summary>
    /// Gives run lines and error explanations one shared shape of summary, detail and values.
    /// </summary>
    private static object Said(SyncText.Line l) =>
        new { summary = l.Message, detail = l.Template, values = l.Args };

    /// <summary>
    /// The value is stamped as UTC whatever its Kind, converted to Clock.Karachi and written
    /// day-first on a 12-hour clock with invariant culture; null stays null.
    /// </summary>
    internal static string? Fmt(DateTime? utc) =>
        utc is { } x ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(x, DateTimeKind.Utc), Core.Clock.Karachi)
            .ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Everything the sync page needs in one fetch: live status, the link to the cloud,
    /// and unresolved conflicts.
    /// </summary>
    private static async Task<object> PageAsync(RequestContext rc, CampusOpsOptions o, IOutboundHttp http)
    {
        // GET sync has no check of its own, so PageAsync repeats the permission check here.
        var db = await rc.DbAsync();
        await new Authorizer(db).RequireAsync("sync.manage");

        var link = await new HostLinks(db, http).CurrentAsync();
        var status = await new SyncStatus(db).SummaryAsync();
        var lastError = SyncText.ExplainOrNull(status.LastError);
        object? statusView = lastError is not null ? Said(lastError) : null;
        // With no link the view is null; connectedByName costs an extra users query only when
        // ConnectedBy is set.
        object? linkView = link is null ? null : new
        {
            link.Id, link.CloudUrl, link.HostId,
            connectedAt = Fmt(link.ConnectedAt),
            connectedBy = link.ConnectedBy,
            connectedByName = link.ConnectedBy is { } by
                ? await db.ScalarAsync<string>("SELECT name FROM users WHERE id = @u", new { u = by })
                : null,
            lastCheckAt = Fmt(link.LastCheckAt), link.LastCheckOk, link.LastError,
            seededAt = Fmt(link.SeededAt),
            lastErrorText = SyncText.ExplainOrNull(link.LastError) is { } l ? Said(l) : null,
        };
        // The registration code is fetched only for the "campus" edition and is null otherwise.
        var supervisor = o.Edition == "campus" ? await HostJoin.RegistrationCodeAsync(db) : null;
        // Reports only whether a platform connection string is set, never the string itself.
        var platformAddress = !string.IsNullOrWhiteSpace(o.PlatformConnection);
        // Reads pulled_at from the oldest host_links row; with no rows, Fmt turns the null into
        // null.
        var pulledAt = Fmt(await db.ScalarAsync<DateTime?>(
            "SELECT pulled_at FROM host_links ORDER BY created_at LIMIT 1"));
        // At most 50 open conflicts are returned.
        var conflicts = await new SyncConflicts(db).OpenAsync(50);

        // For each conflict, local and cloud are cut down to the conflicting fields, keyed by
        // field name, with each value turned into a string or left null.
        return new
        {
            status,
            lastError = statusView,
            link = linkView,
            edition = o.Edition,
            cloudUrl = o.CloudUrl,
            supervisorCode = supervisor,
            platformAddress,
            pulledAt,
            conflicts = conflicts.Select(c => new
            {
                c.Id, c.Table, c.RowId, c.Record, c.Fields, c.CreatedAt,
                local = c.Fields.ToDictionary(f => f, f => c.Local[f]?.ToString()),
                cloud = c.Fields.ToDictionary(f => f, f => c.Cloud[f]?.ToString()),
            })
        };
    }

    /// <summary>
    /// Handlers treat a missing CloudUrl or Key as an empty string, even though the record declares
    /// both as non-nullable.
    /// </summary>
    public sealed record ConnectRequest(string CloudUrl, string Key);
}
