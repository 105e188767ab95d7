/*
 * Immutable display row for one cashier, with every field held as preformatted text.
 */
namespace DraraRix.Desktop.ViewModels;

public sealed record CollectionCashierRow(
    string UserId,
    string Cashier,
    string Entries,
    string Net)
{
    /// <summary>
    /// Rebuilt on each read; a UserId of "u7" gives "cashier:u7", and null gives "cashier:".
    /// </summary>
    public string Drill => "cashier:" + UserId;
}
