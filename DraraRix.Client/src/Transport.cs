using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>A student as the route page lists them: id, full name, admission number and section.</summary>
public sealed record TransportWalker(string Id, string FullName, string AdmissionNo, string Section);

/// <summary>Everything the transport page shows for one route: the route itself, its stops, its riders
/// grouped by stop, one page of riders, the total rider count and fee sum, rider kinds, trip flags,
/// the search text that produced <c>Walkers</c>, and those matching students.</summary>
public sealed record TransportRoutePage(
    TransportRoute Route,
    IReadOnlyList<TransportStop> Stops,
    IReadOnlyDictionary<string, IReadOnlyList<TransportRider>> Riders,
    [property: JsonPropertyName("walkers")] PagedList<TransportRider> List,
    int Count,
    decimal Fees,
    IReadOnlyDictionary<string, string> Kinds,
    IReadOnlyDictionary<string, string> Trips,
    string Q,
    [property: JsonPropertyName("candidates")] IReadOnlyList<TransportWalker> Walkers);
