/*
 * Immutable positional records describe a collections report: overall totals, per-method, per-head
 * and per-cashier breakdowns, a bucketed net trend, and a comparison against another period.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record CollectionSummaryTotals(decimal Gross, decimal Refunds, decimal Reversals, decimal Net,
    int Receipts, decimal DepositsReceived, decimal IncomeNet);

public sealed record CollectionMethodLine(string Method, string Label, decimal Gross, decimal Returned, decimal Net, int Receipts);

public sealed record CollectionHeadLine(string Head, string Kind, decimal Amount);

public sealed record CollectionCashierLine(string Cashier, string UserId, decimal Net, int Entries);

public sealed record CollectionTrendPoint(string Bucket, decimal Net);

/// <summary>
/// Points is a read-only list, so consumers cannot add or remove trend points through this record.
/// </summary>
public sealed record CollectionTrend(string Unit, IReadOnlyList<CollectionTrendPoint> Points);

public sealed record CollectionComparison(ReportPeriod Period, CollectionTotals Totals, string Note);
