using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>The network-wide totals row of the campus comparison.</summary>
public sealed record ComparisonNetwork(
    int Students,
    int Admissions,
    decimal Collected,
    decimal Billed,
    decimal Outstanding,
    int Receipts,
    double? CollectionRate,
    decimal PerStudent
);

/// <summary>Campus vs campus: one report over the visible campuses, every campus a column,
/// with the network totals. <c>Freshness</c> maps a campus id to a timestamp.</summary>
public sealed record CampusComparisonReport(
    ReportPeriod Period,
    IReadOnlyList<ComparisonColumn> Campuses,
    ComparisonNetwork Network,
    string Edition,
    IReadOnlyDictionary<string, DateTimeOffset?> Freshness
);

/// <summary>A campus's challans for a period: the paginated challan list, the per-status totals,
/// the amount collected, and how fast people met what they were billed.</summary>
public sealed record ChallansForPeriod(
    ReportPeriod Period,
    string From,
    string To,
    [property: JsonPropertyName("paged")] PagedList<ChallanListItem> List,
    [property: JsonPropertyName("by_state")] IReadOnlyDictionary<string, CountAmount> Totals,
    CountAmount Issued,
    decimal Paid,
    double? AvgDays,
    int OnTime
) {
    /// <summary>The rows on <see cref="List"/>.</summary>
    public IReadOnlyList<ChallanListItem> Rows => this.List.Items;
}

/// <summary>A target exam this subject is assessed in.</summary>
public sealed record SubjectExam(
    string Id,
    string Name,
    string Kind,
    string StartsOn,
    int PublishedVersion
);

/// <summary>A target exam offered as an option for a subject.</summary>
public sealed record SubjectExamOption(string Id, string Name);
