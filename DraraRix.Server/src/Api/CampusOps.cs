using DraraRix.Core;
using DraraRix.Core.Backups;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;
using DraraRix.Core.Updates;
using DraraRix.Server.Workers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Npgsql;

namespace DraraRix.Server.Api;

// Campus wiring.  With no platform database string configured the sync/messaging endpoints answer
// 503 ("no cloud link") instead of crashing, and with no owner connection the backup action
// answers 503.
public sealed class CampusOpsOptions
{
    public string Edition { get; set; } = "campus";
    public string PlatformConnection { get; set; } = "";     // the platform dataset, as seen from here
    public string OwnerConnection { get; set; } = "";        // schema owner (backups) — optional
    public string AppKey { get; set; } = "";                 // Laravel APP_KEY (sealed secrets, display key-sets)
    public string HostId { get; set; } = "";
    public string CloudUrl { get; set; } = "https://campus-cloud.example";
    public string PgBinDir { get; set; } = "";               // where pg_dump lives
    public string BackupDir { get; set; } = "";
    public string BackupKeyFile { get; set; } = "";
    public int BackupKeepDaily { get; set; } = 14;
    public string BackupAt { get; set; } = "22:00";          // local time
    public bool RunWorkers { get; set; } = true;
    public int SyncIntervalSeconds { get; set; } = 60;

    public string BackupDirectory => string.IsNullOrWhiteSpace(BackupDir)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DraraRix", "backups")
        : BackupDir;
}

// The platform side, if this campus has it configured.
public sealed class PlatformDb(NpgsqlDataSource? source)
{
    public NpgsqlDataSource? Source { get; } = source;
    /// <summary>
    /// Callers that need the platform get a 503 DomainError here instead of a null-reference
    /// failure when the connection string is blank.
    /// </summary>
    public NpgsqlDataSource Require() => Source ?? throw new DomainError("no_platform",
        "This campus server is not set up for cloud sync and messaging yet (DraraRix:PlatformConnection).", 503);
    public async Task<CampusSession> OpenAsync() => await CampusSession.OpenAsync(Require());
}

public static class CampusOps
{
    public static void Register(WebApplicationBuilder builder)
    {
        var cfg = builder.Configuration.GetSection("DraraRix");
        // A missing DraraRix section still yields defaults, so an unconfigured server starts with
        // the campus edition and workers on.
        var o = cfg.Get<CampusOpsOptions>() ?? new CampusOpsOptions();
        builder.Services.AddSingleton(o);

        Outbox.Edition = o.Edition;
        ErrorReports.Edition = o.Edition;
        // A blank or whitespace HostId is stored as null, and any other value is trimmed.
        HostLinks.ConfiguredHostId = string.IsNullOrWhiteSpace(o.HostId) ? null : o.HostId.Trim();

        // The shared APP_KEY: receipt subscriber secrets and display key-sets.
        if (!string.IsNullOrWhiteSpace(o.AppKey))
            LaravelCrypt.Current = new LaravelCrypt(o.AppKey);
        // The data source is created lazily on first resolve, and stays null when the connection
        // string is blank so Require can report it.
        builder.Services.AddSingleton(_ => new PlatformDb(string.IsNullOrWhiteSpace(o.PlatformConnection)
            ? null : NpgsqlDataSource.Create(o.PlatformConnection)));
        // The client has no timeout of its own, so any time limit must come from the caller's
        // cancellation.
        builder.Services.TryAddSingleton<IOutboundHttp>(_ => new HttpOutbound(new HttpClient { Timeout = Timeout.InfiniteTimeSpan }));
        // When Locate finds nothing, the configured directory is passed on as given, even if
        // empty.
        builder.Services.TryAddSingleton<IPgTools>(_ => new PgTools(PgTools.Locate(o.PgBinDir) ?? o.PgBinDir));

        // WorkerSignals is registered even when workers are off, so endpoints that resolve it
        // still work.
        builder.Services.AddSingleton<WorkerSignals>();
        if (o.RunWorkers)
        {
            builder.Services.AddHostedService<SyncWorker>();
            builder.Services.AddHostedService<MessageWorker>();
            builder.Services.AddHostedService<ScheduleWorker>();
        }
    }

    public static void Map(RouteGroupBuilder api)
    {
        SyncEndpoints.Map(api);
        MessagingEndpoints.Map(api);
        BackupEndpoints.Map(api);
        AppOpsEndpoints.Map(api);
    }

    /// The backup service, or a 503 if there's no schema-owner login to dump as.
    public static BackupService Backups(IServiceProvider sp)
    {
        var o = sp.GetRequiredService<CampusOpsOptions>();
        // The campus owner connection wins; the server-wide one is the fallback, and if both are
        // blank the result is a 503.
        var connection = !string.IsNullOrWhiteSpace(o.OwnerConnection) ? o.OwnerConnection
            : sp.GetRequiredService<ServerOptions>().OwnerConnection;
        if (string.IsNullOrWhiteSpace(connection))
            throw new DomainError("no_owner",
                "Backups need the database owner's sign-in (DraraRix:OwnerConnection).", 503);
        return new BackupService(sp.GetRequiredService<IPgTools>(), PgTarget.From(connection),
            o.BackupDirectory, string.IsNullOrWhiteSpace(o.BackupKeyFile) ? null : o.BackupKeyFile,
            o.BackupKeepDaily);
    }

    /// <summary>
    /// Resolving this throws the no_platform 503 before the campus data source or HTTP client are
    /// touched.
    /// </summary>
    public static CampusSync Sync(IServiceProvider sp)
        => new(sp.GetRequiredService<PlatformDb>().Require(), sp.GetRequiredService<NpgsqlDataSource>(),
            sp.GetRequiredService<IOutboundHttp>());
}
