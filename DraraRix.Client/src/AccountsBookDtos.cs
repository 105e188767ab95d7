using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>One chronological line: in/out move the balance like a bank account.</summary>
public sealed record BookLine(string Date, int Order, string No, string Id, string What, string Detail,
    decimal? In, decimal? Out, decimal Balance);

/// <summary>A book with an Opening balance line, In/Out totals and a Closing (the business ledger).</summary>
public sealed record AccountsBook(string Book, decimal Opening, IReadOnlyList<BookLine> Lines,
    decimal In, decimal Out, decimal Closing, bool HasOpening);

/// <summary>
/// One page of a book for a From–To range. CanRecord is passed through as given. List is optional
/// and defaults to null, so the full lines always sit in Data and the paged view may be absent.
/// </summary>
public sealed record AccountsBookPage([property: JsonPropertyName("account")] AccountsBook Data, string From, string To,
    [property: JsonPropertyName("can_print")] bool CanRecord, [property: JsonPropertyName("lines")] PagedList<BookLine>? List = null);

/// <summary>
/// An income statement for a From–To range. Multi is carried beside the statement and has no effect
/// inside this record.
/// </summary>
public sealed record StatementPage(IncomeStatement Statement, string From, string To,
    [property: JsonPropertyName("consolidated")] bool Multi);

/// <summary>A campus as the billing landscape sees it.</summary>
public sealed record CampusRef(string Id, string Name, string Code);

/// <summary>One line of the holding-company statement: per-campus amounts and the consolidated total.</summary>
public sealed record ConsolidatedLine(string Name, IReadOnlyDictionary<string, decimal> By, decimal Total);
