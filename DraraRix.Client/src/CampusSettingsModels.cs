using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

// ════════════════════ settings DTOs (browser-safe — no server packages) ════════════════════

/// <summary>Result of adding calendar holidays: how many were added, plus a translatable message.</summary>
public sealed record HolidaysAdded([property: JsonPropertyName("n")] int Added, string Message, string Template, IReadOnlyDictionary<string, string> Args);

/// <summary>
/// Result of removing calendar holidays: the Id of the removal, how many were removed, and a
/// translatable message built from Template and Args.
/// </summary>
public sealed record HolidaysRemoved(string Id, [property: JsonPropertyName("n")] int Removed, string Message, string Template, IReadOnlyDictionary<string, string> Args);

/// <summary>One campus row.</summary>
public sealed record SettingsCampus(string Id, string Code, string Name, string NameUr, string City,
    string Address, string Phone, string SeriesPrefix, string Ntn, bool IsActive, int Students);

/// <summary>
/// Wraps the campus list in one object.
/// </summary>
public sealed record CampusesPage([property: JsonPropertyName("data")] IReadOnlyList<SettingsCampus> Campuses);

/// <summary>
/// Only Name and Code are required; the optional fields default to null when omitted.
/// </summary>
public sealed record CampusInput(string Name, string Code, string? SeriesPrefix = null,
    string? City = null, string? Address = null, string? Phone = null, string? Ntn = null);
