/*
 * Immutable positional records holding result data, several pairing a Message with a Template and
 * an Args dictionary of string values; StopsSaved carries a System.Text.Json naming attribute.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record ServiceSaved(
    string Id,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

/// <summary>
/// The property: target puts JsonPropertyName on the generated Page property, so JSON names it data
/// instead of Page.
/// </summary>
public sealed record StopsSaved(
    int Saved,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args,
    [property: JsonPropertyName("data")] TransportRoutePage Page);

public sealed record TransportEnded(
    string Id,
    string LastDay,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

public sealed record DriverListPrinted(
    FrozenDocument Document);

public sealed record StudentTransport(
    string Id,
    string Trip,
    decimal MonthlyFee,
    string StartsOn,
    string Route,
    string VehicleNo,
    string VehicleKind,
    string DriverName,
    string DriverPhone,
    string AttendantName,
    string Stop,
    string PickupAt,
    string DropAt);
