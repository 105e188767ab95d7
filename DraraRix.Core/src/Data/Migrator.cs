using System.Reflection;
using Dapper;
using Npgsql;

namespace DraraRix.Core.Data;

/// <summary>
/// Runs the embedded schema scripts as the owner and records which landed. Laravel's
/// <c>migrations</c> table is read once to adopt a database it already built.
/// </summary>
public sealed class Migrator
{
    private readonly string _connectionString;
    public Migrator(string ownerConnectionString) => _connectionString = ownerConnectionString;

    /// <param name="Number">The script's 4-digit number (its <c>dddd_</c> prefix).</param>
    /// <param name="Name">Resource name after <c>.Schema.</c>, recorded in <c>eb_schema_versions</c>.</param>
    /// <param name="Sql">The script body, run verbatim via <c>ExecuteAsync</c>.</param>
    public sealed record Script(int Number, string Name, string Sql);

    public static IReadOnlyList<Script> Scripts()
    {
        // Embedded .Schema.*.sql resources, by number.
        var asm = typeof(Migrator).Assembly;
        return asm.GetManifestResourceNames()
            .Where(n => n.Contains(".Schema.", StringComparison.Ordinal) && n.EndsWith(".sql", StringComparison.Ordinal))
            .Select(n =>
            {
                // 8 is the length of ".Schema.".
                var rest = n[(n.IndexOf(".Schema.", StringComparison.Ordinal) + 8)..];
                using var s = asm.GetManifestResourceStream(n)!;
                using var r = new StreamReader(s);
                // The first four characters of the name must be digits, or int.Parse throws and no
                // script runs.
                return new Script(int.Parse(rest[..4]), rest, r.ReadToEnd());
            })
            .OrderBy(s => s.Number).ToList();
    }

    public async Task<IReadOnlyList<string>> MigrateAsync(CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        // This is safe to repeat on every start, and it is the only statement run outside a
        // per-script transaction.
        await conn.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS public.eb_schema_versions (
                number integer PRIMARY KEY, name text NOT NULL, applied_at timestamptz NOT NULL DEFAULT now(), how text NOT NULL)
            """);
        // The applied set is read once, before any script runs.
        var done = (await conn.QueryAsync<int>("SELECT number FROM public.eb_schema_versions")).ToHashSet();
        var applied = new List<string>();
        foreach (var script in Scripts())
        {
            if (done.Contains(script.Number)) continue;
            // A script and its record commit together, so a failed script leaves no record and is
            // retried on the next run.
            var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                // Adoption point: a Laravel-built database gets the first script recorded, not re-run.
                if (script.Number == 1 && await BuiltByLaravelAsync(conn))
                {
                    await conn.ExecuteAsync("INSERT INTO public.eb_schema_versions (number, name, how) VALUES (@n, @name, 'adopted')",
                        new { n = script.Number, name = script.Name }, tx);
                }
                else
                {
                    // A 600-second timeout allows for long schema changes.
                    await conn.ExecuteAsync(script.Sql, commandTimeout: 600, transaction: tx);
                    // Scripts may scope their own search_path; restore the login role's so the
                    // next script's unqualified names still resolve.
                    await conn.ExecuteAsync("SELECT pg_catalog.set_config('search_path', '\"$user\", public', false)", transaction: tx);
                    await conn.ExecuteAsync("INSERT INTO public.eb_schema_versions (number, name, how) VALUES (@n, @name, 'applied')",
                        new { n = script.Number, name = script.Name }, tx);
                }
                // An exception skips the commit, so disposing the transaction discards the script,
                // and the remaining scripts are not attempted.
                await tx.CommitAsync(ct);
                applied.Add(script.Name);
            }
            finally { if (tx is not null) await tx.DisposeAsync(); }
        }
        // These are the names recorded in this run, adopted ones included.
        return applied;
    }

    private static async Task<bool> BuiltByLaravelAsync(NpgsqlConnection conn) =>
        await conn.ExecuteScalarAsync<bool>("SELECT to_regclass('public.migrations') IS NOT NULL")
        && await conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM public.migrations WHERE migration = '2026_11_25_005800_create_staff_leave_requests')");
}
