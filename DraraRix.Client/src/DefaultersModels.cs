/*
 * Records for a defaulters report read from JSON. The report carries its rows inside a paged list
 * under "records" and exposes them through Rows.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Ref is read from the JSON name "ref_".
/// </summary>
public sealed record DefaulterRow(string Name, [property: JsonPropertyName("ref_")] string Ref, IReadOnlyList<string> Students, string Section, int Level, IReadOnlyDictionary<string, decimal> Buckets, decimal Overdue, decimal Advance, decimal Net, int OldestDays, IReadOnlyList<string> Months, string? StudentId);

public sealed record DefaultersReport(string AsOf, bool ByFamily, string Campus, int Count, IReadOnlyDictionary<string, string> Buckets, IReadOnlyDictionary<string, decimal> Totals, [property: JsonPropertyName("records")] PagedList<DefaulterRow> List)
{
    public IReadOnlyList<DefaulterRow> Rows => List.Items;
}
