/*
 * Immutable records for a timetable editor: what a section needs placed, the data for one editing
 * page, and the result of checking a timetable version, with its clashes by weekday and period,
 * its impact, and whether it can be published.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;
public sealed record PlacementNeed(string SubjectId,string TeacherId,int PerWeek,string? RoomId=null);
/// <summary>
/// Editable takes its value from the JSON property can_edit.
/// </summary>
public sealed record TimetableEditorPage(TimetableVersion Timetable,SectionLabel Section,IReadOnlyList<SectionLabel> Sections,TimetableGrid Grid,IReadOnlyList<Choice> Subjects,IReadOnlyList<Choice> Teachers,IReadOnlyList<Choice> Rooms,IReadOnlyList<string> Groups,[property: JsonPropertyName("can_edit")] bool Editable);
public sealed record TimetableClash(string Type,int Weekday,int PeriodNo,string Message);
/// <summary>
/// CurrentVersion is nullable, so an impact can be reported with no version number.
/// </summary>
public sealed record TimetableImpact(int? CurrentVersion,int Changed,int Removed,IReadOnlyList<string> Teachers,IReadOnlyList<string> Sections,int Students);
public sealed record TimetableCheck(TimetableVersion Timetable,IReadOnlyList<TimetableClash> Clashes,TimetableImpact Impact,bool CanPublish);
