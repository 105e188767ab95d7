namespace DraraRix.Update;

/// <summary>
/// How one campus download ended. The outcomes the operator acts on are told apart because their next
/// steps differ: pausing is fine, a hash mismatch means the campus server itself could be the problem.
/// </summary>
public sealed record DownloadResult(
    DownloadOutcome Outcome,
    long Received,
    string? StagedPath = null,
    string? Detail = null);
