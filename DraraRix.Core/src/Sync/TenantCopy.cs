/*
 * Copies one school's rows out of and into the current schema, a page at a time. TablesAsync finds
 * every base table with a tenant_id column, drops Skip and tenants, and orders the rest by their
 * foreign keys, caching the result per instance. PlanAsync puts tenants and users ahead of that
 * list. PageAsync reads rows as JSON and hands back the last id as the token for the next call,
 * which callers pass back as after until Next is null. PutAsync inserts rows one by one and counts
 * each as added or skipped.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using Npgsql;
using System.Text.Json.Nodes;

namespace DraraRix.Core.Sync;

/// <summary>
/// Reads and writes one school's data, table by table. Every table that carries a
/// tenant_id is copied, bar those in <see cref="Skip"/>; tables are ordered so parents
/// land before children.
/// </summary>
public sealed class TenantCopy
{
    /// <summary>Tables never copied: sync bookkeeping, messaging, payments, support and
    /// other per-installation data.</summary>
    public static readonly string[] Skip =
    [
        "campus_authority",
        "campus_freshness",
        "sync_batches",
        "sync_inbox",
        "sync_outbox",
        "sync_received_batches",
        "sync_state",
        "host_links",
        "device_tokens",
        "audit_log",
        "error_reports",
        "messages",
        "message_batches",
        "messaging_accounts",
        "messaging_gateways",
        "messaging_ledger",
        "messaging_orders",
        "payment_intents",
        "payment_gateways",
        "subscription_invoices",
        "plan_requests",
        "support_tickets",
        "support_messages",
        "leads",
        "announcement_dismissals",
        "imports",
        "import_rows",
        "biometric_punches",
        "saved_views",
        "cloud_changes",
        "student_messages",
        "attachments",
        "sync_conflicts",
    ];

    /// <summary>
    /// Page size for tables with an id. A page that comes back exactly this full yields a next
    /// token, so a table of exactly 500 rows needs one more, empty, page to finish.
    /// </summary>
    public const int Page = 500;

    readonly CampusSession db;
    /// <summary>
    /// Filled on the first TablesAsync call and never refreshed, so a schema change needs a new
    /// instance.
    /// </summary>
    List<string>? _tables;

    public TenantCopy(CampusSession db) => this.db = db;

    /// <summary>The tenant's own tables, dependency-ordered (parents land before children).</summary>
    public async Task<IReadOnlyList<string>> TablesAsync()
    {
        if (_tables is not null)
            return _tables;
        var present = (await db.QueryAsync<string>(
            """
            SELECT DISTINCT table_name FROM information_schema.columns WHERE table_schema = current_schema() AND column_name = 'tenant_id'
            AND table_name IN (SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema() AND table_type = 'BASE TABLE')
            """))
            .Where(t => !Skip.Contains(t) && t != "tenants").ToList();

        // Maps each child table to its parent tables, counting only tables being copied.
        // Self-references are dropped so a table never waits on itself.
        var deps = new Dictionary<string, List<string>>();
        var fks = await db.QueryAsync<(string Child, string Parent)>(
            """
            SELECT DISTINCT c.relname AS child, p.relname AS parent FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_class p ON p.oid = k.confrelid
            WHERE k.contype = 'f' AND c.relnamespace = 'public'::regnamespace
            """);
        foreach (var (child, parent) in fks)
            if (child != parent && present.Contains(child) && present.Contains(parent))
                (deps.TryGetValue(child, out var list) ? list : deps[child] = []).Add(parent);

        // Layered topological sort. Each pass moves every remaining table whose parents are
        // already ordered. For example, with c referencing b and b referencing a, the passes give
        // [a], then [b], then [c].
        var order = new List<string>();
        var remaining = present.OrderBy(t => t, StringComparer.Ordinal).ToList();
        while (remaining.Count > 0)
        {
            var ready = remaining.Where(t =>
                !(deps.TryGetValue(t, out var d) ? d : []).Except(order).Any()).ToList();
            // Nothing is ready only when the remaining tables form a cycle. The first one in
            // ordinal order is forced through to break it, so the loop always ends.
            if (ready.Count == 0)
                ready = [remaining[0]];
            order.AddRange(ready);
            remaining = remaining.Except(ready).ToList();
        }
        return _tables = order;
    }

    /// <summary>
    /// Tenants and users lead the plan, ahead of the dependency-ordered tables.
    /// </summary>
    public async Task<IReadOnlyList<string>> PlanAsync()
        => new[] { "tenants", "users" }.Concat(await TablesAsync()).ToArray();

    /// <summary>
    /// UNION removes duplicates, so a user with both a membership and a role assignment appears
    /// once.
    /// </summary>
    async Task<List<Guid>> UserIdsAsync(Guid tenant) => (await db.QueryAsync<Guid>(
        "SELECT user_id FROM memberships WHERE tenant_id = @t UNION SELECT user_id FROM role_assignments WHERE tenant_id = @t",
        new { t = tenant })).ToList();

    /// <summary>
    /// Returns the next page of a table as JSON rows. users are those with a membership
    /// or role assignment in the tenant.
    /// </summary>
    public async Task<PageOf> PageAsync(Guid tenant, string table, string? after = null)
    {
        var outbox = new Outbox(db);
        if (table == "tenants")
        {
            // The tenant's own row comes only on the first request. Any after token gets an empty
            // page, and the null Next ends the table.
            var rows = after == null
                ? PhpJson.Rows(await outbox.RowsAsync("SELECT * FROM tenants WHERE id = @t",
                    [new NpgsqlParameter("t", tenant)]))
                : [];
            return new PageOf(rows, null);
        }

        var cols = await DynamicRows.ColumnsAsync(db, table);
        var hasId = cols.Contains("id");
        var args = new List<NpgsqlParameter>();
        string where;
        if (table == "users")
        {
            where = "id = ANY(@ids)";
            args.Add(new NpgsqlParameter("ids", (await UserIdsAsync(tenant)).ToArray()));
        }
        else if ((await TablesAsync()).Contains(table))
        {
            where = "tenant_id = @t";
            args.Add(new NpgsqlParameter("t", tenant));
        }
        else
            return new PageOf([], null);

        // Keyset paging needs an id column. The next page continues from the last id seen.
        if (hasId && after != null)
        {
            // The page token is text on the wire; the column's own type decides the cast.
            var idType = await db.ScalarAsync<string?>(
                "SELECT data_type FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @tb AND column_name = 'id'",
                new { tb = table });
            where += idType switch
            {
                "bigint" => " AND id > @after::bigint",
                "integer" => " AND id > @after::integer",
                _ => " AND id > @after::uuid",
            };
            args.Add(new NpgsqlParameter("after", after));
        }
        else if (!hasId && after != null)
            where += " AND false";

        // ORDER BY id keeps the id > after condition in step with the order in which rows were
        // returned.
        var sql = $"SELECT {string.Join(", ", cols.Select(DynamicRows.Ident))} FROM {DynamicRows.Ident(table)} WHERE {where} {(hasId ? "ORDER BY id" : "")} LIMIT {(hasId ? Page : 100000)}";
        var raw = await outbox.RowsAsync(sql, args.ToArray());
        return new PageOf(PhpJson.Rows(raw), hasId && raw.Count == Page ? raw[^1]["id"]?.ToString() : null);
    }

    /// <summary>Insert rows, skipping any that conflict or belong to another tenant;
    /// users arriving from the host lose their platform rights.</summary>
    public async Task<Put> PutAsync(Guid tenant, string table, JsonArray rows, bool fromHost = false)
    {
        if ((table is not ("tenants" or "users") && !(await TablesAsync()).Contains(table)) || rows.Count == 0)
            return new Put(0, rows.Count);
        var added = 0;
        var skipped = 0;
        foreach (var node in rows)
        {
            // A row is skipped if it is not an object, if it is a tenants row whose id is not this
            // tenant, or if it belongs to another tenant_id. Users rows carry no tenant check
            // here.
            if (node is not JsonObject row
                || (table == "tenants" ? PhpJson.Str(row, "id") != tenant.ToString()
                : (table != "users" && PhpJson.Str(row, "tenant_id") != tenant.ToString())))
            {
                skipped++;
                continue;
            }
            // The clone is edited, so the caller's array is left unchanged.
            var copy = (JsonObject)row.DeepClone();
            if (table == "users" && fromHost)
            {
                // A host account never arrives as a platform admin.
                copy["is_platform_admin"] = false;
                copy["platform_role"] = null;
                copy["mfa_secret"] = null;
            }
            try
            {
                // Each row gets its own ReadCommitted transaction, so one failure cannot undo rows
                // that were already added.
                var n = await db.InTransactionAsync(async () =>
                {
                    // A conflicting insert aborts the whole transaction, so each one runs
                    // under its own savepoint.
                    await db.ExecuteAsync("SAVEPOINT eb_copy_row");
                    try
                    {
                        var r = await DynamicRows.InsertAsync(db, table, copy,
                            "ON CONFLICT DO NOTHING");
                        await db.ExecuteAsync("RELEASE SAVEPOINT eb_copy_row");
                        return r;
                    }
                    catch (PostgresException)
                    {
                        await db.ExecuteAsync("ROLLBACK TO SAVEPOINT eb_copy_row");
                        throw;
                    }
                }, System.Data.IsolationLevel.ReadCommitted);
                // ON CONFLICT DO NOTHING reports zero rows, which counts as skipped.
                if (n > 0) added++; else skipped++;
            }
            catch (PostgresException)
            {
                skipped++;
            }
        }
        // Once role data changes, the cached access data is cleared so permissions are rebuilt.
        if (added > 0 && table is "roles" or "role_permissions" or "role_assignments")
            AccessCache.Invalidate();
        return new Put(added, skipped);
    }

    /// <summary>
    /// A null Next marks the last page of a table.
    /// </summary>
    public sealed record PageOf(JsonArray Rows, string? Next);
    public sealed record Put(int Added, int Skipped);
}
