using System.Text.Json.Nodes;
using DraraRix.Core.Data;

namespace DraraRix.Core.Sync;

/// <summary>
/// The student pull: the student records the cloud changed, taken into this campus table by
/// table from a cursor kept in cloud_changes. A cloud row replaces the local one only when its
/// row_version is higher. When this campus's own last change of that row is still waiting for the
/// cloud, or was refused by it, the local copy is set aside in sync_conflicts for the owner to
/// decide (<see cref="SyncConflicts"/>).
/// </summary>
public sealed class Puller(IOutboundHttp http)
{
    /// <summary>The tables pulled, parents before children; only these can be restored from a
    /// conflict.</summary>
    public static readonly string[] Tables = ["families", "guardians", "students", "guardian_student"];

    /// <summary>Per-table page cap for one run; a longer table resumes from its cursor next run.</summary>
    public const int MaxPagesPerTable = 20;

    public sealed record Ran(int Rows, int Conflicts, string? Error);

    /// <summary>One pull over the link of the session's campus; nothing to do without one.</summary>
    public async Task<Ran> RunAsync(CampusSession db, CancellationToken ct = default)
    {
        var link = await db.FirstOrDefaultAsync<HostLinkRow>(
            $"SELECT {HostLinkRow.Columns} FROM host_links WHERE tenant_id = @t AND campus_id = @c",
            new { t = db.Tenant, c = db.Campus });
        if (link is null) return new Ran(0, 0, null);

        int rows = 0, conflicts = 0;
        foreach (var table in Tables)
        {
            var since = await db.ScalarAsync<string?>(
                "SELECT since FROM cloud_changes WHERE tenant_id = @t AND campus_id = @c AND table_name = @tb",
                new { t = db.Tenant, c = db.Campus, tb = table });

            for (var page = 0; page < MaxPagesPerTable; page++)
            {
                ct.ThrowIfCancellationRequested();
                var path = "/api/v1/sync/pull?table=" + Uri.EscapeDataString(table)
                    + (since is null ? "" : "&since=" + Uri.EscapeDataString(since));
                OutboundResponse response;
                try
                {
                    response = await http.SendAsync(Cloud.Request(HttpMethod.Get, link.cloud_url, path, link.Key()),
                        TimeSpan.FromSeconds(60), ct);
                }
                catch (OutboundUnreachable unreachable)
                {
                    return new Ran(rows, conflicts, "The cloud could not be reached: " + unreachable.Message);
                }

                // A table the cloud does not know is skipped, and the other tables still run.
                if (response.UnknownTable) break;
                if (!response.Successful || response.Data is not JsonObject data)
                    return new Ran(rows, conflicts, $"The cloud did not send {table} ({response.Status}).");

                since = PhpJson.Str(data, "since") ?? since;
                var (taken, set) = await ApplyAsync(db, table, data["rows"] as JsonArray ?? [], since);
                rows += taken;
                conflicts += set;
                if (data["more"]?.GetValue<bool>() != true) break;
            }
        }
        return new Ran(rows, conflicts, null);
    }

    /// <summary>One page of cloud rows and its cursor, in one transaction.</summary>
    private static Task<(int Taken, int Conflicts)> ApplyAsync(CampusSession db, string table, JsonArray list, string? since)
        => db.InTransactionAsync(async () =>
        {
            int taken = 0, conflicts = 0;
            // The guard trigger stands aside while the cloud's rows are copied in.
            await db.ExecuteAsync("SET LOCAL eb.sync_apply = 'on'");
            var columns = await DynamicRows.ColumnsAsync(db, table);
            foreach (var item in list)
            {
                // Rows without a UUID id or of another tenant are dropped.
                if (item is not JsonObject row || PhpJson.Uuid(row, "id") is not { } id
                    || !string.Equals(PhpJson.Str(row, "tenant_id"), db.Tenant.ToString(), StringComparison.OrdinalIgnoreCase))
                    continue;

                var local = await db.ScalarAsync<string?>($"SELECT to_jsonb(t)::text FROM {DynamicRows.Ident(table)} t WHERE t.id = @id", new { id });
                if (local is not null)
                {
                    // This campus already holds this version or a later one.
                    if (Version(row) <= Version(JsonNode.Parse(local))) continue;
                    // The row's last local change has not been taken by the cloud.
                    if (await db.ScalarAsync<bool?>(
                            "SELECT acked_at IS NULL OR last_error IS NOT NULL FROM sync_outbox WHERE aggregate_id = @id ORDER BY seq DESC LIMIT 1",
                            new { id }) == true)
                    {
                        await db.ExecuteAsync(
                            "INSERT INTO sync_conflicts (id, tenant_id, table_name, row_id, local_row, cloud_row, created_at) VALUES (@cid, @t, @tb, @id, @l::jsonb, @r::jsonb, now())",
                            new { cid = Guid.CreateVersion7(), t = db.Tenant, tb = table, id, l = local, r = row.ToJsonString() });
                        conflicts++;
                    }
                }

                // Only the fields the cloud sent are written; the id is the conflict key.
                var cols = columns.Where(row.ContainsKey).Select(DynamicRows.Ident).ToList();
                var names = string.Join(", ", cols);
                var set = string.Join(", ", cols.Where(c => c != "\"id\"").Select(c => $"{c} = EXCLUDED.{c}"));
                await db.ExecuteAsync(
                    $"INSERT INTO {DynamicRows.Ident(table)} ({names}) SELECT {names} FROM jsonb_populate_record(NULL::{DynamicRows.Ident(table)}, @row::jsonb) ON CONFLICT (id) DO UPDATE SET {set}",
                    new { row = row.ToJsonString() });
                taken++;
            }

            await db.ExecuteAsync(
                """
                INSERT INTO cloud_changes (tenant_id, campus_id, table_name, since, updated_at) VALUES (@t, @c, @tb, @s, now())
                ON CONFLICT (tenant_id, campus_id, table_name) DO UPDATE SET since = EXCLUDED.since, updated_at = EXCLUDED.updated_at
                """, new { t = db.Tenant, c = db.Campus, tb = table, s = since });
            return (taken, conflicts);
        });

    /// <summary>A row's row_version, 0 when it carries none.</summary>
    private static long Version(JsonNode? row)
        => long.TryParse(PhpJson.Text(row?["row_version"]), out var v) ? v : 0;
}
