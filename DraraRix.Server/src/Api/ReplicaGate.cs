namespace DraraRix.Server.Api;

using DraraRix.Core;
using DraraRix.Core.Data;

/// <summary>
/// A campus connected as a read-only copy (<c>host_links.mode =
/// replica</c>) must not change the data underneath its branches:
/// changes are made at the branch. So while it is one, every
/// change is answered with <c>owner_computer.read_only</c> (409).
/// Reads are untouched. The few things someone working here still
/// does (sign in, settings, start a sync, a backup) are not changes
/// and are allowed.
/// </summary>
public sealed class ReplicaGate(RequestDelegate next)
{
    /// <summary>Signing in and out; personal settings; error reports;
    /// licence activation and checks; starting a sync, a backup or its
    /// verification; update agent reports. Recording a print and saving
    /// or deleting a report view are records, not changes. Dismissing
    /// an announcement is a personal tick, not a change.</summary>
    private static readonly HashSet<string> Open = new(StringComparer.Ordinal)
    {
        "POST auth/token", "DELETE auth/token", "POST me/locale",
        "PUT me/menu", "DELETE me/menu", "POST errors",
        "POST licence/activate", "POST licence/offline",
        "POST licence/check", "POST sync/now", "POST backups",
        "POST backups/verify", "POST updates/agent/backup",
        "POST updates/agent/counter-reports",
        "POST updates/counter-report",
        "POST documents/{snapshot:guid}/prints",
        "POST reports/views", "POST reports/views/{id:guid}/delete",
        "POST announcements/{id:guid}/dismiss",
    };

    /// <summary>
    /// Static, so the cache is shared by every request and the fields are read and written without
    /// a lock.
    /// </summary>
    private static bool? _replica;
    private static DateTime _checked;

    /// <summary>Forget the cached answer.</summary>
    public static void Reset() => _replica = null;

    /// <summary>Is this computer connected as a read-only copy, i.e.
    /// does it have a host link with mode <c>replica</c>? Checked at
    /// most once a minute.</summary>
    public static async Task<bool> IsReplicaAsync(PlatformDb platform)
    {
        // A cached answer is reused for up to 60 seconds, so a new or removed replica link can
        // take a minute to take effect unless Reset is called.
        if (_replica is { } known && DateTime.UtcNow - _checked < TimeSpan.FromSeconds(60))
        {
            return known;
        }
        // Without a platform source there are no host links, so the computer is never treated as a
        // replica; this answer is not cached.
        if (platform.Source is null)
        {
            return false;
        }
        CampusSession pdb = await platform.OpenAsync();
        try
        {
            bool yes = await pdb.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM host_links WHERE mode = 'replica')");
            _replica = yes;
            _checked = DateTime.UtcNow;
            // Returns the value just stored, so concurrent callers only ever see a complete
            // answer.
            return _replica.Value;
        }
        finally { await pdb.DisposeAsync(); }
    }

    public async Task InvokeAsync(HttpContext http)
    {
        string method = http.Request.Method;
        // Reads and preflight requests never change data and pass without a replica lookup.
        if (HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method))
        {
            await next(http);
            return;
        }
        // Only the campus edition can be a read-only copy.
        ServerOptions opts = http.RequestServices.GetRequiredService<ServerOptions>();
        // Route template, so endpoints with route parameters can be
        // matched against the open list.
        string? route = (http.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText;
        // A request with no matched route, or any edition other than campus, skips the gate
        // entirely.
        bool open = route is null || opts.Edition != "campus"
            || Open.Contains(method.ToUpperInvariant() + " " + LicenceGate.Normalise(route));
        if (!open)
        {
            bool replica = await IsReplicaAsync(
                http.RequestServices.GetRequiredService<PlatformDb>());
            if (!replica)
            {
                await next(http);
                return;
            }
            // Only reached for a change on a campus that has a replica link; the 409 signals that
            // the change belongs at the branch.
            throw new DomainError("owner_computer.read_only",
                "This is the owner computer: it shows every branch, kept up to date from DraraRix online. Changes are made at the branch or on DraraRix online.", 409);
        }
        await next(http);
    }
}
