namespace DraraRix.Client;

// The consolidated income & expenditure: every line and total split by campus,
// with the overall figure beside it.
public sealed record ConsolidatedPage(ConsolidatedStatement Consolidated, string? From, string? To);
/// <summary>
/// Each column's By is keyed by campus string, so readers should iterate Campuses for column order
/// rather than dictionary order. Total sits beside By and is not recomputed here.
/// </summary>
public sealed record ConsolidatedStatement(
    IReadOnlyList<CampusRef> Campuses,
    IReadOnlyList<ConsolidatedLine> Fees,
    IReadOnlyList<ConsolidatedLine> Other,
    IReadOnlyList<ConsolidatedLine> Expenses,
    ConsolidatedColumn FeeTotal,
    ConsolidatedColumn OtherTotal,
    ConsolidatedColumn Income,
    ConsolidatedColumn ExpenseTotal,
    ConsolidatedColumn Surplus,
    ConsolidatedColumn DepositsHeld);
/// <summary>
/// By holds the per-campus figures and Total the overall figure, both as decimal.
/// </summary>
public sealed record ConsolidatedColumn(IReadOnlyDictionary<string, decimal> By, decimal Total);

// A fixed asset on the ledger — what it cost, how it depreciates, and its disposal.
public sealed record FixedAsset(
    string Id, string? VoucherId, string? SaleVoucherId, string? Code, string Name, string? Category, string? Location, string? Supplier, string BoughtOn,
    decimal Cost, decimal Residual, string Method, decimal Rate, string Status, string? DisposedOn, decimal? DisposalAmount, string? DisposalNote);
