namespace DraraRix.Client;

/// <summary>One changed student row in a correction proposal.</summary>
public sealed record CorrectionChange(string StudentId, string From, string To);

/// <summary>
/// An attendance-register correction: who requested it, why, the changed rows,
/// and the decision taken on it.
/// </summary>
public sealed record AttendanceCorrection(
    string Id,
    string RegisterId,
    string RequestedBy,
    string Reason,
    IReadOnlyList<CorrectionChange> Changes,
    string Status,
    string? DecidedBy,
    DateTimeOffset? DecidedAt,
    string? DecisionNote,
    DateTimeOffset? CreatedAt);

/// <summary>Result of submitting a correction request.</summary>
public sealed record CorrectionSent(
    AttendanceCorrection Correction,
    string Message,
    string? Template,
    IReadOnlyDictionary<string, string>? Args);
