using System.Collections.Concurrent;
using DraraRix.Core.Data;

namespace DraraRix.Core.Access;

/// <summary>
/// Permissions for the signed-in person, read live out of role_assignments:
/// one query, cached for the unit of work, so a role change is the very next
/// request, never the next token.
/// </summary>
public sealed class Authorizer(CampusSession db)
{
    /// <summary>
    /// Keyed by tenant, user and campus; a null campus still forms its own key, so the school-wide
    /// set and each campus's set are cached apart.
    /// </summary>
    public async Task<IReadOnlyCollection<string>> PermissionsForAsync(Guid userId, Guid? campusId)
    {
        // Within a request: the per-unit-of-work cache.
        var key = $"{db.Tenant}|{userId}|{campusId}";
        if (db.Permissions.TryGetValue(key, out var per)) return per;

        // Across requests (opt-in): shared.
        var shared = db.DatabaseKey + "|" + key;
        // The shared key adds the database key, so two databases that reuse a tenant id never
        // share an entry.
        if (AccessCache.Enabled && AccessCache.TryGet(shared, out var hit))
            return db.Permissions[key] = hit;

        // Generation first: a revoke that lands between this read and the
        // Put bumps it, and the Put refuses this set.
        var generation = AccessCache.Generation;

        // A campus-less assignment counts on every campus, so a null campus id matches only those
        // rows.
        var set = (await db.QueryAsync<string>(
            """
            SELECT DISTINCT rp.permission FROM role_assignments ra
            JOIN role_permissions rp ON rp.role_id = ra.role_id AND rp.tenant_id = ra.tenant_id
            WHERE ra.tenant_id = @t AND ra.user_id = @u AND (ra.campus_id IS NULL OR ra.campus_id = @c)
            """,
            new { t = db.Tenant, u = userId, c = campusId }))
            .ToHashSet(StringComparer.Ordinal);

        // In a transaction the grant being read might still roll back;
        // caching it by (user, tenant) would outlive it.
        if (AccessCache.Enabled && !db.InTransaction)
            AccessCache.Put(shared, set, generation);

        // The per-request cache is filled even when the shared cache refused the set, so repeat
        // checks in this request run no second query.
        db.Permissions[key] = set;
        return set;
    }

    /// <summary>
    /// No user or no tenant means false without a query; a null campus falls back to the session's
    /// campus.
    /// </summary>
    public async Task<bool> CanAsync(string permission, Guid? campusId = null) =>
        db.UserId is { } userId && db.TenantId is not null &&
        (await PermissionsForAsync(userId, campusId ?? db.CampusId)).Contains(permission);

    /// <summary>403 when the person lacks the permission.</summary>
    public async Task RequireAsync(string permission, Guid? campusId = null)
    {
        if (!await CanAsync(permission, campusId)) throw DomainError.Forbidden(permission);
    }

    /// <summary>After anything that changes who has what.</summary>
    public void Flush()
    {
        // Both layers are cleared: clearing only the shared cache would leave this request
        // answering from its stale copy.
        db.Permissions.Clear();
        AccessCache.Invalidate();
    }
}

/// <summary>
/// Cross-request memo for permission sets, process-local, off unless the
/// host turns it on.
///
/// Two rules keep a changed role from showing up late: anything that
/// changes who has what bumps a counter that invalidates every entry
/// (through Authorizer.Flush), and an entry also carries a short expiry for
/// the one path the kernel cannot see, the database being changed directly.
/// </summary>
public static class AccessCache
{
    private static readonly TimeSpan Life = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Each entry keeps the generation it was computed under; an entry from an older generation
    /// reads as a miss even if Clear has not yet reached it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (IReadOnlySet<string> S, long G, DateTime Expiry)> Entries =
        new(StringComparer.Ordinal);
    private static long _generation;

    /// <summary>Off by default; a single test host must never carry grants between tests.</summary>
    public static bool Enabled { get; set; }

    public static long Generation => Interlocked.Read(ref _generation);

    public static bool TryGet(string key, out IReadOnlySet<string> set)
    {
        // A hit needs both the current generation and an unexpired stamp; either one failing makes
        // it a miss.
        if (Entries.TryGetValue(key, out var e) && e.G == Generation && e.Expiry > DateTime.UtcNow)
        {
            set = e.S;
            return true;
        }
        set = null!;
        return false;
    }

    public static void Put(string key, IReadOnlySet<string> set, long generation)
    {
        // Generation was read before the query; if Invalidate ran since, this set may hold a
        // revoked grant and is dropped.
        if (generation != Generation) return;  // a change landed mid-compute
        // A coarse bound: past 5,000 entries everything goes, costing only re-queries, never a
        // wrong answer.
        if (Entries.Count > 5_000) Entries.Clear();
        Entries[key] = (set, generation, DateTime.UtcNow + Life);
    }

    public static void Invalidate()
    {
        // Increment before Clear, so a Put racing this call sees the new generation and refuses
        // its set.
        Interlocked.Increment(ref _generation);
        Entries.Clear();
    }
}
