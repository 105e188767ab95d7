/*
 * Immutable records hold one page of collection entries with report metadata, a decimal sum and a
 * count.
 */
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record CollectionEntry(
    string Id,
    string ReceiptNo,
    string Kind,
    string Method,
    string MethodLabel,
    decimal Amount,
    decimal SignedAmount,
    string PostingDate,
    string PostedAt,
    string Student,
    string AdmissionNo,
    string Cashier,
    string Reference,
    string OriginalReceipt,
    string Reason);

public sealed record CollectionEntries(
    ReportMeta Meta,
    PagedList<CollectionEntry> List,
    decimal Sum,
    int Count)
{
    /// <summary>
    /// Shortcut to the current page's items; it reads List on each access.
    /// </summary>
    public IReadOnlyList<CollectionEntry> Rows => List.Items;
}
