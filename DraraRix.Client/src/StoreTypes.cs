/*
 * Immutable records carry store stock movements, totals and one page of store data, and StorePage
 * binds several JSON keys to properties with other names while exposing the paged list's lines
 * directly.
 */
using System.Text.Json.Serialization;
namespace DraraRix.Client;

public sealed record StoreMove(string Id, string ItemId, string Kind, int Qty, decimal UnitPrice,
    string? StudentId, string? SaleId, string? Reference, DateTimeOffset CreatedAt,
    string Name, string? Code, string Unit, decimal SalePrice, string? Student,
    string? AdmissionNo, string? By);

public sealed record StoreSummary(decimal StockValue, decimal SaleValue, decimal SoldMonth,
    int Low, int Items);

/// <summary>
/// The attributes map JSON keys such as "can_sell" onto CanRecord and "items" onto List, so these
/// C# names can change without altering the JSON they bind to.
/// </summary>
public sealed record StorePage([property: JsonPropertyName("items")] PagedList<StoreItem> List, [property: JsonPropertyName("available")] IReadOnlyList<StoreItem> Sellable,
    StoreSummary Summary, IReadOnlyList<StoreMove> Moves,
    IReadOnlyDictionary<string, string> Categories, [property: JsonPropertyName("search")] string Q, [property: JsonPropertyName("can_sell")] bool CanRecord)
{
    /// <summary>The current page of lines as a flat list.</summary>
    [JsonIgnore] public IReadOnlyList<StoreItem> Items => List.Items;
}
