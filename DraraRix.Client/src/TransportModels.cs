/*
 * Immutable records for System.Text.Json describing transport routes, a route listing, and the
 * riders assigned to route stops.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record TransportRoute(
    string Id, string Name, string? VehicleNo, string? VehicleKind, int Capacity,
    string? DriverName, string? DriverPhone, string? DriverCnic, string? AttendantName,
    decimal MonthlyFee, bool IsActive, string DriverPhoneDisplay, int Riders, decimal Fees,
    IReadOnlyList<TransportStop> Stops);

/// <summary>
/// The property attributes bind the JSON keys "data" and "page" to Routes and List; Kinds and Trips
/// keep default names, so their binding depends on the serializer options in use.
/// </summary>
public sealed record TransportRoutes([property: JsonPropertyName("data")] IReadOnlyList<TransportRoute> Routes, [property: JsonPropertyName("page")] PagedList<TransportRoute> List,
    IReadOnlyDictionary<string, string> Kinds, IReadOnlyDictionary<string, string> Trips);

public sealed record TransportRider(
    string Id, string StopId, string Trip, decimal MonthlyFee, string StartsOn,
    string StudentId, string FullName, string? AdmissionNo, string? Section,
    string? GuardianPhone, string? GuardianName, string GuardianPhoneDisplay);
