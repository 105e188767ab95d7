/*
 * Builds one outgoing sync round for a host link and records how far it got. OutgoingAsync reads
 * the per-table keyset cursors stored as JSON in the link's mirror_state and pages each table in
 * Tables by (updated_at, id) past its cursor. It then fetches dependent rows (bell slots, users,
 * role permissions) keyed on ids those pages carried, plus a page of the deletion log. It returns
 * the new cursors without saving them, so AdvanceAsync must be called with them afterwards, and a
 * round that is not advanced is sent again.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;
using Npgsql;

namespace DraraRix.Core.Sync;

/// <summary>
/// Outgoing batches: each <see cref="Tables"/> row scoped and
/// carrying per-table cursors, <code>bell_slots</code> regardless of cursor,
/// <code>users</code> for every id the membership and assignment rows carry (no secrets
/// but the password hash), <code>role_permissions</code> of sent roles, and a page of the
/// tenant-wide deletion log.
/// </summary>
public sealed class Mirror
{
    /// <summary>
    /// Session used for every query and for the state update; OutgoingAsync reads rows through an
    /// Outbox built on it.
    /// </summary>
    private readonly CampusSession db;

    /// <summary>Rows fetched per table, and per deletion page, in one round.</summary>
    public const int Chunk = 3000;
    /// <summary>
    /// Tables shipped, with their scope: the campus column name,
    /// <code>via:table.col</code> reaching campus through a parent, or null for tenant-wide
    /// tables.
    /// </summary>
    public static readonly (string Table, string? Scope)[] Tables =
    [
        ("subjects", null),
        ("rooms", "campus_id"),
        ("bell_schedules", "campus_id"),
        ("calendar_days", "campus_id"),
        ("timetables", "campus_id"),
        ("timetable_entries", "via:timetables.timetable_id"),
        ("substitutions", "campus_id"),
        ("attendance_registers", "campus_id"),
        ("attendance_marks", "via:attendance_registers.register_id"),
        ("attendance_corrections", "campus_id"),
        ("exam_papers", "via:exams.exam_id"),
        ("exam_schedule", "via:exams.exam_id"),
        ("exam_candidates", "via:exams.exam_id"),
        ("diary_entries", "campus_id"),
        ("notices", "campus_id"),
        ("roles", null),
        ("memberships", null),
        ("role_assignments", null),
        ("transport_routes", "campus_id"),
        ("transport_stops", "via:transport_routes.route_id"),
        ("transport_assignments", "campus_id"),
        ("library_books", "campus_id"),
        ("library_copies", "campus_id"),
        ("library_loans", "campus_id"),
    ];
    /// <summary>The users columns sent.</summary>
    public static readonly string[] UserColumns =
    [
        "id", "name", "username", "email", "phone", "password",
        "locale", "is_active", "created_at", "updated_at",
    ];

    public Mirror(CampusSession db) => this.db = db;

    /// <summary>One outgoing round, as the fields of a host sync body.</summary>
    public sealed record Outgoing(
        JsonObject Rows,
        JsonArray BellSlots,
        JsonObject Cursors,
        JsonArray Users,
        JsonArray RolePermissions,
        JsonArray Deletions);

    /// <summary>
    /// Cursors are returned only for tables whose page had rows, so the other tables keep their
    /// stored cursor when AdvanceAsync merges.
    /// </summary>
    public async Task<Outgoing> OutgoingAsync(HostLinkRow link)
    {
        // Blank state, and JSON that is not an object, both fall back to an empty object, so every
        // table starts with no cursor.
        var state = JsonNode.Parse(
            string.IsNullOrWhiteSpace(link.mirror_state) ? "{}" : link.mirror_state!) as JsonObject
            ?? [];
        var outbox = new Outbox(db);
        var rows = new JsonObject();
        var cursors = new JsonObject();
        // Keeps each raw page so later steps can pull ids from bell_schedules, memberships,
        // role_assignments and roles.
        var sent = new Dictionary<string, List<Dictionary<string, object?>>>();

        foreach (var (table, scope) in Tables)
        {
            // Table names come only from the fixed Tables list, which is why they are concatenated
            // into the SQL rather than bound.
            var sql = "SELECT t.* FROM " + table + " t";
            var where = "t.tenant_id = @t";
            // Both parameters are added for every table; @c goes unused when the scope is null.
            var parameters = new List<NpgsqlParameter>
            {
                new("t", link.tenant_id),
                new("c", link.campus_id),
            };

            if (scope == "campus_id")
            {
                where += " AND t.campus_id = @c";
            }
            else if (scope is not null && scope.StartsWith("via:", StringComparison.Ordinal))
            {
                // For example, "via:exams.exam_id" gives "JOIN exams p ON p.id = t.exam_id", so
                // the campus filter applies to the parent row.
                var target = Via(scope);
                sql += $" JOIN {target.Table} p ON p.id = t.{target.Column}";
                where += " AND p.campus_id = @c";
            }

            // A cursor counts only as a two-element [updated_at, id] array; anything else restarts
            // the table. The row comparison selects rows with a later updated_at, or an equal
            // updated_at and a greater id.
            if (state[table] is JsonArray cursor && cursor.Count == 2)
            {
                where += " AND (t.updated_at, t.id) > (@cu::timestamptz, @ci::uuid)";
                parameters.Add(new NpgsqlParameter("cu", PhpJson.Text(cursor[0])));
                parameters.Add(new NpgsqlParameter("ci", PhpJson.Text(cursor[1])));
            }

            // The ordering matches the tuple comparison, so the last row of a page becomes the
            // next cursor. With Chunk at 3000, 7000 changed rows take three rounds.
            var page = await outbox.RowsAsync(
                $"{sql} WHERE {where} ORDER BY t.updated_at, t.id LIMIT {Chunk}",
                parameters.ToArray());

            if (page.Count == 0)
            {
                continue;
            }

            sent[table] = page;
            rows[table] = PhpJson.Rows(page);
            // The cursor comes from the last row carrying updated_at, else the last row.
            var last = page.LastOrDefault(r => r.GetValueOrDefault("updated_at") is not null)
                ?? page[^1];
            // If no row on the page has updated_at, no cursor is written and the stored one stays.
            if (last.GetValueOrDefault("updated_at") is { } at)
            {
                // Round-trip "O" format keeps the full precision and offset, so the ::timestamptz
                // cast parses it next round.
                cursors[table] = new JsonArray(
                    at switch
                    {
                        DateTimeOffset dto => dto.ToString("O", CultureInfo.InvariantCulture),
                        DateTime dt => dt.ToString("O", CultureInfo.InvariantCulture),
                        _ => Convert.ToString(at, CultureInfo.InvariantCulture),
                    },
                    last["id"]?.ToString());
            }
        }

        // Slots follow every schedule on the page, whatever their own age, so a changed schedule
        // ships with all of its slots.
        var slots = sent.TryGetValue("bell_schedules", out var scheduleRows)
            ? PhpJson.Rows(await outbox.RowsAsync(
                "SELECT * FROM bell_slots WHERE schedule_id = ANY(@ids)",
                new NpgsqlParameter("ids", Ids(scheduleRows, "id"))))
            : new JsonArray();

        // Ids from both pages are merged and de-duplicated; an empty result skips the users query.
        var userIds = Ids(sent.GetValueOrDefault("memberships") ?? [], "user_id")
            .Concat(Ids(sent.GetValueOrDefault("role_assignments") ?? [], "user_id"))
            .Distinct()
            .ToArray();
        var users = userIds.Length == 0
            ? new JsonArray()
            : PhpJson.Rows(await outbox.RowsAsync(
                "SELECT " + string.Join(", ", UserColumns) + " FROM users WHERE id = ANY(@ids)",
                new NpgsqlParameter("ids", userIds)));

        // Only roles sent in this round get their permissions.
        var perms = sent.TryGetValue("roles", out var roleRows)
            ? PhpJson.Rows(await outbox.RowsAsync(
                "SELECT * FROM role_permissions WHERE role_id = ANY(@ids)",
                new NpgsqlParameter("ids", Ids(roleRows, "id"))))
            : new JsonArray();

        // The deletion cursor lives under "__deleted" in the same state and starts at 0 when
        // absent. The log is filtered by tenant only, not by campus.
        var deletionRows = (await db.QueryAsync<(long Id, string TableName, Guid RowId)>(
                $"SELECT id, table_name, row_id FROM mirror_deletions "
                + $"WHERE tenant_id = @t AND id > @after ORDER BY id LIMIT {Chunk}",
                new
                {
                    t = link.tenant_id,
                    after = state["__deleted"] is JsonValue d
                        ? long.Parse(PhpJson.Text(d) ?? "0", CultureInfo.InvariantCulture)
                        : 0L,
                }))
            .ToList();
        if (deletionRows.Count > 0)
        {
            // The cursor is the id of the last entry; an empty page leaves the stored value
            // unchanged.
            cursors["__deleted"] = deletionRows[^1].Id;
        }
        var deletions = new JsonArray(deletionRows
            .Select(g => (JsonNode?)new JsonObject
            {
                ["table"] = g.TableName,
                ["id"] = g.RowId.ToString(),
            })
            .ToArray());

        return new Outgoing(rows, slots, cursors, users, perms, deletions);
    }

    /// <summary>
    /// Advance cursors: keys present are replaced, absent keys kept.
    /// </summary>
    public async Task AdvanceAsync(HostLinkRow link, JsonObject cursors)
    {
        // An empty cursor set causes no database write.
        if (cursors.Count == 0)
        {
            return;
        }

        // State is rebuilt from the link object, not reread from the database, so the link must
        // carry the current mirror_state.
        var state = JsonNode.Parse(
            string.IsNullOrWhiteSpace(link.mirror_state) ? "{}" : link.mirror_state!) as JsonObject
            ?? [];
        foreach (var (table, value) in cursors)
        {
            // DeepClone is needed because a JsonNode can belong to only one parent, and each value
            // still belongs to the cursors object.
            state[table] = value?.DeepClone();
        }

        // Updates the in-memory link too, so a later OutgoingAsync on the same object sees the new
        // cursors.
        link.mirror_state = state.ToJsonString();
        await db.ExecuteAsync(
            "UPDATE host_links SET mirror_state = @s::jsonb WHERE id = @id",
            new { s = link.mirror_state, id = link.id });
    }

    /// <summary>
    /// The tenant-wide deletion log pruned after six months.
    /// </summary>
    public Task<int> PruneDeletionsAsync() => db.ExecuteAsync(
        "DELETE FROM mirror_deletions WHERE deleted_at < @before",
        new { before = Clock.UtcNow.UtcDateTime.AddMonths(-6) });

    /// <summary>
    /// Values rejected by PhpJson.IsUuid are dropped and duplicates removed, so the array can be
    /// empty.
    /// </summary>
    private static Guid[] Ids(IEnumerable<Dictionary<string, object?>> rows, string col) => rows
        .Select(r => r.GetValueOrDefault(col)?.ToString())
        .Where(PhpJson.IsUuid)
        .Select(Guid.Parse)
        .Distinct()
        .ToArray();

    /// <summary>
    /// Parse a "via:" scope into the parent table and its foreign key column, so the
    /// caller can join <code>campus_id</code> through the parent.
    /// </summary>
    public static (string Table, string Column) Via(string scope)
    {
        // Skips the four-character "via:" prefix and splits the rest on '.'. The scope must
        // contain a dot, and parts after a second dot are ignored.
        var parsed = scope[4..].Split('.');
        return (parsed[0], parsed[1]);
    }
}
