using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>Request body for <c>POST /v1/outpass</c>.</summary>
public sealed record HostelOutpassInput(
    string StudentId,
    string Reason,
    string DueBackAt,
    string? GuardianId = null,
    string? TakenBy = null,
    string? TakenByCnic = null,
    string? OutAt = null);

/// <summary>Unauthenticated <c>GET /v1/campus/hello</c> — what a desktop app needs before it can sign a
/// user in: whether this PC is already paired, and which build of DraraRix it is talking to.</summary>
public sealed record CampusHello(
    [property: JsonPropertyName("app")] string Product,
    [property: JsonPropertyName("kind")] string Role,
    string ApiVersion,
    string MinClient,
    [property: JsonPropertyName("host")] string HostName,
    string Database,
    [property: JsonPropertyName("time")] string ServerTime,
    bool NeedsSetup = false,
    [property: JsonPropertyName("server_version")] string? Version = null,
    [property: JsonPropertyName("school_name")] string? School = null,
    string? Campus = null,
    [property: JsonPropertyName("cloud_mirror")] bool OwnerComputer = false);

/// <summary>Body of a successful <c>/v1/auth/login</c>, <c>/v1/campus/login</c> or <c>/v1/auth/search-login</c>.</summary>
public sealed record TokenIssued(string Token, string TokenId, string ExpiresAt, string Kind)
{
    /// <summary>setup/school names the kind <c>token_kind</c>.</summary>
    [JsonPropertyName("token_kind")] public string? TokenKind { get => Kind; init => Kind ??= value!; }
}

/// <summary>Body of <c>GET /v1/me</c> — the signed-in user, their school, the campus they are standing at,
/// what they may do, and which edition this desktop is installed as.</summary>
public sealed record Me(
    MeUser User,
    [property: JsonPropertyName("tenant")] School School,
    Campus Campus,
    IReadOnlyList<string> Permissions,
    [property: JsonPropertyName("edition_mode")] string Edition,
    IReadOnlyList<string>? HiddenScreens = null);

/// <summary>Body of <c>POST /v1/auth/handoff</c>: a one-shot link that signs a browser in as you without
/// your password ever reaching the browser.</summary>
public sealed record Handoff(string Url, int ExpiresIn);
