/*
 * Immutable records shaping campus notice data: the notice, a listing row with acknowledgement and
 * audience counts, a paged listing with section labels, a new-notice request and one
 * acknowledgement.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>A notice on a campus noticeboard, optionally needing acknowledgement.</summary>
public sealed record Notice(string Id, string CampusId, string Title, string Body,
    string Audience, bool NeedsAck, string? PublishOn, string? ExpiresOn, string Status, string? PostedBy,
    DateTimeOffset? CreatedAt, IReadOnlyList<string> Sections);

/// <summary>A notice row + aggregate reads (ack count vs audience size).</summary>
public sealed record NoticeRow(Notice Notice, string? By, int Acks, int AudienceSize);
public sealed record NoticesPage([property: JsonPropertyName("notices")] PagedList<NoticeRow> List, IReadOnlyList<SectionLabel> Sections)
{
    /// <summary>
    /// Convenience view of the page's rows; ignored by JSON so they aren't written twice.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<NoticeRow> Notices => List.Items;
}

/// <summary>
/// Omitted fields default to a campus-wide audience, no sections, no acknowledgement and no dates.
/// </summary>
public sealed record NewNotice(string Title, string Body, string Audience = "campus",
    IReadOnlyList<string>? SectionIds = null, bool NeedsAck = false, DateOnly? PublishOn = null, DateOnly? ExpiresOn = null);

public sealed record NoticeAck(DateTimeOffset AckedAt, string? Name);
