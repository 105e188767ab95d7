using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// A point-in-time snapshot of a licence's usable edges: campus and device counts, and how many
/// grace and offline days remain. No field is required.
/// </summary>
public sealed partial record LicenceSeats
{
    public int? CampusesUsed { get; init; }
    public int? CampusesMax { get; init; }
    public int? DevicesUsed { get; init; }
    public int? DevicesMax { get; init; }
    public int? DevicesPending { get; init; }
    public int? SeatAvailable { get; init; }
    public int? OutstandingRequests { get; init; }
    public int? GraceDaysLeft { get; init; }
    public int? OfflineDaysLeft { get; init; }
}

/// <summary>The standing of the local clock: its status, whether it is behind, and the latest time seen.</summary>
public sealed record LicenceClock(string? Status, bool Behind, string? MaxSeen);

/// <summary>One dated notice for the banner.</summary>
public sealed record LicenceNotice(string Kind, string? StartsAt, string? EndsAt, string Message);

/// <summary>The single line the admin banner shows: label + detail, paired by severity.</summary>
public sealed partial record LicenceBannerInfo
{
    public string? Severity { get; init; }
    public string? Label { get; init; }
    public string? Detail { get; init; }
    public LicenceSeats? Seats { get; init; }
    public IReadOnlyList<LicenceNotice>? Notices { get; init; }
}

/// <summary>
/// What the client should show about its licence.
/// </summary>
public sealed record LicenceStatus(
    string State,
    bool CanWrite,
    string? Reason = null,
    string? Message = null,
    string? Template = null,
    IReadOnlyDictionary<string, string>? Args = null,
    bool Activated = false, bool IsHost = false, string? School = null, string? Campus = null,
    string? Plan = null, string? Edition = null, string? Status = null,
    IReadOnlyList<string>? Features = null,
    int? DaysLeft = null, string? TrialEndsAt = null, string? PeriodEnd = null, string? GraceEnd = null,
    string? OfflineValidUntil = null, [property: JsonPropertyName("iat")] string? IssuedAt = null,
    int? OfflineDays = null, int? OfflineDaysLeft = null, bool OfflineCode = false,
    string? LastCheckInAt = null, bool LastCheckInOk = false, string? LastError = null,
    string? LastErrorCode = null,
    LicenceSeats? Seats = null, string? Notice = null, LicenceClock? Clock = null, LicenceBannerInfo? Banner = null,
    string? RequestCode = null, [property: JsonPropertyName("link")] string? RequestLink = null,
    [property: JsonPropertyName("machine")] string? DeviceName = null);
