using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// A fee challan as the server returns it. The JsonPropertyName attributes fix the wire names, so
/// renaming a C# property leaves the JSON unchanged, while changing an attribute string breaks
/// binding with the server. AmountDue is decimal so money amounts are read without binary
/// floating-point rounding.
/// </summary>
public sealed record IssuedChallan(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("challan_no")] string ChallanNo,
    [property: JsonPropertyName("amount_due")] decimal AmountDue,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("snapshot_id")] string SnapshotId,
    [property: JsonPropertyName("family_id")] string FamilyId);

/// <summary>
/// The result of issuing an admission form carries only a snapshot id, read from the same
/// "snapshotId" JSON key that IssuedChallan uses.
/// </summary>
public sealed record AdmissionFormIssued(
    [property: JsonPropertyName("snapshot_id")] string SnapshotId);

/// <summary>A late-fee rule: how a fine is worked out for challans.</summary>
public sealed record LateRule(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("cap")] decimal? Cap,
    [property: JsonPropertyName("grace")] int Grace);

/// <summary>A preview of the late fines students would be charged today.</summary>
public sealed record LatePlan(
    [property: JsonPropertyName("students")] int Students,
    [property: JsonPropertyName("new")] int New,
    [property: JsonPropertyName("grown")] int Grown,
    [property: JsonPropertyName("amount")] decimal Amount);

/// <summary>The late-fee setup: a rule, its modes, and today's plan.</summary>
public sealed record LateFines(LateRule Rule, IReadOnlyDictionary<string, string> Modes, LatePlan Today, [property: JsonPropertyName("on_challans")] decimal ChallanLateFee);

/// <summary>Outcome of adding charges across students.</summary>
public sealed record ChargesAdded(
    [property: JsonPropertyName("created")] int Created,
    [property: JsonPropertyName("already")] int Already,
    [property: JsonPropertyName("total")] decimal Total,
    [property: JsonPropertyName("n")] int Students);
