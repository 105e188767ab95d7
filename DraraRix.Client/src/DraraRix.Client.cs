/*
 * Immutable records that carry licence, pairing and menu replies as JSON payloads. Where a C#
 * property name differs from the wire name, a property-targeted JsonPropertyName maps it, so
 * renaming the property leaves serialization unchanged.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record LicenceRequest(string RequestCode, string Link, [property: JsonPropertyName("qr_rows")] IReadOnlyList<string> Qr);
public sealed record LicenceActivated(string School, string Notice, [property: JsonPropertyName("licence")] LicenceStatus Status);
public sealed record LicenceUpdated([property: JsonPropertyName("licence")] LicenceStatus Status);
public sealed record LicenceChecked(string Outcome, string Message, [property: JsonPropertyName("licence")] LicenceStatus Status);

public sealed record PairingCode(string Code, string ExpiresAt, [property: JsonPropertyName("lifetime_minutes")] int Minutes);
/// <summary>
/// Added is bound to the wire field paired, not added.
/// </summary>
public sealed record CounterPaired([property: JsonPropertyName("paired")] bool Added, string Message, string Template);
public sealed record MenuReply(MenuLayout Layout);
