using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>One month's billing summary.</summary>
public sealed record MonthRaised(
    string Month, [property: JsonPropertyName("raised")] int Created, string Message,
    string? Template, IReadOnlyDictionary<string, string>? Args);

/// <summary>Result of issuing challans for a section.</summary>
public sealed record SectionChallansIssued(
    IReadOnlyList<string> Issued,
    IReadOnlyList<string> Snapshots,
    int SkippedOpen,
    int NothingDue,
    int TooSmall,
    decimal Total,
    string Message,
    IReadOnlyList<ServerMessage>? Parts);

/// <summary>One voucher row.</summary>
public sealed record ChallanListItem(
    string Id,
    string ChallanNo,
    string IssuedOn,
    string DueOn,
    string ValidUntil,
    decimal AmountDue,
    decimal LateFee,
    string Status,
    string State,
    string? ClosedReason,
    string? SnapshotId,
    bool Family,
    string? StudentId,
    string Name,
    string AdmissionNo,
    string? ReceiptNo,
    decimal? Paid,
    string? PostingDate,
    string? NameUr = null,
    string? FamilyCode = null);
