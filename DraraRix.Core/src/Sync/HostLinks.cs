using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Sync;

/// <summary>Connect this campus to Fenrelia cloud (host_links). The sync key is stored encrypted
/// and is <b>never</b> returned to a client.</summary>
public sealed partial class HostLinks(CampusSession db, IOutboundHttp http)
{
    /// <summary>Per-process override of the host id.</summary>
    public static string? ConfiguredHostId { get; set; }

    /// <summary>This campus' link, or null when it is not connected. The sync key is
    /// <b>never</b> returned.</summary>
    public async Task<Current?> CurrentAsync()
    {
        HostLinkRow? row = await db.FirstOrDefaultAsync<HostLinkRow>("""
            SELECT id, tenant_id, campus_id, cloud_url, token, host_id, connected_by, connected_at,
                   last_check_at, last_check_ok, last_error, mirror_state::text AS mirror_state,
                   seeded_at, mode, replica_state::text AS replica_state
              FROM host_links WHERE campus_id = @c
            """, new { c = db.Campus });

        // The token column is read but deliberately not copied into Current.
        return row is null ? null : new(row.id, row.cloud_url, row.host_id, row.connected_at,
            row.connected_by, row.last_check_at, row.last_check_ok, row.last_error, row.seeded_at);
    }

    public static HttpSyncTransport Transport(IOutboundHttp http, HostLinkRow link)
        => new(http, link.cloud_url, link.Key());

    /// <summary>Ask the cloud who this key belongs to — and, when licencing is enforced for it, for
    /// the signed licence token. Posts the device when one is given and falls back to a plain GET
    /// when there is none or the cloud answers 404/405.</summary>
    public static async Task<Who> HelloAsync(IOutboundHttp http, string cloudUrl, string token,
        CancellationToken ct = default, JsonObject? device = null)
    {
        OutboundResponse response;
        try
        {
            // Without a device there is nothing to post, so a synthetic 405 sends the request
            // straight to the GET below; a real 404 or 405 from a cloud without the POST endpoint
            // lands there too.
            response = device is not null
                ? await http.SendAsync(Cloud.Request(HttpMethod.Post, cloudUrl, "/api/v1/sync/hello", token, device),
                    timeout: TimeSpan.FromSeconds(30), ct)
                : new OutboundResponse(405, "", null);
            if (response.Status is 404 or 405)
                response = await http.SendAsync(Cloud.Request(HttpMethod.Get, cloudUrl, "/api/v1/sync/hello", token),
                    timeout: TimeSpan.FromSeconds(15), ct);
        }
        catch (OutboundUnreachable)
        {
            throw DomainError.Of("unreachable", "The cloud could not be reached at :url. Check the address and this computer’s internet.",
                ("url", cloudUrl));
        }

        // 401 is singled out because it means the key itself was refused; every other failure
        // below is reported as unreachable so the user retries.
        if (response.Status == 401) throw new DomainError("bad_key", "The cloud does not recognise this sync key (wrong, revoked or mistyped).", 422);

        if (!response.Successful || response.Data is not JsonObject data)
            throw DomainError.Of("unreachable", "The cloud answered :status. Try again in a minute.", ("status", response.Status));

        // A missing or unparsable id falls back to Guid.Empty, which then fails the campus match
        // in ConnectAsync rather than throwing here.
        Guid tenant = PhpJson.Uuid(data, "tenant_id") ?? Guid.Empty;
        Guid campus = PhpJson.Uuid(data, "campus_id") ?? Guid.Empty;

        // A cloud that enforces licencing hands back the signed token; a licence problem comes as
        // {"licence_error":{"code":"…","message":"…"}}. Surface the message, and keep the token for
        // the caller to persist.
        string? licenceToken = PhpJson.Str(data, "token") ?? PhpJson.Str(data, "licence_token");
        // Only the message is kept; the code inside licence_error is not passed on.
        JsonObject? licenceError = data["licence_error"] as JsonObject;

        return new Who(TenantId: tenant, CampusId: campus,
            School: PhpJson.Str(data, "school") ?? "", Campus: PhpJson.Str(data, "campus") ?? "",
            LicenceToken: licenceToken,
            LicenceError: licenceError is not null ? PhpJson.Str(licenceError, "message") : null);
    }

    [GeneratedRegex(@"^http://(localhost|127\.0\.0\.1)(:\d+)?$")]
    private static partial Regex LocalCloud();

    /// <summary>Verify this campus' key against the cloud and remember the result. The key must
    /// belong to <b>this</b> server's school and campus — not merely to the same group.
    /// Carries the machine identity so the cloud can tell the campus machines apart.
    /// Requires sync.manage, and a reachable cloud.</summary>
    public async Task<Who> ConnectAsync(string cloudUrl, string token, JsonObject? device = null)
    {
        await new Authorizer(db).RequireAsync("sync.manage");

        // Trailing slashes are dropped so paths such as /api/v1/sync/hello can be appended without
        // doubling the slash.
        cloudUrl = (cloudUrl ?? "").Trim().TrimEnd('/');
        token = (token ?? "").Trim();

        if (!cloudUrl.StartsWith("https://", StringComparison.Ordinal) && !LocalCloud().IsMatch(cloudUrl))
            throw new DomainError("invalid", "The cloud address must start with https:// (for example https://cloud.example).", 422);

        // 20 is a minimum length on the trimmed key, prefix included.
        if (!token.StartsWith("eb_", StringComparison.Ordinal) || token.Length < 20)
            throw new DomainError("invalid", "Paste the whole sync key Fenrelia gave you (it starts with eb_).", 422);

        // The key is stored encrypted with the server's own application key. Without one there is
        // no safe way to keep it, so refuse here, while the user can still act on it.
        LaravelCrypt crypt = LaravelCrypt.Require();

        // Verification happens before any write, so a rejected key leaves an existing link
        // untouched.
        Who who = await HelloAsync(http, cloudUrl, token, device: device);
        // Both ids must match: a key for another campus of the same tenant is still refused.
        if (who.TenantId != db.Tenant || who.CampusId != db.Campus)
            throw DomainError.Of("wrong_campus", "This key is for :school · :campus, not this campus. Ask Fenrelia for this campus’s key.",
                ("school", who.School == "" ? "another school" : who.School),
                ("campus", who.Campus == "" ? "another campus" : who.Campus));

        // Update-then-insert keeps one row per tenant and campus; the audit entry shares the
        // transaction, so a failed write leaves no record of a connect that never happened.
        await db.InTransactionAsync(async () =>
        {
            DateTime now = Clock.UtcNow.UtcDateTime;
            var args = new
            {
                t = db.Tenant, c = db.Campus, url = cloudUrl, tok = crypt.EncryptString(token),
                host = HostId(), u = db.UserId, now,
            };

            int updated = await db.ExecuteAsync("""
                UPDATE host_links SET cloud_url = @url, token = @tok, host_id = @host, connected_by = @u, connected_at = @now,
                    last_check_at = @now, last_check_ok = true, last_error = NULL, updated_at = @now
                 WHERE tenant_id = @t AND campus_id = @c
                """, args);

            if (updated == 0)
                await db.ExecuteAsync("""
                    INSERT INTO host_links (tenant_id, campus_id, cloud_url, token, host_id, connected_by, connected_at, last_check_at, last_check_ok, created_at, updated_at)
                    VALUES (@t, @c, @url, @tok, @host, @u, @now, @now, true, @now, @now)
                    """, args);

            await new Audit(db).RecordAsync("sync.connected", "campus", db.Campus, null, new { cloud = cloudUrl });
        });

        return who;
    }

    public async Task DisconnectAsync()
    {
        await new Authorizer(db).RequireAsync("sync.manage");
        await db.InTransactionAsync(async () =>
        {
            // Deletes by campus only; the stored encrypted key goes with the row.
            await db.ExecuteAsync("DELETE FROM host_links WHERE campus_id = @c", new { c = db.Campus });
            await new Audit(db).RecordAsync("sync.disconnected", "campus", db.Campus, null, null);
        });
    }

    /// <summary>
    /// A configured id wins and is trimmed; otherwise a new random id is made on every call, e.g.
    /// "host-" plus 12 characters from a-z and 0-9, so unconfigured reconnects store a different
    /// host_id.
    /// </summary>
    public static string HostId()
    {
        if (!string.IsNullOrWhiteSpace(ConfiguredHostId)) return ConfiguredHostId.Trim();

        const string alpha = "abcdefghijklmnopqrstuvwxyz0123456789";
        return "host-" + new string(RandomNumberGenerator.GetItems<char>(alpha, 12));
    }

    /// <param name="LicenceToken">The signed licence the cloud returned, or null when it did not
    /// hand one back (the cloud reports that a licence is enforced simply by returning one).</param>
    /// <param name="LicenceError">The licence's standing on the cloud's side when it is not licensed,
    /// so the operator sees why at the moment they connect.</param>
    public sealed record Who(Guid TenantId, Guid CampusId, string School, string Campus,
        string? LicenceToken = null, string? LicenceError = null);

    public sealed record Current(Guid Id, string CloudUrl, string HostId, DateTime ConnectedAt,
        Guid? ConnectedBy, DateTime? LastCheckAt, bool LastCheckOk, string? LastError, DateTime? SeededAt);
}
