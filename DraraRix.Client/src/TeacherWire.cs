using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// The server writes the staff member's name as name / name_urdu; PersonId is the signed-in person the
/// leave calls are made for, and TeacherSelf that they are a teacher acting for themselves.
/// </summary>
public sealed record StaffWho(string PersonId, string Id,
    [property: JsonPropertyName("name")] string FullName, string? EmployeeNo = null, string? Designation = null,
    [property: JsonPropertyName("name_urdu")] string? FullNameUr = null, string? Department = null,
    bool TeacherSelf = false)
{
    public string StaffId => Id;
}

public sealed record MyAttendanceToday(StaffWho Staff, StaffMark Mark, string? Off);

public sealed record SelfChecked(string Action, string Time, string Status,
    string Message, string Template,
    IReadOnlyDictionary<string, string> Args);

/// <summary>
/// Values are counts as sent by the server; Left is not recomputed here from Allowance, Used and
/// Waiting.
/// </summary>
public sealed partial record LeaveBalance(int Year, int Allowance, int Used, int Waiting, int Left);

/// <summary>
/// Dates stay strings as received; only the decision and creation times are parsed as offsets, and
/// those stay null until the request is decided or the server supplies them. The other fields are in
/// LeaveClient.cs.
/// </summary>
public sealed partial record MyLeaveRow
{
    /// <summary>Who decided, as the leave screen shows it.</summary>
    public string? DecidedByName { get; init; }
}
