using System.Globalization;
using Npgsql;

namespace DraraRix.Core.Backups;

/// <summary>Where a backup comes from / a restore goes to : one PostgreSQL instance + one database.</summary>
public sealed record PgTarget(string Host, int Port, string User, string Password, string Database)
{
    /// <summary>Derived from the live connection string, so the tools can never disagree with the app.</summary>
    public static PgTarget From(string connectionString)
    {
        // Unset host, user, password and database take the fallbacks below; the port comes
        // straight from the builder, which has its own default.
        var b = new NpgsqlConnectionStringBuilder(connectionString);
        return new PgTarget(
            b.Host ?? "127.0.0.1",
            b.Port,
            b.Username ?? "eb_owner",
            b.Password ?? "",
            b.Database ?? "drararix");
    }

    /// <summary>The connection string for this instance, pointed at <paramref name="database"/>.</summary>
    public string ConnectionString(string? database = null) => new NpgsqlConnectionStringBuilder
    {
        Host = Host,
        Port = Port,
        Username = User,
        Password = Password,
        Database = database ?? Database,
        // A restore re-creates the database and kills its connections; our own pool outliving that by a
        // fraction of a second races the drop (pgsql 57P04 : "terminating connection due to administrator
        // command" on the very connection that was mid-query).
        Pooling = false,
    }.ConnectionString;
}

/// <summary>Runs the PostgreSQL client tools that ship in <c>pgsql/bin</c>. pg_dump in custom format
/// compresses, streams and restores with pg_restore : no hand-rolled COPY/SQL generation.</summary>
public sealed class PgTools : IPgTools
{
    public PgTools(string binDir) => BinDir = binDir;
    public string BinDir { get; }

    /// <summary>Prefer the bundled install, fall back to a standalone PostgreSQL install or an ambient
    /// <c>PATH</c> (dev machines that already run their own PostgreSQL).</summary>
    public static string? Locate(string? configured = null)
    {
        // An explicit setting wins, but only when it actually holds pg_dump; otherwise the search
        // falls through to the next candidate.
        if (Has(configured)) return configured;

        // The installer's bundle first, then a standalone PostgreSQL install, newest first.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var bundled = Path.Combine(programFiles, "DraraRix", "pgsql", "bin");
        if (Has(bundled)) return bundled;

        var pg = Path.Combine(programFiles, "PostgreSQL");
        if (Directory.Exists(pg))
            foreach (var dir in Directory.GetDirectories(pg).OrderByDescending(d => int.TryParse(Path.GetFileName(d), out var v) ? v : 0))
                if (Has(Path.Combine(dir, "bin"))) return Path.Combine(dir, "bin");

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH entries are checked in order, so the first one holding pg_dump wins; blank entries
        // from doubled separators are rejected by Has.
        foreach (var dir in path.Split(Path.PathSeparator))
            if (Has(dir)) return dir;

        return null;
    }

    private string Exe(string name) => Path.Combine(BinDir, OperatingSystem.IsWindows() ? name + ".exe" : name);

    /// <summary>Runs a client tool, capturing its output. Throws only if the binary can't be started; a
    /// non-zero exit is returned to the caller, which decides what it means.</summary>
    private static async Task<(int Code, string Stdout, string Stderr)> RunAsync(string exe, IEnumerable<string> args, string? password, CancellationToken ct)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The password goes through the environment so it never appears on the command line; null
        // leaves PGPASSWORD as inherited.
        if (password is not null) psi.Environment["PGPASSWORD"] = password;

        using var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("Could not start " + exe);
        // Both pipes are drained concurrently before waiting for exit; reading them one after
        // another, or only after exit, can stall the tool once a full pipe buffer blocks its
        // writes.
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        var stderr = p.StandardError.ReadToEndAsync(ct);
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        return (p.ExitCode, await stdout, await stderr);
    }

    /// <summary>A consistent, compressed dump of one database.</summary>
    public async Task<(int Code, string Stderr)> DumpAsync(PgTarget t, string file, CancellationToken ct = default)
    {
        // Custom format (-Fc) at compression level 6 is the form pg_restore can list and restore;
        // a plain SQL dump would fail ListAsync.
        var r = await RunAsync(Exe("pg_dump"), new[]
        {
            "-h", t.Host, "-p", t.Port.ToString(CultureInfo.InvariantCulture), "-U", t.User,
            "-d", t.Database, "-Fc", "-Z", "6", "-f", file,
        }, t.Password, ct);
        return (r.Code, r.Stderr);
    }

    /// <summary>Lists the objects in a dump ("--list"). A dump whose list can't be read isn't a dump.</summary>
    public async Task<(int Code, string Output)> ListAsync(string file, CancellationToken ct = default)
    {
        // No password or host is passed, because listing only reads the file and never connects to
        // a server.
        var r = await RunAsync(Exe("pg_restore"), new[] { "--list", file }, null, ct);
        return (r.Code, r.Stdout);
    }

    /// <summary>Restores a dump INTO a (fresh, empty) database. No owners: every table is created by the
    /// bundle itself, so ownership is whatever the seed gives it.</summary>
    public async Task<(int Code, string Stderr)> RestoreAsync(PgTarget t, string database, string file, CancellationToken ct = default)
    {
        // --exit-on-error makes a partial restore return non-zero instead of continuing past
        // failed objects.
        var r = await RunAsync(Exe("pg_restore"), new[]
        {
            "-h", t.Host, "-p", t.Port.ToString(CultureInfo.InvariantCulture), "-U", t.User,
            "-d", database, "--no-owner", "--role=" + t.User, "--exit-on-error", file,
        }, t.Password, ct);
        return (r.Code, r.Stderr);
    }

    /// <summary>
    /// A directory counts as a tools directory only if pg_dump is in it; pg_restore is assumed to
    /// sit alongside.
    /// </summary>
    internal static bool Has(string? d) => !string.IsNullOrWhiteSpace(d) && File.Exists(Path.Combine(d, OperatingSystem.IsWindows() ? "pg_dump.exe" : "pg_dump"));
}
