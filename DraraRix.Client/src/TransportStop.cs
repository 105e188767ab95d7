namespace DraraRix.Client;
/// <summary>One boarding and drop-off point on a route.</summary>
/// <param name="MonthlyFee">The fare at this stop, when it differs from the route.</param>
public sealed record TransportStop(
    string Id, string RouteId, string Name,
    int Sequence,
    string PickupAt, string DropAt,
    decimal? MonthlyFee);
