using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DraraRix.Core.Data;
using Npgsql;
using NpgsqlTypes;

namespace DraraRix.Core.Sync;

/// <summary>
/// Column-neutral writes for per-tenant tables that have no model class: the table's own
/// columns, read from <c>information_schema</c>, decide which of a row's keys are written.
///
/// Column and table names travel into the SQL as identifiers rather than parameters, always
/// through <see cref="Ident"/>, and the column set is drawn from the database itself.
/// </summary>
public static partial class DynamicRows
{
    /// <summary>
    /// Only lower-case names starting with a letter or underscore pass, which keeps the quoted
    /// identifier free of quotes and needs no case folding.
    /// </summary>
    [GeneratedRegex("^[a-z_][a-z0-9_]*$")] private static partial Regex Name();

    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> Cache = new();

    public static string Ident(string name)
    {
        if (!Name().IsMatch(name))
            throw new ArgumentException("Not a column or table name: " + name);
        return "\"" + name + "\"";
    }

    /// <summary>Columns in the order they are declared, generated and identity ones left out.</summary>
    public static async Task<IReadOnlyList<string>> ColumnsAsync(CampusSession db, string table)
    {
        // The cache is keyed on database and table but not schema, so a schema change after the
        // first read stays unseen until restart.
        var key = db.Connection.Database + "|" + table;
        if (Cache.TryGetValue(key, out var hit)) return hit;
        var cols = (await db.QueryAsync<string>(
            "SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @t\n"
            + "AND is_generated = 'NEVER' AND identity_generation IS NULL ORDER BY ordinal_position",
            new { t = table })).ToList();
        // An empty answer may be a table that doesn't exist yet, so it is not cached:
        // a later read may then find the table and cache what it actually is.
        if (cols.Count > 0) Cache[key] = cols;
        return cols;
    }

    /// <summary>
    /// One untyped value as text that the server reads as the column's type; a null value is sent as SQL NULL.
    /// </summary>
    public static NpgsqlParameter Param(string name, JsonNode? value) => new(name, NpgsqlDbType.Unknown)
    {
        Value = (PhpJson.Text(value) ?? (object)DBNull.Value),
    };

    /// <summary>One statement on the campus session's connection and transaction, params in order.</summary>
    public static async Task<int> ExecAsync(CampusSession db, string sql, params IEnumerable<NpgsqlParameter> args)
    {
        await using var cmd = new NpgsqlCommand(sql, db.Connection, db.Transaction);
        cmd.Parameters.AddRange(args.ToArray());
        return await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<int> InsertAsync(
        CampusSession db, string table, JsonObject row, string tail = "ON CONFLICT DO NOTHING")
    {
        // Row keys that are not columns are dropped silently; generated and identity columns are
        // dropped too, so the database fills them.
        var known = (await ColumnsAsync(db, table)).ToHashSet();
        var cols = row.Select(p => p.Key).Where(known.Contains).ToList();
        // A row with no known column writes nothing and reports zero rows, which also covers a
        // table that does not exist yet.
        if (cols.Count == 0) return 0;
        var sql = $"INSERT INTO {Ident(table)} ({string.Join(", ", cols.Select(Ident))}) "
                + $"VALUES ({string.Join(", ", cols.Select((_, i) => "@p" + i))}) {tail}";
        return await ExecAsync(db, sql, cols.Select((c, i) => Param("p" + i, row[c])));
    }

    /// <summary>
    /// Rows are matched on <paramref name="keys"/>. A match gets its non-key columns from
    /// <paramref name="values"/> set; without a match keys and values are inserted together.
    /// Keys that are not columns of the table are dropped.
    /// </summary>
    public static async Task<int> UpdateOrInsertAsync(
        CampusSession db, string table, JsonObject keys, JsonObject values)
    {
        var known = (await ColumnsAsync(db, table)).ToHashSet();
        var k = keys.Select(p => p.Key).Where(known.Contains).ToList();
        // A column named in both objects counts as a key only, so its value from the values object
        // is never written.
        var v = values.Select(p => p.Key).Where(c => known.Contains(c) && !keys.ContainsKey(c)).ToList();

        // With no known key columns the WHERE clause is empty, and the statement fails in the
        // database.
        var where = string.Join(" AND ", k.Select((c, i) => $"{Ident(c)} = @k{i}"));
        IEnumerable<NpgsqlParameter> KeyArgs() => k.Select((c, i) => Param("k" + i, keys[c]));

        await using (var cmd = new NpgsqlCommand(
                         $"SELECT EXISTS (SELECT 1 FROM {Ident(table)} WHERE {where})", db.Connection, db.Transaction))
        {
            cmd.Parameters.AddRange(KeyArgs().ToArray());
            if ((bool)(await cmd.ExecuteScalarAsync())!)
            {
                // A match with nothing to set is reported as one affected row without running an
                // update.
                if (v.Count == 0) return 1;
                var set = string.Join(", ", v.Select((c, i) => $"{Ident(c)} = @v{i}"));
                return await ExecAsync(db, $"UPDATE {Ident(table)} SET {set} WHERE {where}",
                    KeyArgs().Concat(v.Select((c, i) => Param("v" + i, values[c]))));
            }
        }

        var merged = new JsonObject();
        foreach (var c in k) merged[c] = keys[c]?.DeepClone();
        foreach (var c in v) merged[c] = values[c]?.DeepClone();
        // An empty tail means a conflict here raises instead of being ignored, unlike the default
        // insert.
        return await InsertAsync(db, table, merged, "");
    }

    /// <summary>Only these keys, deep-copied.</summary>
    public static JsonObject Only(JsonObject o, params string[] keys)
    {
        var result = new JsonObject();
        // Keys missing from the source are left out, not written as null; a key present with null
        // stays null.
        foreach (var k in keys) if (o.ContainsKey(k)) result[k] = o[k]?.DeepClone();
        return result;
    }

    /// <summary>All but these keys, deep-copied.</summary>
    public static JsonObject Without(JsonObject o, params string[] keys)
    {
        var result = new JsonObject();
        foreach (var (k, v) in o)
            if (!keys.Contains(k)) result[k] = v?.DeepClone();
        return result;
    }
}
