using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>The result of registering a school: the school, its first campus and the licence activation outcome.</summary>
public sealed record SchoolJoined(string School, string Campus, int Rows,
    string Message, string? Template, IReadOnlyDictionary<string, string>? Args,
    [property: JsonPropertyName("licence_activated")] bool Activated = false, [property: JsonPropertyName("licence_warning")] string? LicenceError = null);

/// <summary>Join form — everything needed to open the school, its first campus and the owner account.</summary>
public sealed record NewSchool(string SchoolName, string CampusName, string City, string Preset,
    string MonthlyTuition, string OwnerName, string Email, string Phone,
    string Password, string PasswordConfirmation);

/// <summary>
/// One row of the support ticket list.
/// </summary>
public sealed record SupportTicket(
    string Id,
    long Number,
    string Subject,
    string Category,
    string Priority,
    string Status,
    string OpenedBy,
    string? Opener,
    DateTimeOffset LastMessageAt,
    DateTimeOffset? ResolvedAt,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt,
    int Messages);
