using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>One message on a ticket's thread.</summary>
public sealed record SupportMessage(string Id, string AuthorKind, string AuthorId, string Author, string Body, bool HasAttachment, DateTimeOffset CreatedAt);

/// <summary>A help category offered in the portal's "new ticket" form.</summary>
public sealed record SupportCategory([property: JsonPropertyName("v")] string Key, [property: JsonPropertyName("l")] string Label);

/// <summary>The school's official contact channels — where a student goes when a ticket isn't
/// enough. Every value is optional.</summary>
public sealed record SupportContact(string? Phone, string? PhoneLink, string? Whatsapp, string? WhatsappLink, string? Email, string? OfficeHours);

/// <summary>One of the school's published announcements, with an optional link and an optional
/// end of its active window.</summary>
public sealed record Announcement(string Id, string Title, string Body, string? Level, string? LinkUrl, string? LinkLabel, DateTimeOffset StartsAt, DateTimeOffset? EndsAt);

/// <summary>Support-module landing page payload — the student's own tickets plus what the
/// portal renders alongside them: the help categories the new-ticket form offers, the
/// school's contact channels, and the live announcements.</summary>
public sealed record SupportPage([property: JsonPropertyName("tickets")] PagedList<SupportTicket> List, IReadOnlyList<SupportCategory> Categories, SupportContact Contact, [property: JsonPropertyName("operator_view")] bool SeesAll, IReadOnlyList<Announcement> Announcements)
{
    /// <summary>
    /// Shortcut to the current page's items only, not every ticket the student has; paging state
    /// stays on List. Reads List.Items on each access, so it reflects whatever List holds and
    /// assumes List is not null.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<SupportTicket> Tickets => List.Items;
}
