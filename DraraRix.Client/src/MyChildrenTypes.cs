using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>
/// Attendance marks for a child: each day's status
/// plus an at-a-glance summary of counts and a rate.
/// </summary>
public sealed record ChildAttendance(
    IReadOnlyList<ChildAttendanceDay> Recent,
    IReadOnlyDictionary<string, int> Counts,
    double? Rate);

/// <summary>
/// One day's mark; Date and Status are kept as the raw strings, with no parsing or validation done
/// here.
/// </summary>
public sealed record ChildAttendanceDay(string Date, string Status);

/// <summary>A single row of the school's session list.</summary>
public sealed record AcademicSession(string Id, string Name, string StartsOn, string EndsOn, bool IsCurrent);

/// <summary>The session a promotion would hand the students to — <see cref="Exists"/> tells whether it exists yet.</summary>
public sealed record NextSession(string Id, string Name, string StartsOn, string EndsOn, bool Exists);

/// <summary>
/// LevelOrder ranks classes so a promotion can find the next level up.
/// </summary>
public sealed record ClassRef(string Id, string Name, int LevelOrder);

/// <summary>
/// Repeats ClassName and LevelOrder from the class, so a section can be ordered without a separate
/// class lookup.
/// </summary>
public sealed record PromotionSection(string Id, string Name, string ClassId, string Shift, string Medium, string ClassName, int LevelOrder);

/// <summary>
/// One of a student's recorded exam results.
/// </summary>
public sealed record PromotionResult(string Exam, double? Percentage, string Result);
