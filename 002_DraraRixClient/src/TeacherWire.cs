using System;
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record StaffWho(string Id, string EmployeeNo, string FullName,
    string? FullNameUr, string? Designation, string? Department);

public sealed record MyAttendanceToday(StaffWho Staff, StaffMark Mark, string? Off);

public sealed record SelfChecked(string Action, string Time, string Status,
    string Message, string Template,
    IReadOnlyDictionary<string, string> Args);

/// <summary>
/// Values are counts as sent by the server; Left is not recomputed here from Allowance, Used and
/// Waiting.
/// </summary>
public sealed record LeaveBalance(int Year, int Allowance, int Used, int Waiting, int Left);

/// <summary>
/// Dates stay strings as received; only the decision and creation times are parsed as offsets, and
/// those stay null until the request is decided or the server supplies them.
/// </summary>
public sealed record MyLeaveRow(string Id, string FromDate, string ToDate,
    string Kind, int Days, string Reason, string Status,
    DateTimeOffset? DecidedAt, string? DecisionNote, string? DecidedByName,
    DateTimeOffset? CreatedAt);
