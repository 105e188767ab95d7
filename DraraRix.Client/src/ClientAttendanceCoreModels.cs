using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace DraraRix.Client;

/* ------------------------------ Staff page ------------------------------ */

/// <summary>
/// Represents a staff attendance mark as returned for the daily attendance screen. A nullable `MarkedBy` is acceptable.
/// </summary>
public sealed record StaffMark(
    string? Id,
    string StaffId,
    string Date,
    string Status,
    string CheckIn,
    string CheckOut,
    string Source,
    string Note,
    string? MarkedBy,
    string LeaveRequestId);

/// <summary>
/// Represents a staff member's attendance row for a single date.
/// </summary>
public sealed record StaffDayRow(
    string Id,
    string EmployeeNo,
    string FullName,
    string Designation,
    string? Department,
    string? Phone,
    StaffMark Mark);

/// <summary>
/// Provides the state for a staff daily attendance screen, including policy, counts, and per-staff statuses.
/// </summary>
public sealed record StaffAttendanceDay(
    string Date,
    IReadOnlyList<StaffDayRow> Staff,
    string Off,
    bool Locked,
    StaffPolicy Policy,
    StaffDayCounts Counts,
    [property: JsonPropertyName("can_edit")] bool CanPolicy,
    IReadOnlyDictionary<string, string> Statuses);

/// <summary>
/// Represents the attendance roster summary for a single date.
/// </summary>
public sealed record StaffDayCounts(int In, int Late, int Absent, int Leave, int Unmarked);
