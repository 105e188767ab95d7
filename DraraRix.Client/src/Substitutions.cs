/*
 * Immutable records for one dated page of substitution entries, free-teacher lists, and room and
 * teacher choices, plus the result of saving one entry.
 */
namespace DraraRix.Client;

/// <summary>
/// Cancelled is nullable, so it holds three states rather than a plain true or false.
/// </summary>
public sealed record SubstitutionEntry(
    string Id, int PeriodNo,
    string TeacherId, string Teacher,
    string Subject, string Section, string Room,
    bool? Cancelled,
    string? Substitute, string? SubstituteId,
    string? NewRoom, string? NewRoomId,
    string? Reason);

public sealed record FreeTeacher(string Id, string Name);

public sealed record SubstitutionsPage(
    string Date,
    IReadOnlyList<SubstitutionEntry> Entries,
    IReadOnlyDictionary<string, IReadOnlyList<FreeTeacher>> Free,
    IReadOnlyList<Choice> Rooms,
    IReadOnlyList<Choice> Teachers,
    string? Teacher);

/// <summary>
/// Message, Template and Args may each be null.
/// </summary>
public sealed record SubstitutionSaved(
    string EntryId,
    string Date,
    string Action,
    string? Message,
    string? Template,
    IReadOnlyDictionary<string, string>? Args);
