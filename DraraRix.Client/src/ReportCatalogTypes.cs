using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

// Shared report-period, metric and catalog/presentation contract types.

/// <summary>Resolved [from, to) window with its optional preset and
/// display label.</summary>
public sealed record ReportPeriod(
    string? Preset,
    string From,
    string To,
    string Label);

/// <summary>Preset entry with its key and display label.</summary>
public sealed record ReportPreset(string Key, string Label);

/// <summary>A resolved period, its previous period where one exists, and
/// the available presets.</summary>
public sealed record ResolvedPeriod(
    [property: JsonPropertyName("current")] ReportPeriod Period,
    ReportPeriod? Previous,
    IReadOnlyList<ReportPreset> Presets);

/// <summary>One published metric definition.</summary>
public sealed record ReportMetric(
    string Name,
    string Definition,
    string Formula,
    string DateBasis,
    string? Denominator,
    string? Exclusions,
    string Source);

/// <summary>Metric definitions keyed by name.</summary>
public sealed record ReportMetrics(
    IReadOnlyDictionary<string, ReportMetric> Metrics);

/// <summary>One report registered in the shared catalog.</summary>
public sealed record CatalogReport(
    string Key,
    string Name,
    string Description,
    string Permission,
    string Route,
    string Endpoint,
    bool Available,
    IReadOnlyList<ReportPreset> Presets);

/// <summary>A named group of reports (e.g. Academics) for grouping the
/// report picker.</summary>
public sealed record ReportFamily(
    string Name,
    IReadOnlyList<CatalogReport> Reports);
