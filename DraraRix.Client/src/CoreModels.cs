/*
 * Immutable records hold payment-gateway status, document kinds with their options, and school
 * branding, grouped into two page records that nest lists of the smaller ones.
 */
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record GatewayStatus(
    string Provider,
    string Label,
    bool Enabled,
    string? Mode,
    string? MerchantId,
    DateTimeOffset? UpdatedAt);

/// <summary>
/// The attributes pin the JSON names, so "read_only" fills ManagedInCloud and "note" fills Message;
/// renaming a property keeps the wire format, but changing an attribute string stops that field
/// binding.
/// </summary>
public sealed record OnlineGatewaysPage(
    [property: JsonPropertyName("data")] IReadOnlyList<GatewayStatus> Gateways,
    [property: JsonPropertyName("read_only")] bool ManagedInCloud,
    [property: JsonPropertyName("note")] string Message);

public sealed record DocumentOption(string Key, string Label);

public sealed record DocumentKindInfo(
    string Kind,
    string Name,
    string? Icon,
    IReadOnlyList<DocumentOption> Options);

public sealed record SchoolBranding(
    string? SchoolName,
    string? SchoolNameUr,
    string? CampusName,
    string? CampusAddress,
    string? CampusPhone,
    string? PrimaryColor,
    string? LogoDataUri,
    string? LogoSha256);

public sealed record DocumentsPage(
    IReadOnlyList<DocumentKindInfo> Kinds,
    SchoolBranding Branding);
