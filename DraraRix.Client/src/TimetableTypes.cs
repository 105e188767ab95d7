using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>One row of today's bell schedule, tailored to the caller.</summary>
/// <param name="Kind"><c>"period"</c> or <c>"break"</c>.</param>
/// <param name="Label">A period's number or a break's name.</param>
/// <param name="PeriodNo">Period number (null for breaks).</param>
/// <param name="Start">HH:mm in the school's timezone.</param>
/// <param name="End">HH:mm in the school's timezone.</param>
/// <param name="EntryId">The caller's base timetable entry (period kind).</param>
/// <param name="Subject">Subject name when subject + class are both known; else null.</param>
/// <param name="SubjectUr">Urdu subject name when subject + class are both known; else null.</param>
/// <param name="Class">Display class name (e.g. "7-A"); null when unknown.</param>
/// <param name="SectionId">The caller's own section id when known; else null.</param>
/// <param name="GroupKey">Stable grouping key when enough context exists; else null.</param>
/// <param name="Teacher">The teacher who actually teaches/covers the period (names resolved).</param>
/// <param name="RegularTeacher">The timetable's regular teacher when Substituted; else null.</param>
/// <param name="Substituted">True when an accepted substitution replaces the regular teacher.</param>
/// <param name="Room">Effective room (override room when set, else resolved base room).</param>
/// <param name="RoomChanged">True when an accepted room change is in effect for this period.</param>
/// <param name="Cancelled">True when an accepted cancellation covers this period.</param>
/// <param name="CoveredByOther">True when someone ELSE is assigned to cover this section in this period (caller's own class is empty).</param>
/// <param name="Covering">True when the CALLER (as a substitute teacher) is covering this period.</param>
public sealed record TimetableItem(string Kind, string Label, int? PeriodNo, string Start, string End,
    string? EntryId, string? Subject, string? SubjectUr, string? Class, string? SectionId, string? GroupKey,
    string? Teacher, string? RegularTeacher, bool Substituted, string? Room, bool RoomChanged,
    bool Cancelled, bool CoveredByOther, bool Covering);

/// <summary>The next school day with timetable slots and the time the first slot starts.</summary>
/// <param name="Date">Local date as YYYY-MM-DD.</param>
/// <param name="Label">"Tomorrow" or a weekday label.</param>
/// <param name="Starts">Time of the first slot (HH:MM).</param>
public sealed record NextSchoolDay(string Date, string? Label, string? Starts);

/// <summary>A classified school day for display: the resolved weekly slot overridden by any calendar event,
/// with the CURRENT slot — what is running right now — highlighted.</summary>
/// <param name="Date">The local date, YYYY-MM-DD.</param>
/// <param name="At">The instant used to resolve the current period.</param>
/// <param name="Status">"active" | "empty" | "holiday" | "event" | "weekend".</param>
/// <param name="Phase">"in_period" (within a period), "between" (up next), or "off" (no bell right now).</param>
/// <param name="Headline">Server-localised status or holiday wording; the client pluralises blocks/periods itself.</param>
/// <param name="HeadlineTemplate">The event's authored headline with {key} placeholders; null when fully server-phrased.</param>
/// <param name="HeadlineArgs">Arguments for HeadlineTemplate, in the same current culture as Headline.</param>
/// <param name="Schedule">The slot actually in force: "normal" or "alternate" (the calendar's A/B override).</param>
/// <param name="Items">Schedule text for the UI: period/break rows, with substitution/room flags.</param>
/// <param name="Current">The row running at <paramref name="At"/>; null when nothing is running.</param>
/// <param name="Next">The next row after <paramref name="At"/>, once Current is over; else null.</param>
/// <param name="NextSchoolDay">When Phase == "off", the future date that does have a timetable; else null.</param>
public sealed record TimetableDay(string Date, string At, string Status, string Phase, string? Headline,
    string? HeadlineTemplate, IReadOnlyDictionary<string, string>? HeadlineArgs, string Schedule,
    IReadOnlyList<TimetableItem> Items, TimetableItem? Current, TimetableItem? Next, NextSchoolDay? NextSchoolDay);
