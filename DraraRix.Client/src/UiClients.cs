/*
 * Records that hold staff leave inbox listings and the outcome of a leave decision, shaped for
 * System.Text.Json, where JsonPropertyName attributes map differing wire names onto these
 * properties.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record StaffLeaveInboxRow(
    string Id, string StaffId, string FromDate, string ToDate,
    string Kind, int Days, string Reason, string Status, string RequestedBy,
    string? DecidedBy, DateTimeOffset? DecidedAt, string? DecisionNote,
    DateTimeOffset? CreatedAt, DateTimeOffset? UpdatedAt,
    string FullName, string Designation, string? DecidedByName,
    LeaveBalance? Balance, int? OverAllowance);

/// <summary>
/// FullName is read from and written to the JSON key "name", not "fullName".
/// </summary>
public sealed record StaffChoice(string Id, [property: JsonPropertyName("name")] string FullName, string Designation);

/// <summary>
/// Recent binds to the JSON key "list" and Staff to "picker"; Pending and Kinds keep their own
/// names.
/// </summary>
public sealed record StaffLeaveInbox(
    IReadOnlyList<StaffLeaveInboxRow> Pending,
    [property: JsonPropertyName("list")] PagedList<StaffLeaveInboxRow> Recent,
    IReadOnlyDictionary<string, string> Kinds,
    [property: JsonPropertyName("picker")] IReadOnlyList<StaffChoice> Staff);

/// <summary>
/// Status comes from "state" and Parts from "messages"; Message and Parts may be null.
/// </summary>
public sealed record StaffLeaveDecided(
    [property: JsonPropertyName("state")] string Status, int Marked, int Kept, int OverAllowance,
    string? Message, [property: JsonPropertyName("messages")] IReadOnlyList<ServerMessage>? Parts);
