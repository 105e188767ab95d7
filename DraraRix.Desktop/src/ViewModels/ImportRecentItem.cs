/*
 * Shapes an import record for display: the creation time at a fixed five-hour offset with the row
 * total, and a badge giving the imported count when the status is "completed", otherwise a
 * not-imported notice.
 */
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed record ImportRecentItem(ImportRecent I)
{
    public string Id => I.Id;
    public string Filename => I.Filename;
    public string Meta => (I.CreatedAt is { } d ? d.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM yyyy hh:mm tt", L.Instance.Culture) : null) + " · " + L.T(":n rows", ("n", I.Summary.Total));
    public bool Completed => I.Status == "completed";
    public string BadgeText => Completed ? L.T(":n imported", ("n", I.Summary.Result?.Imported ?? 0)) : L.Instance.Get("Previewed · not imported");
}
