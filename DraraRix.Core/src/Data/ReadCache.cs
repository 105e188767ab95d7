using System.Collections.Concurrent;

namespace DraraRix.Core.Data;

/// <summary>Short-lived shared cache for facts that are read by many denominators and rarely
/// change during a request burst. Entries are campus-scoped and coupled to a process generation,
/// so any write advances the generation and drops stale reads immediately.</summary>
public static class ReadCache
{
    private static readonly TimeSpan Life = TimeSpan.FromSeconds(30);
    private static readonly ConcurrentDictionary<string, (object? Value, long Generation, DateTime Expires)> Entries =
        new(StringComparer.Ordinal);
    private static long _generation;

    public static long Generation => Interlocked.Read(ref _generation);

    public static async Task<T> GetAsync<T>(CampusSession db, string key, Func<Task<T>> load)
    {
        // Caching only happens on read-only requests outside a transaction that carry a tenant, so
        // a transaction never sees values cached outside it.
        if (!db.ReadOnlyRequest || db.InTransaction || db.TenantId is not { } tenant)
            return await load();

        // Include the demo seed: it swaps the database handle without running an application
        // write, so the generation alone cannot invalidate entries across that boundary.
        var full = db.DatabaseKey + "|" + tenant + "|" + key;
        var gen = Generation;
        if (Entries.TryGetValue(full, out var hit) && hit.Generation == gen && hit.Expires > DateTime.UtcNow)
            return (T)hit.Value!;
        var value = await load();
        // If Invalidate ran while the load was in flight, the loaded value may be stale, so it is
        // returned but not stored.
        if (gen == Generation)
        {
            // A crude size bound: the whole cache is dropped at once rather than evicting single
            // entries.
            if (Entries.Count > 10_000) Entries.Clear();
            Entries[full] = (value, gen, DateTime.UtcNow + Life);
        }
        return value;
    }

    public static void Invalidate()
    {
        // The generation is bumped before clearing, so a load that began earlier fails the check
        // at store time and cannot put back a stale entry.
        Interlocked.Increment(ref _generation);
        Entries.Clear();
    }
}

public static class CampusFacts
{
    public sealed class SessionRow { public Guid id { get; set; } public string name { get; set; } = ""; public DateTime starts_on { get; set; } public DateTime ends_on { get; set; } }

    /// <summary>
    /// The cache key carries the campus id, so each campus keeps its own current session.
    /// </summary>
    public static Task<SessionRow?> CurrentSessionAsync(CampusSession db, Guid campus) =>
        ReadCache.GetAsync(db, "current_session|" + campus,
            () => db.FirstOrDefaultAsync<SessionRow>("SELECT id, name, starts_on, ends_on FROM academic_sessions WHERE campus_id = @c AND is_current LIMIT 1", new { c = campus }));
}
