using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>One employee, projected to the columns the register and roster need.</summary>
public sealed record StaffRef(string Id, string EmployeeNo, string FullName,
    string? Designation, string Department, string? Phone);

/// <summary>
/// One person's month: counts per marking code, working and unmarked days,
/// unpaid days, the reasons behind them and the leave still left.
/// </summary>
public sealed record StaffPersonMonth(IReadOnlyDictionary<string, int> Counts,
    int Working, int Unmarked, string? Unpaid,
    IReadOnlyList<string> Why, int LeaveLeft);

/// <summary>
/// The whole month: the grid of marks and the per-person summary, with the
/// days off, the policy, the lock state, the staff list and the code labels.
/// </summary>
public sealed record StaffAttendanceMonth(string Month, [property: JsonPropertyName("days")] int DaysInMonth,
    IReadOnlyDictionary<string, string> Off,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Grid,
    IReadOnlyDictionary<string, StaffPersonMonth> Summary,
    StaffPolicy? Policy, bool Locked,
    IReadOnlyList<StaffRef> Staff, IReadOnlyDictionary<string, string>? Codes);

/// <summary>
/// One day's mark for one person: a marking code, optional check-in and check-out times and a note,
/// all of which default to null when only the code is given.
/// </summary>
public sealed record StaffMarkInput(string Status, string? CheckIn = null,
    string? CheckOut = null, string? Note = null);

/// <summary>
/// Outcome of saving marks: how many changed, plus an optional message, or a template with named
/// arguments to fill into it.
/// </summary>
public sealed record StaffMarksSaved(int Changed, string? Message, string? Template,
    IReadOnlyDictionary<string, string>? Args);
