/*
 * Sealed records hold family notices, notice acknowledgements, leave request rows and leave
 * application results, comparing by value; calendar dates stay strings, while acknowledgement,
 * decision and creation times are nullable offsets that callers must check before use.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DraraRix.Client;

public sealed record FamilyNotice(
    string Id,
    string Title,
    string Body,
    bool NeedsAck,
    string PublishOn,
    string ExpiresOn,
    DateTimeOffset? AckedAt);

/// <summary>
/// Args is a read-only string map kept next to Template and Message.
/// </summary>
public sealed record NoticeAcknowledged(
    string NoticeId,
    string StudentId,
    bool Acknowledged,
    bool FirstTime,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

public sealed record LeaveRequestRow(
    string Id,
    string CampusId,
    string StudentId,
    string RequestedBy,
    string FromDate,
    string ToDate,
    string Reason,
    string Status,
    string DecidedBy,
    DateTimeOffset? DecidedAt,
    string DecisionNote,
    DateTimeOffset? CreatedAt);

public sealed record LeaveApplied(
    string Id,
    string Status,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);
