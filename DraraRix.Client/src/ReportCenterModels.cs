using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>A named parameter set over an existing route.</summary>
public sealed record SavedView(string Id, string Name, string Route, string Kind, IReadOnlyDictionary<string, string> Params);

/// <summary>The report center: catalog of families + saved views.</summary>
public sealed record ReportCenter(IReadOnlyList<ReportFamily> Catalog, [property: JsonPropertyName("saved_views")] IReadOnlyList<SavedView> Views);

/// <summary>Result of restoring a saved view.</summary>
public sealed record SavedViewResult(SavedView View, string Message, string Template, IReadOnlyDictionary<string, string> Args);

/// <summary>
/// How current one data source is for one campus; ReportMeta.Freshness holds a list of these, so a
/// report can show several entries. DataCurrentAsOf is kept as a plain string, so nothing here
/// parses or checks it as a date.
/// </summary>
public sealed record ReportFreshness(string Campus, string Source, string DataCurrentAsOf);

/// <summary>Metadata block.</summary>
public sealed record ReportMeta(
    string Title, string Scope, ReportPeriod Period, string Units,
    string GeneratedAt, IReadOnlyDictionary<string, string> Filters,
    IReadOnlyList<ReportFreshness> Freshness);

/// <summary>Period collection totals.</summary>
public sealed record CollectionTotals(decimal Gross, decimal Refunds, decimal Reversals, decimal Net, int Receipts);
