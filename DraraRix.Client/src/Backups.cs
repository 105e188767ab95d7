using System.Text.Json.Serialization;
namespace DraraRix.Client;

/// <summary>The backups page — the kept copies, and the settings that keep them.</summary>
public sealed record BackupsPage(
    string Directory, [property: JsonPropertyName("tools_dir")] string PgBin, [property: JsonPropertyName("dump_found")] bool PgFound,
    [property: JsonPropertyName("has_key")] bool Encrypted,
    int KeepDaily, [property: JsonPropertyName("at")] string NightlyAt, string LastSuccessAt, string LastFailureAt, string LastError,
    IReadOnlyList<BackupFile> Backups);

/// <summary>A backup just taken.</summary>
public sealed record BackupMade(BackupFile Backup, string Message, string Template, IReadOnlyDictionary<string, string> Args, BackupsPage Page);

/// <summary>One figure of a restored copy beside the same figure on the live system.</summary>
public sealed record RestoreFigure(string Item, string Restored, string Live);

/// <summary>What a restored copy holds, and whether it differs from the live system.</summary>
public sealed record RestoreChecked(string File, string Database, IReadOnlyList<RestoreFigure> Checks, [property: JsonPropertyName("ok")] bool SameAsLive);

/// <summary>One page of a list.</summary>
public sealed record PagedList<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Page,
    int PerPage,
    int Pages,
    bool TotalEstimated = false,
    string? FirstCursor = null,
    string? LastCursor = null)
    : IPageInfo
{
    /// <summary>
    /// The shared empty page reports page 1 of 1 with 20 per page, not zero pages, so callers that
    /// show "page X of Y" or step to the next page never see a zero count. Its item list is a
    /// shared empty array, so this one instance serves every caller.
    /// </summary>
    public static PagedList<T> Empty { get; } =
        new(Array.Empty<T>(), 0, 1, 20, 1);
}
