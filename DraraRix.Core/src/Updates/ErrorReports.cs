using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;
using Npgsql;

namespace DraraRix.Core.Updates;

/// <summary>
/// What the desktop apps caught, kept in error_reports. On a campus host a report waits there
/// until an exchange has forwarded it to the cloud; in any other edition it is already where it
/// is read, and is stored as forwarded.
/// </summary>
public sealed class ErrorReports(CampusSession db)
{
    /// <summary>The server's edition, set at start-up.</summary>
    public static string Edition { get; set; } = "campus";

    /// <summary>One report, tagged with the school and campus it came from.</summary>
    public sealed record Report(string Platform, string Exception, string Message, string? Location, string? Stack,
        string AppVersion, Guid? TenantId, Guid? CampusId, IReadOnlyDictionary<string, string?>? Details = null);

    public Task RecordAsync(Report r) => db.ExecuteAsync(
        """
        INSERT INTO error_reports (id, tenant_id, campus_id, platform, exception, message, location, stack, app_version, details, created_at, forwarded_at)
        VALUES (@id, @t, @c, @p, @ex, @m, @loc, @st, @v, @d::jsonb, @now, @fwd)
        """,
        new
        {
            id = Guid.CreateVersion7(), t = r.TenantId, c = r.CampusId, p = r.Platform, ex = r.Exception, m = r.Message,
            loc = r.Location, st = r.Stack, v = r.AppVersion, d = JsonSerializer.Serialize(r.Details ?? new Dictionary<string, string?>()),
            now = Clock.UtcNow.UtcDateTime, fwd = Edition == "campus" ? null : (DateTime?)Clock.UtcNow.UtcDateTime,
        });

    /// <summary>The oldest <paramref name="n"/> reports of the session's school not yet forwarded.</summary>
    public async Task<JsonArray> UnforwardedAsync(int n) => PhpJson.Rows(await new Outbox(db).RowsAsync(
        "SELECT id, tenant_id, campus_id, platform, exception, message, location, stack, app_version, details::text AS details, created_at\n"
        + "FROM error_reports WHERE tenant_id = @t AND forwarded_at IS NULL ORDER BY created_at, id LIMIT @n",
        new NpgsqlParameter("t", db.Tenant), new NpgsqlParameter("n", n)));

    /// <summary>Stamps the given reports (as <see cref="UnforwardedAsync"/> listed them) forwarded.</summary>
    public async Task MarkForwardedAsync(JsonArray reports)
    {
        var ids = reports.OfType<JsonObject>().Select(r => PhpJson.Uuid(r, "id")).OfType<Guid>().ToArray();
        if (ids.Length == 0) return;
        await db.ExecuteAsync("UPDATE error_reports SET forwarded_at = @now WHERE id = ANY(@ids) AND forwarded_at IS NULL",
            new { ids, now = Clock.UtcNow.UtcDateTime });
    }
}
