namespace DraraRix.Client;

/// <summary>A route's writable shape, sent when a route is created or updated. MonthlyFee is kept as
/// the typed string; a new route is active unless stated otherwise.</summary>
public sealed record TransportRouteInput(
    string Name,
    int Capacity,
    string MonthlyFee,
    string VehicleKind = "van",
    string VehicleNo = null,
    string DriverName = null,
    string DriverPhone = null,
    string DriverCnic = null,
    string AttendantName = null,
    bool IsActive = true);

/// <summary>A stop's writable shape: its id and name, with optional pickup and drop times and fee.</summary>
public sealed record TransportStopInput(string Id, string Name, string PickupAt = null, string DropAt = null, string MonthlyFee = null);
