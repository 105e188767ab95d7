namespace DraraRix.Core.Backups;

/// <summary>Thin wrappers around the PostgreSQL client tools.</summary>
public interface IPgTools
{
    /// <summary>
    /// Returns the tool's exit code and standard error text rather than throwing, so callers must
    /// check Code themselves.
    /// </summary>
    Task<(int Code, string Stderr)> DumpAsync(PgTarget target, string file, CancellationToken ct = default);
    Task<(int Code, string Stderr)> RestoreAsync(PgTarget target, string database, string file, CancellationToken ct = default);
    Task<(int Code, string Output)> ListAsync(string file, CancellationToken ct = default);
}
