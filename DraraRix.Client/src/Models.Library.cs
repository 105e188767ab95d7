/*
 * Immutable records for library book data, with JSON property names overriding some member names
 * so the catalogue page, search text and accession numbers bind under "page", "search" and
 * "accessions".
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record LibraryBook(
    string Id,
    string Title,
    string Author,
    string Publisher,
    string Isbn,
    string Category,
    string Language,
    string Shelf,
    decimal Price,
    int Total,
    int Available,
    IReadOnlyList<int> Range);

public sealed record LibraryCatalogue(
    [property: JsonPropertyName("page")] PagedList<LibraryBook> List,
    IReadOnlyList<string> Categories,
    IReadOnlyDictionary<string, string> Languages,
    [property: JsonPropertyName("search")] string? Q,
    string? Category)
{
    /// <summary>
    /// Exposes the page's items directly, so callers need not go through List.
    /// </summary>
    public IReadOnlyList<LibraryBook> Books => List.Items;
}

/// <summary>
/// Every field except Copies defaults to null; Copies defaults to 1, and Price is held as text
/// rather than as a decimal.
/// </summary>
public sealed record LibraryNewBook(
    string? Title = null,
    int Copies = 1,
    string? BookId = null,
    string? Author = null,
    string? Publisher = null,
    string? Isbn = null,
    string? Category = null,
    string? Language = null,
    string? Shelf = null,
    string? Price = null);

public sealed record BooksAdded(
    [property: JsonPropertyName("accessions")] IReadOnlyList<int> AccessionNumbers,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);
