using Dapper;
using Npgsql;

namespace DraraRix.Server.Api;

/// <summary>
/// The signed-out screen's greeting. Only when the whole deployment is one school / one campus - otherwise null.
/// Cached: it is public, unauthenticated and one summed query away.
/// </summary>
public sealed class HelloNames(PlatformDb platform)
{
    private (string, string, DateTimeOffset) _cached;
    private readonly SemaphoreSlim Gate = new(1, 1);

    public async Task<(string? Tenant, string? Campus)> ReadAsync()
    {
        var now = DateTimeOffset.UtcNow;
        // A cached null school name counts as empty, so the "no single school" answer is never
        // cached and each call queries again. Entries live one minute.
        if (_cached.Item3 > now.AddMinutes(-1) && _cached.Item1 is not null) return (_cached.Item1, _cached.Item2);
        // With no platform database there is nothing to ask, and no one waits on the gate.
        if (platform.Source is null) return (null, null);

        await Gate.WaitAsync();
        try
        {
            // Re-read under the gate: a request that came second usually finds the answer the first one wrote.
            if (_cached.Item3 > now.AddMinutes(-1) && _cached.Item1 is not null) return (_cached.Item1, _cached.Item2);
            await using var c = await platform.Source.OpenConnectionAsync();
            // LIMIT 2 is enough to tell exactly one school from several without reading them all.
            var schools = (await c.QueryAsync<(Guid id, string name)>(
                "SELECT id, name FROM tenants ORDER BY created_at NULLS LAST, id LIMIT 2")).ToList();
            if (schools.Count != 1) return (null, null);          // none, or an estate
            var campuses = (await c.QueryAsync<string>(
                "SELECT name FROM campuses WHERE tenant_id = @t AND is_active ORDER BY created_at NULLS LAST, id LIMIT 2",
                new { t = schools[0].id })).ToList();
            // Several active campuses give a school name with a null campus; that pair is cached
            // too.
            _cached = (schools[0].name, campuses.Count == 1 ? campuses[0] : null, now);
            return (_cached.Item1, _cached.Item2);
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or TimeoutException)
        {
            return (null, null);          // a front door never fails on this
        }
        finally { Gate.Release(); }
    }
}
