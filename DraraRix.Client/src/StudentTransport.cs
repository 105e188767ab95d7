namespace DraraRix.Client;

// A student's transport profile: the school bus. TransportStudent rows. Amounts
// travel as decimal. StartsOn is the date the transport fee took effect.
public sealed record ProfileTransport(string Id, string Trip, decimal MonthlyFee, string StartsOn,
    string Route, string VehicleNo, string VehicleKind, string DriverName, string DriverPhone,
    string AttendantName, string Stop, string PickupAt, string DropAt);

// A student's library profile: the books (library extension). LibraryStudent rows
// (loans, with the fine and its status).
public sealed record ProfileBook(string IssuedOn, string DueOn, string ReturnedOn, string Outcome,
    decimal Fine, string FineStatus, int AccessionNo, string Title, string Author);
