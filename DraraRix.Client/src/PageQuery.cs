using System.Globalization;

namespace DraraRix.Client;

/// <summary>
/// Which page of a list to ask for: the server's <c>?page</c>, <c>?per_page</c>, <c>?after</c>,
/// <c>?before</c> and <c>?q</c> (20 a page unless said).
/// </summary>
public sealed record PageQuery(int Page = 1, int PerPage = 20, string? After = null, string? Before = null, string? Q = null)
{
    /// <summary>page=…&amp;per_page=…, then after, before and q only when they hold something.</summary>
    public string ToQueryString()
    {
        var parts = new List<string>();
        Append(parts);
        return string.Join("&", parts);
    }

    /// <summary>Adds this page's parts to a query being built.</summary>
    public void Append(List<string> query)
    {
        query.Add("page=" + Page.ToString(CultureInfo.InvariantCulture));
        query.Add("per_page=" + PerPage.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(After)) query.Add("after=" + Uri.EscapeDataString(After));
        if (!string.IsNullOrEmpty(Before)) query.Add("before=" + Uri.EscapeDataString(Before));
        if (!string.IsNullOrWhiteSpace(Q)) query.Add("q=" + Uri.EscapeDataString(Q.Trim()));
    }
}
