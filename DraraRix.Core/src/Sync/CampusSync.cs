using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;
using DraraRix.Core.Messaging;
using Npgsql;

namespace DraraRix.Core.Sync;

/// <summary>
/// A campus portal's recurring work. For every host link it runs the outbound
/// <see cref="SyncPusher"/>, the announcement <see cref="Relay"/>, the comm <see cref="Exchange"/>
/// and the student <see cref="Puller">pull</see>, and records how the link's check went. It also
/// sends the daily diary digest. Only the campus edition runs any of this.
/// </summary>
public sealed class CampusSync
{
    private readonly NpgsqlDataSource _platform;
    private readonly NpgsqlDataSource _app;
    private readonly IOutboundHttp _http;

    public CampusSync(NpgsqlDataSource platform, NpgsqlDataSource app, IOutboundHttp http)
    {
        _platform = platform; _app = app; _http = http;
    }

    /// <summary>
    /// One result per host link, in the order the links were created. With <paramref name="onlyCampus"/>
    /// only that campus's links run.
    /// </summary>
    public async Task<IReadOnlyList<LinkRun>> RunAsync(
        Guid? onlyCampus = null, bool force = false, CancellationToken ct = default)
    {
        // Any edition other than campus gets an empty list, so callers see no links rather than an
        // error.
        if (Outbox.Edition != "campus") return Array.Empty<LinkRun>();

        await using var pdb = await CampusSession.OpenAsync(_platform, ct);
        var links = (await pdb.QueryAsync<HostLinkRow>(
            "SELECT "
            + "id, tenant_id, campus_id, cloud_url, token, host_id, connected_by, connected_at, "
            + "last_check_at, last_check_ok, last_error, mirror_state::text AS mirror_state, "
            + "seeded_at, mode, replica_state::text AS replica_state"
            + " FROM host_links " + (onlyCampus is null ? "" : "WHERE campus_id = @c")
            + " ORDER BY created_at", new { c = onlyCampus })).ToList();

        var runs = new List<LinkRun>();
        foreach (var link in links)
        {
            ct.ThrowIfCancellationRequested();
            runs.Add(await RunLinkAsync(pdb, link, force, ct));
        }
        return runs;
    }

    private async Task<LinkRun> RunLinkAsync(CampusSession pdb, HostLinkRow link, bool force, CancellationToken ct)
    {
        // The replica refresh runs once per link, not once per run.
        var replica = await new ReplicaRefresher(pdb, _http).RunAsync(link, ct);

        // This session gets the link's tenant and campus context; the platform session above stays
        // free of it and is the one used to record checks and run the relay.
        var db = await CampusSession.OpenAsync(_app, ct);
        await using var _ = db;
        await db.SetContextAsync(link.tenant_id, link.campus_id);

        // A link not yet seeded uploads the whole school before its first push.
        JsonObject seeded = [];
        SyncPusher.Result sync;
        try
        {
            if (link.seeded_at is null)
                seeded = JsonSerializer.SerializeToNode(await new HostJoin(_http).SeedAsync(db, link, ct: ct), JsonSerializerOptions.Web)!.AsObject();
            sync = await new SyncPusher(db).PushAsync(HostLinks.Transport(_http, link), link.host_id, ct: ct);
        }
        catch (DomainError e) { sync = null!; await RecordAsync(pdb, link, $"{e.GetType().Name}: {e.Message}"); }
        catch (Exception e) { sync = null!; await RecordAsync(pdb, link, e.Message); }

        Relay.Ran relay;
        try { relay = await new Relay(pdb, _http).RunAsync(link, ct); }
        catch (DomainError e) { relay = null!; await RecordAsync(pdb, link, $"{e.GetType().Name}: {e.Message}"); }
        catch (Exception e) { relay = null!; await RecordAsync(pdb, link, e.Message); }

        // This step has no catch, so an exception thrown here ends the cycle without a final
        // record and leaves whatever an earlier step recorded.
        var exchangeRan = await new Exchange(db, _http).RunAsync(link, db, ct);

        Puller.Ran? pull = null;
        try { pull = await new Puller(_http).RunAsync(db, ct); }
        catch (DomainError e) { await RecordAsync(pdb, link, $"{e.GetType().Name}: {e.Message}"); }
        catch (Exception e) { await RecordAsync(pdb, link, e.Message); }

        string? error = null;
        // Only the first failure is kept: "??=" leaves an earlier message in place, so the order
        // is sync, relay, exchange, pull, then the replica refresh.
        if (sync is null) error ??= "sync failed";
        if (relay is null) error ??= "edu-links failed";
        if (exchangeRan.Error is not null) error ??= exchangeRan.Error;
        if (pull?.Error is { } pe) error ??= $"pull: {pe}";
        error ??= replica.Error;

        // A clean cycle ends with last_check_ok true and last_error cleared, even if a step's
        // catch recorded an error moments earlier.
        await RecordAsync(pdb, link, error);
        // After a failed sync or relay these fields hold null despite the non-null record types.
        return new LinkRun(link.campus_id, false, null, seeded,
            sync!, relay!, exchangeRan, error, pull);
    }

    private static Task RecordAsync(CampusSession pdb, HostLinkRow link, string? error) =>
        pdb.ExecuteAsync(
            "UPDATE host_links SET last_check_at = @now, last_check_ok = @ok, last_error = @e, updated_at = @now WHERE id = @id",
            new { id = link.id, now = Clock.UtcNow.UtcDateTime, ok = error is null, e = error });

    /// <summary>
    /// The daily diary digest: one run per enabled <c>diary.digest</c> rule, each in its rule's
    /// tenant and campus context. The result holds the digest count per campus.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, int>> DiaryDigestAsync(
        DateOnly day, CancellationToken ct = default)
    {
        await using var pdb = await CampusSession.OpenAsync(_platform, ct);
        var rows = await pdb.QueryAsync<(Guid tenant_id, Guid campus_id)>(
            "SELECT tenant_id, campus_id FROM notification_rules WHERE event = 'diary.digest' AND enabled");
        var counts = new Dictionary<Guid, int>();
        // The key is the campus alone, so two enabled rules for one campus leave only the later
        // rule's count.
        foreach (var (tenant, campus) in rows)
        {
            // Each rule gets its own app session, opened and disposed per row, so one tenant's
            // context never carries over to the next.
            var db = await CampusSession.OpenAsync(_app, ct);
            await using var _ = db;
            await db.SetContextAsync(tenant, campus);
            counts[campus] = await Notifications.DiaryDigestAsync(db, day);
        }
        return counts;
    }

    private static string Short(string s) => s.Length > 200 ? s[..200] + "…" : s;

    /// <summary>The outcome of one link's cycle.</summary>
    public sealed record LinkRun(
        Guid CampusId, bool Skipped, string? Waiting, JsonObject Seeded,
        SyncPusher.Result Sync, Relay.Ran Relay, Exchange.Ran Exchange, string? Error,
        Puller.Ran? Pull = null);
}
