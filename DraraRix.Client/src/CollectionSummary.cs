/*
 * Immutable record groups a collection report's metadata, totals, breakdowns by method, head and
 * cashier, trend, comparison and string-keyed metrics.
 */
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record CollectionSummary(
    ReportMeta Meta,
    CollectionSummaryTotals Totals,
    IReadOnlyList<CollectionMethodLine> ByMethod,
    IReadOnlyList<CollectionHeadLine> ByHead,
    IReadOnlyList<CollectionCashierLine> ByCashier,
    CollectionTrend Trend,
    CollectionComparison Comparison,
    IReadOnlyDictionary<string, ReportMetric> Metrics);
