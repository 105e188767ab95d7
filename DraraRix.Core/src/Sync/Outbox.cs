using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;
using Npgsql;

namespace DraraRix.Core.Sync;

/// <summary>
/// The campus side of sync: every change a campus makes is written to <c>sync_outbox</c> in the
/// caller's own transaction, so an event exists exactly when its change committed. SyncPusher
/// sends the rows on. Only the campus edition pushes; on the cloud the writes are no-ops.
/// </summary>
public sealed class Outbox(CampusSession db)
{
    /// <summary>"campus" or "cloud"; set once at start from the server's options.</summary>
    public static string Edition { get; set; } = "campus";

    /// <summary>Records the current state of one row as a "{table}.upserted" event.</summary>
    public async Task UpsertAsync(string table, Guid id)
    {
        if (Edition != "campus") return;
        await RecordAsync(table + ".upserted", table, id, new { table, row = await RowAsync(table, id) });
    }

    public Task RecordAsync(string eventType, string aggregateType, Guid id, object payload)
    {
        if (Edition != "campus") return Task.CompletedTask;
        return db.ExecuteAsync(
            "INSERT INTO sync_outbox (event_id, tenant_id, campus_id, event_type, aggregate_type, aggregate_id, payload, occurred_at)\n" +
            "VALUES (@e, @t, @c, @type, @agg, @id, @p::jsonb, @now)",
            new
            {
                e = Guid.CreateVersion7(), t = db.Tenant, c = db.Campus, type = eventType, agg = aggregateType, id,
                p = JsonSerializer.Serialize(payload, PhpJson.Options), now = Clock.UtcNow.UtcDateTime,
            });
    }

    /// <summary>One row by id, every column; null when it is gone. The table name is the caller's constant.</summary>
    public async Task<Dictionary<string, object?>?> RowAsync(string table, Guid id) =>
        (await RowsAsync($"SELECT * FROM {DynamicRows.Ident(table)} WHERE id = @id", new NpgsqlParameter("id", id))).FirstOrDefault();

    /// <summary>Rows of any query as column → value maps, json columns parsed, on the session's transaction.</summary>
    public async Task<List<Dictionary<string, object?>>> RowsAsync(string sql, params NpgsqlParameter[] args)
    {
        await using var cmd = new NpgsqlCommand(sql, db.Connection, db.Transaction);
        cmd.Parameters.AddRange(args);
        await using var r = await cmd.ExecuteReaderAsync();
        var rows = new List<Dictionary<string, object?>>();
        while (await r.ReadAsync())
        {
            var row = new Dictionary<string, object?>(r.FieldCount);
            for (var i = 0; i < r.FieldCount; i++)
                row[r.GetName(i)] = r.IsDBNull(i) ? null
                    : r.GetDataTypeName(i) is "json" or "jsonb" ? JsonNode.Parse(r.GetString(i)) : r.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }
}
