namespace DraraRix.Client;

public sealed record CountAmount(int N, decimal Amount)
{
    /// <summary>The bank pages send the count as "count", the challan totals as "n".</summary>
    public int Count { init => N = value; }
}

/// <summary>
/// AvgDays is nullable, so a report without paid challans can carry no average.
/// </summary>
public sealed record ChallansReport(
    string From, string To, PagedList<ChallanListItem> List,
    IReadOnlyDictionary<string, CountAmount> Totals,
    CountAmount Issued, decimal Paid,
    double? AvgDays, int OnTime)
{
    /// <summary>
    /// Shortcut to the current page's items only; totals and counts on this record are reported
    /// separately and are not derived from these rows.
    /// </summary>
    public IReadOnlyList<ChallanListItem> Rows => List.Items;
}
