using DraraRix.Core.Data;
using Microsoft.AspNetCore.Http;
namespace DraraRix.Server.Api;

/// <summary>The `?page`, `?per_page`, `?after`, `?before` and `?q` every index endpoint takes.</summary>
public static class ListQuery
{
    /// <summary>The page, read leniently — a bad number means the first one, like every other edge's.</summary>
    public static PageRequest PageRequest(this HttpRequest request)
    {
        var q = request.Query;
        // A missing or non-numeric page becomes 1, and Normalized() is left to clamp out-of-range
        // values such as 0 or negatives.
        var page = int.TryParse((string?)q["page"], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 1;
        // Per-page falls back to 20 the same way; any upper bound comes from Normalized().
        var per = int.TryParse((string?)q["per_page"], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 20;
        return new PageRequest(page, per, Text(q["after"]), Text(q["before"])).Normalized();
    }

    /// <summary>The raw `?q`, trimmed, or <c>null</c> when blank.</summary>
    public static string? Search(this HttpRequest request) => Text(request.Query["q"]);

    /// <summary>
    /// Blank or whitespace-only values become null so callers test one case instead of two.
    /// </summary>
    private static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
