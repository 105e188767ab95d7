/*
 * Exposes three staff-device endpoints for database backups, each gated on the settings.manage
 * permission: a status page, a manual backup run, and a check that restores a chosen file aside
 * and compares it with the live database. PageAsync builds the status page, and the create
 * endpoint also returns it so the client can refresh its list without a second call. Backup work
 * goes through CampusOps.Backups, resolved from the service provider on each request.
 */
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Backups;
using DraraRix.Core.Data;

namespace DraraRix.Server.Api;

/// <summary>Database copies: make one, check that one can come back.</summary>
public static class BackupEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var v1 = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        v1.MapGet("backups", async (RequestContext rc, IServiceProvider sp, CampusOpsOptions o, Core.Backups.IPgTools tools) =>
        {
            var auth = await rc.AuthAsync();
            await auth.RequireAsync("settings.manage");
            return DomainJson.Data(await PageAsync(sp, o, tools));
        });

        v1.MapPost("backups", async (RequestContext rc, IServiceProvider sp, CampusOpsOptions o, Core.Backups.IPgTools tools) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("settings.manage");
            var backup = await CampusOps.Backups(sp).RunAsync("manual");
            // The audit entry is written only after the backup call returns, in its own
            // transaction, and records the file name and its SHA-256.
            await db.InTransactionAsync(() => new Core.Audit(db).RecordAsync("backup.made", null, null, null,
                new { file = backup.Name, sha256 = backup.Sha256 }));
            var msg = MonthlyFeesEndpoints.Msg("Backup saved: :file.", ("file", backup.Name));
            return DomainJson.Data(new { backup, msg.message, msg.template, msg.args, page = await PageAsync(sp, o, tools) }, 201);
        });

        // Restore the copy aside and compare what it holds with the live database.
        v1.MapPost("backups/verify", async (VerifyRequest req, RequestContext rc, IServiceProvider sp) =>
        {
            var auth = await rc.AuthAsync();
            await auth.RequireAsync("settings.manage");
            if (string.IsNullOrWhiteSpace(req.File)) throw new DomainError("invalid", "Choose a backup to check.", 422);
            var backups = CampusOps.Backups(sp);
            var check = await backups.VerifyRestoreAsync(req.File);
            var live = await backups.LiveChecksAsync();
            // Each restored check is paired with the live check of the same Item; an item missing
            // from the live list gives null.
            var rows = check.Checks.Select(c => new
            {
                item = c.Item,
                restored = c.Value,
                live = live.FirstOrDefault(l => l.Item == c.Item)?.Value
            }).ToList();
            // ok is true only when every pair matches exactly: restored 120 against live 121 makes
            // it false, and an empty check list makes it true.
            return DomainJson.Data(new { file = check.File, database = check.Database, checks = rows, ok = rows.All(r => r.live == r.restored) });
        });
    }

    private static async Task<object> PageAsync(IServiceProvider sp, CampusOpsOptions o, Core.Backups.IPgTools tools)
    {
        var backups = CampusOps.Backups(sp);
        var state = await backups.StateAsync();
        var dir = backups.Directory;
        // When the tools are not the PgTools implementation, no directory is known and dumpFound
        // reports true without looking on disk.
        var pgTools = tools as Core.Backups.PgTools;
        return new
        {
            directory = dir,
            toolsDir = pgTools?.BinDir,
            dumpFound = pgTools is null || File.Exists(Path.Combine(pgTools.BinDir, OperatingSystem.IsWindows() ? "pg_dump.exe" : "pg_dump")),
            hasKey = !string.IsNullOrWhiteSpace(o.BackupKeyFile),
            keepDaily = o.BackupKeepDaily,
            at = o.BackupAt,
            lastSuccessAt = state.LastSuccessAt,
            lastFailureAt = state.LastFailureAt,
            lastError = state.LastError,
            backups = backups.List()
        };
    }

    public sealed record VerifyRequest(string File);
}
