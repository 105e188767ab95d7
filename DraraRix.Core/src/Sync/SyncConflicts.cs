using System.Text.Json.Nodes;
using DraraRix.Core.Data;
using DraraRix.Core.Services;

namespace DraraRix.Core.Sync;

/// <summary>
/// The changes a building could not keep and stopped to ask about.
/// </summary>
public sealed class SyncConflicts
{
    private readonly CampusSession db;

    public SyncConflicts(CampusSession db)
    {
        this.db = db;
    }

    /// <summary>What a change is, and what it set against what the cloud already holds.</summary>
    public sealed record Conflict(Guid Id, string Table, Guid RowId, string Record,
        IReadOnlyList<string> Fields, JsonObject Local, JsonObject Cloud, string CreatedAt);

    /// <summary>
    /// Only open conflicts, newest first, at most limit of them.
    /// </summary>
    public async Task<IReadOnlyList<Conflict>> OpenAsync(int limit = 50)
    {
        var rows = await db.QueryAsync<Row>(
            """
            SELECT id, table_name, row_id, local_row::text AS local_row, cloud_row::text AS cloud_row, created_at
            FROM sync_conflicts WHERE resolved_at IS NULL
            ORDER BY created_at DESC LIMIT @limit
            """, new { limit });

        return rows.Select(r =>
        {
            var local = (JsonObject)JsonNode.Parse(r.local_row)!;
            var cloud = (JsonObject)JsonNode.Parse(r.cloud_row)!;
            // Lists only keys both sides carry with different values. A key present on one side
            // only is not listed.
            var fields = local
                .Select(p => p.Key)
                .Where(k => !Ignored.Contains(k) && cloud.ContainsKey(k) && !JsonNode.DeepEquals(local[k], cloud[k]))
                .ToList();
            // created_at is read as UTC and shown in the Clock.Karachi zone. It shows as an empty
            // string when that zone is null.
            return new Conflict(r.id, r.table_name, r.row_id, Label(r.table_name, cloud), fields, local, cloud,
                Clock.Karachi is { } z
                    ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(r.created_at, DateTimeKind.Utc), z)
                        .ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture)
                    : "");
        }).ToList();
    }

    /// <summary>Keep what the cloud has. The local change is closed.</summary>
    public Task KeepCloudAsync(Guid id, Guid? by) =>
        db.ExecuteAsync(
            "UPDATE sync_conflicts SET resolved_at = now(), resolved_by = @by WHERE id = @id AND resolved_at IS NULL",
            new { id, by });

    /// <summary>
    /// Take what the building saw after all. It is a write of its own,
    /// so the next round carries it on and every site is brought onto it,
    /// exactly as if the change had come on time.
    /// </summary>
    public async Task UseLocalAsync(Guid id, Guid? by)
    {
        var row = await db.FirstOrDefaultAsync<Row>(
            """
            SELECT id, table_name, row_id, local_row::text AS local_row, cloud_row::text AS cloud_row, created_at
            FROM sync_conflicts WHERE id = @id AND resolved_at IS NULL
            """, new { id });
        // A conflict already resolved, by either path, is refused here.
        if (row is null) { throw new DomainError("not_found", "That change was already dealt with.", 404); }
        // Only tables in Puller.Tables can be restored.
        if (!Puller.Tables.Contains(row.table_name)) { throw new DomainError("invalid", "This record cannot be restored here.", 422); }

        // Identity and bookkeeping columns are left out. The update below sets updated_at and
        // row_version itself.
        var columns = (await db.QueryAsync<string>(
            """
            SELECT column_name FROM information_schema.columns
            WHERE table_schema = 'public' AND table_name = @t
              AND column_name NOT IN ('id', 'tenant_id', 'row_version', 'created_at', 'updated_at')
            ORDER BY ordinal_position
            """, new { t = row.table_name })).ToArray();
        // For columns a and b this gives "\"a\" = l.\"a\", \"b\" = l.\"b\"".
        var set = string.Join(", ", columns.Select(c => $"\"{c}\" = l.\"{c}\""));

        // Above the version that set the record against us, so every site comes onto it.
        var baseVersion = JsonNode.Parse(row.cloud_row)?["row_version"]?.GetValue<long>() ?? 0;
        // The clock in milliseconds times 1000, unless the cloud's version is already at or above
        // that. For example, base 5 with clock 1,700,000,000,000 ms gives 1,700,000,000,000,000. A
        // base of 2,000,000,000,000,000 gives 2,000,000,000,000,001.
        var version = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000, baseVersion + 1);

        await db.InTransactionAsync(async () =>
        {
            // The guard stands aside for a copy. A restore is an entry typed here,
            // so the change that follows carries it on like any other.
            await db.ExecuteAsync("SET LOCAL eb.sync_apply = 'on'");
            // greatest keeps row_version rising even when the local row is already above @version.
            var done = await db.ExecuteAsync(
                $"""
                UPDATE {row.table_name} t
                SET {set}, updated_at = now(),
                    row_version = greatest(t.row_version + 1, @version)
                FROM jsonb_populate_record(NULL::{row.table_name}, @row::jsonb) l
                WHERE t.id = @id
                """, new { row = row.local_row, id = row.row_id, version });
            // Throwing rolls the transaction back, so the conflict stays open.
            if (done == 0) { throw new DomainError("not_found", "That record is no longer here.", 404); }

            // The outbox entry and the closing of the conflict commit with the update, or not at
            // all.
            await new Outbox(db).UpsertAsync(row.table_name, row.row_id);
            await db.ExecuteAsync(
                "UPDATE sync_conflicts SET resolved_at = now(), resolved_by = @by WHERE id = @id",
                new { id, by });
        });
    }

    /// <summary>Columns that never count as a difference.</summary>
    private static readonly HashSet<string> Ignored = ["row_version", "updated_at", "created_at", "id", "tenant_id"];

    /// <summary>
    /// The first non-empty string among these keys names the record. Otherwise the table name is
    /// used.
    /// </summary>
    private static string Label(string table, JsonObject row)
    {
        foreach (var key in new[] { "full_name", "name", "title", "admission_no" })
        {
            var value = row[key];
            if (value?.GetValueKind() == System.Text.Json.JsonValueKind.String
                && value.GetValue<string>() is { Length: > 0 } text)
            {
                return text;
            }
        }
        return table;
    }

    private sealed class Row
    {
        public Guid id { get; set; }
        public string table_name { get; set; } = "";
        public Guid row_id { get; set; }
        public string local_row { get; set; } = "{}";
        public string cloud_row { get; set; } = "{}";
        public DateTime created_at { get; set; }
    }
}
