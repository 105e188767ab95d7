namespace DraraRix.Core.Backups;

/// <summary>Thin wrappers around the PostgreSQL client tools.</summary>
public interface IPgTools
{
    /// <summary>
    /// Returns the tool's exit code and standard error text rather than throwing, so callers must
    /// check ExitCode themselves.
    /// </summary>
    Task<(int ExitCode, string Stderr)> DumpAsync(PgTarget target, string file, CancellationToken ct = default);
    Task<(int ExitCode, string Stderr)> RestoreAsync(PgTarget target, string database, string file, CancellationToken ct = default);
    Task<(int ExitCode, string Stderr)> ListAsync(string file, CancellationToken ct = default);
}
