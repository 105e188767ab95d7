namespace DraraRix.Client;

/// <summary>Dues report — fees due vs. collections.</summary>
public sealed record DuesReport(
    ReportMeta Meta,
    decimal FeesDue,
    decimal Concessions,
    int Charges,
    decimal PaidAgainstPeriodDues,
    double? CollectionRate,
    decimal CollectionRateDenominator,
    decimal OpeningOutstanding,
    decimal ClosingOutstanding,
    IReadOnlyDictionary<string, ReportMetric> Metrics);
