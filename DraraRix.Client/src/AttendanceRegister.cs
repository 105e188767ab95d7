namespace DraraRix.Client;

/// <summary>The record this client keeps per register event, shared by the
/// daily opening flow and the period flow so both use one shape.</summary>
public sealed record AttendanceRegister(
    string Id,
    string CampusId,
    string SectionId,
    string Date,         // yyyy-MM-dd
    string EntryId,      // = Date for the opening flow; an entries row id for the
                         //   per-period flow.
    string GroupKey,     // shareable-group id captured at entry time; "" for solo rows
    string TakenBy,
    string Status,       // draft → submitted; corrected when a later submit amends it
    System.DateTimeOffset? SubmittedAt);

/// <summary>Identity of the attendance entry being registered—display header
/// data the generic register sheet shows without a per-source shape.</summary>
public sealed record RegisterInfo(
    string Subject,
    string ClassName,
    string SectionName,
    string GroupKey,     // "" for a solo section
    int? PeriodNo,       // null for the opening flow; the period label otherwise
    string Room);        // "" when the slot has no room
