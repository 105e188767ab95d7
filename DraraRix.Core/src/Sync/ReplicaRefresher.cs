/*
 * Pulls changed rows for one host link from the cloud, table by table in the order TenantCopy
 * plans them. Only the rows belonging to the link's tenant are upserted into the local database.
 * Each table has a since/after cursor kept as JSON in host_links.replica_state, and it is saved
 * after every page so a later run resumes where this one stopped. An unreachable cloud or a
 * refused page ends the run early, returning the totals reached so far with an error and keeping
 * the pages already written. Only a full pass marks the link pulled and healthy.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;
using DraraRix.Core.Services;

namespace DraraRix.Core.Sync;

/// <summary>Fetches the other sites' writes in this building.</summary>
public sealed class ReplicaRefresher
{
    /// <summary>
    /// Caps the pages fetched for one table in one run. A table with more pending changes carries
    /// on from its saved cursor in the next run.
    /// </summary>
    public const int MaxPagesPerTable = 40;

    private readonly CampusSession db;
    private readonly IOutboundHttp http;

    public ReplicaRefresher(CampusSession pdb, IOutboundHttp http)
    {
        this.db = pdb;
        this.http = http;
    }

    public sealed record Ran(int Rows, int Tables, string? Error);

    public async Task<Ran> RunAsync(HostLinkRow link, CancellationToken ct = default)
    {
        // A null or blank replica_state starts every table from the beginning. Parsed JSON that is
        // not an object also falls back to an empty state.
        JsonObject state = JsonNode.Parse(
            string.IsNullOrWhiteSpace(link.replica_state) ? "{}" : link.replica_state) as JsonObject ?? new JsonObject();

        var copy = new TenantCopy(db);
        var rows = 0;
        var tables = 0;

        foreach (var table in await copy.PlanAsync())
        {
            ct.ThrowIfCancellationRequested();
            var cursor = state[table] as JsonObject;
            var since = cursor?["since"]?.GetValue<string>();
            var after = cursor?["after"]?.GetValue<string>();
            var changed = 0;

            // Bounded paging.
            for (var page = 0; page < MaxPagesPerTable; page++)
            {
                // since and after are only added once known, so a table with no cursor is asked
                // for from its start.
                var path = "/api/v1/sync/changes?table=" + Uri.EscapeDataString(table)
                    + (since is null ? "" : "&since=" + Uri.EscapeDataString(since))
                    + (after is null ? "" : "&after=" + Uri.EscapeDataString(after));

                OutboundResponse response;
                try
                {
                    response = await http.SendAsync(
                        Cloud.Request(HttpMethod.Get, link.cloud_url, path, link.Key()),
                        TimeSpan.FromSeconds(120), ct);
                }
                catch (OutboundUnreachable unreachable)
                {
                    // The counts are those reached so far. Earlier pages and their cursors are
                    // already committed.
                    return new Ran(rows, tables, "The cloud could not be reached: " + unreachable.Message);
                }

                // A table the cloud does not know ends paging for that table without an error, and
                // the run moves on to the next one.
                if (response.UnknownTable) { break; }
                if (!response.Successful
                    || response.Data is not JsonObject data)
                {
                    return new Ran(rows, tables,
                        $"The cloud did not send {table} ({response.Status}).");
                }

                var list = data["rows"] as JsonArray ?? new JsonArray();
                if (list.Count > 0)
                {
                    await WriteAsync(link.tenant_id, table, list);
                    changed += list.Count;
                }

                // A page that omits since or after keeps the previous value, so a saved cursor is
                // never cleared back to null.
                since = data["since"]?.GetValue<string>() ?? since;
                after = data["after"]?.GetValue<string>() ?? after;

                // Save after every page so a long table survives an interruption.
                state[table] = new JsonObject { ["since"] = since, ["after"] = after };
                await db.ExecuteAsync(
                    "UPDATE host_links SET replica_state = @s::jsonb, updated_at = now() WHERE id = @id",
                    new { s = state.ToJsonString(), link.id });

                // Only an explicit more: true fetches another page. A missing or false value ends
                // the table.
                if (data["more"]?.GetValue<bool>() != true) { break; }
            }

            // A table counts only if rows arrived. For example, three pages of 0, 5 and 2 rows add
            // 7 rows and 1 table.
            if (changed > 0)
            {
                rows += changed;
                tables++;
            }
        }

        // Reached only when every planned table finished without an early return.
        await db.ExecuteAsync(
            "UPDATE host_links SET pulled_at = now(), last_check_at = now(), last_check_ok = true, last_error = NULL WHERE id = @id",
            new { link.id });

        return new Ran(rows, tables, null);
    }

    /// <summary>Apply cloud rows the way the store's own verbs do.</summary>
    private async Task WriteAsync(Guid tenant, string table, JsonArray list)
    {
        // Columns of our own schema, so a field this build does not carry is ignored.
        var columns = (await db.QueryAsync<string>(
            """
            SELECT column_name FROM information_schema.columns
            WHERE table_schema = 'public' AND table_name = @t
              AND is_generated = 'NEVER' AND column_name <> 'id'
            ORDER BY ordinal_position
            """, new { t = table })).ToArray();

        // The conflict update overwrites every copied column except id. For example, columns name
        // and tenant_id give "name" = EXCLUDED."name", "tenant_id" = EXCLUDED."tenant_id".
        var set = string.Join(", ", columns.Select(c => $"\"{c}\" = EXCLUDED.\"{c}\""));
        // id leads the list and is followed by the schema columns in ordinal order. The same list
        // is used for both the INSERT target and the SELECT.
        var cols = string.Join(", ", new[] { "id" }.Concat(columns).Select(c => $"\"{c}\""));

        await db.InTransactionAsync(async () =>
        {
            // The guard trigger stands aside while the building copies another
            // site's rows in, and raises it again before commit.
            await db.ExecuteAsync("SET LOCAL eb.sync_apply = 'on'");
            foreach (JsonNode? item in list)
            {
                if (item is not JsonObject row) { continue; }
                // tenants rows are matched by their own id, users rows are always taken as the
                // link's tenant, and other tables are matched by tenant_id.
                var owner = table switch
                {
                    "tenants" => PhpJson.Str(row, "id"),
                    "users" => tenant.ToString(),
                    _ => PhpJson.Str(row, "tenant_id"),
                };
                // The comparison ignores case. A row lacking the owner key gives null and is
                // skipped.
                if (!string.Equals(owner, tenant.ToString(), StringComparison.OrdinalIgnoreCase)) { continue; }

                // jsonb_populate_record maps the JSON onto the table's row type, so a column
                // missing from the JSON arrives as null and overwrites the existing value on
                // conflict.
                await db.ExecuteAsync(
                    $"INSERT INTO {table} ({cols}) SELECT {cols} FROM jsonb_populate_record(NULL::{table}, @row::jsonb) ON CONFLICT (id) DO UPDATE SET {set}",
                    new { row = row.ToJsonString() });
            }
        });
    }
}
