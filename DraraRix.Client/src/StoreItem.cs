/*
 * Immutable record of one store item's sale and cost prices, stock on hand and reorder level,
 * compared by value.
 */
namespace DraraRix.Client;

public sealed record StoreItem(
    string Id,
    string Code,
    string Name,
    string Category,
    string Unit,
    decimal SalePrice,
    decimal CostPrice,
    int ReorderLevel,
    int OnHand,
    bool IsActive,
    bool Low);
