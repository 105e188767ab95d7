using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>Everything needed to fill a register for one entry: the roster,
/// the class/section/subject/room header, the already-marked statuses (empty
/// for a fresh register—the opening sheet's pattern), the date, whether the
/// signed-in teacher owns it, and whether it's locked (past the correction
/// window / closed day—locked rows paint greyed and unselectable).
/// Pure data; unit-testable without UI or network.</summary>
public sealed record RegisterSheet(
    string Kind,                  // "opening" | "daily" | "period"
    AttendanceRegister Register,
    RegisterInfo Info,
    IReadOnlyList<RosterStudent> Students,        // class roster, roll-number order from the API
    IReadOnlyDictionary<string, string> Marks,    // studentId → P/A/L/LV/H for saved rows
    string Date,                                  // yyyy-MM-dd
    bool CanCorrect,                              // submitter, or Timetable Manager
    bool ReadOnly = false);
