/*
 * Immutable records hold timetable data: versions with status, shift and publication details, an
 * overview pairing versions and section labels with edit and publish flags and the current draft
 * and published versions, a draft-creation result, and grid periods.
 */
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record TimetableVersion(
    string Id,
    int Version,
    string Status,
    string Shift,
    string? EffectiveFrom,
    System.DateTimeOffset? PublishedAt,
    string? PublishedBy,
    string? PublishedByName,
    string? Notes,
    int Entries);

public sealed record TimetableOverview(
    IReadOnlyList<TimetableVersion> Versions,
    IReadOnlyList<SectionLabel> Sections,
    bool CanEdit,
    bool CanPublish,
    TimetableVersion? Draft,
    TimetableVersion? Published);

public sealed record DraftCreated(
    string? Id,
    string? SectionId,
    string Message,
    string? Template,
    IReadOnlyDictionary<string, string>? Args);

public sealed record GridPeriod(int No, string Label, string Start, string End);
