using System.Net.Http.Json;

namespace DraraRix.Client;

/// <summary>The publicly-safe bits of a line — kind + amount, never the account head.</summary>
public sealed record RecentReceipt(string Id, string ReceiptNo, string Kind,
    string Method, decimal Amount, string PostingDate, DateTimeOffset PostedAt);

/// <summary>Challans + recent receipts behind the household card.</summary>
public sealed record AccountExtras(IReadOnlyList<ChallanSummary> Challans,
    [property: System.Text.Json.Serialization.JsonPropertyName("recent")] IReadOnlyList<RecentReceipt> RecentReceipts);

/// <summary>One non-cash method's net over a drawer's window.</summary>
public sealed record NonCashLine(string Method, decimal Net, int Entries);

/// <summary>
/// One till position.
/// </summary>
public sealed record Drawer(string Id, string Status, string Cashier, DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt, decimal OpeningFloat, int CashReceipts, decimal CashIn,
    int CashRefunds, decimal CashOut, decimal Expected, decimal? Counted, decimal? Difference,
    string? HandedOverTo, string? Notes, IReadOnlyList<NonCashLine> NonCash);
