using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace DraraRix.Client;

/// <summary>
/// Shared shape of every list response's page: totals, the page position and the cursors
/// of its first and last rows.
/// </summary>
public interface IPageInfo
{
    int Total { get; }
    int Page { get; }
    int PerPage { get; }
    int Pages { get; }
    bool TotalEstimated { get; }
    /// <summary>
    /// Both cursors are nullable, so callers must handle null before using either one to fetch
    /// another page.
    /// </summary>
    string? FirstCursor { get; }
    string? LastCursor { get; }
}
