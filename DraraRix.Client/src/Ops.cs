/*
 * Immutable records carry store and hostel data: the fields for a store item, the result of a
 * sale, and hostel rooms that each hold a list of stays.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Callers may omit the last five arguments, which then default to category "other", no cost price
/// or unit, reorder level 0 and active.
/// </summary>
public sealed record StoreItemInput(
    string Code,
    string Name,
    string SalePrice,
    string Category = "other",
    string? CostPrice = null,
    string? Unit = null,
    int ReorderLevel = 0,
    bool IsActive = true);

/// <summary>
/// In JSON, Name reads and writes as "student_name".
/// </summary>
public sealed record StoreSold(
    string SaleId,
    decimal Total,
    string ChargeId,
    [property: JsonPropertyName("student_name")] string Name,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

public sealed record HostelStay(
    string Id, string RoomId, int BedNo, decimal MonthlyFee,
    string StudentId, string FullName, string AdmissionNo, string Section,
    DateTimeOffset? OutUntil);

public sealed record HostelRoom(
    string Id, string Name, string Block, string Gender, int Beds,
    decimal MonthlyFee, bool IsActive, IReadOnlyList<HostelStay> Stays);
