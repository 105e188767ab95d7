// The head of one day on the Staff sheet — the date, its weekday, and whether it is off and why.

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Day and Weekday are display text; Why is the reason given when Off is true.
/// </summary>
public sealed record StaffDayHead(string Day, string Weekday, bool Off, string Why);
