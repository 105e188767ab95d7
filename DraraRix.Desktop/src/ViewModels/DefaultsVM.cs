/*
 * Wraps a defaulter row and its aged buckets as display strings and flags; each bucket shows a
 * zero amount as a dash and marks old nonzero amounts as red.
 */
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed class DefaulterItem
{
    public DefaulterRow Row { get; }
    public string Name => Row.Name;
    public string Sub => (Row.Ref is { Length: > 0 } ? Row.Ref + " · " : "") + L.T("oldest :n days", ("n", Row.OldestDays));
    /// <summary>
    /// When grouping by family, student names come before the section, so students A and B in 5-B
    /// give "A, B · 5-B".
    /// </summary>
    public string ClassText => byFamily ? string.Join(", ", Row.Students) + " · " + Row.Section : Row.Section;
    /// <summary>
    /// Months that parse as invariant "MMM yyyy" are re-rendered in L.Instance.Culture; others pass
    /// through unchanged, and an empty list shows a dash.
    /// </summary>
    public string Months => Row.Months.Count > 0
        ? string.Join(", ", Row.Months.Select(m =>
            DateTime.TryParseExact(m, "MMM yyyy", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("MMM yyyy", L.Instance.Culture) : m))
        : "—";
    public IReadOnlyList<DefaulterBucket> Buckets { get; }
    public decimal Overdue => Row.Overdue; public decimal Advance => Row.Advance;
    /// <summary>
    /// Opening is offered only when the row has a student id.
    /// </summary>
    public string? StudentId => Row.StudentId; public bool CanOpen => Row.StudentId != null;

    public DefaulterItem(DefaulterRow r, IReadOnlyList<DefaulterBucket> buckets, bool byFamily)
    { Row = r; Buckets = buckets; this.byFamily = byFamily; }
    private readonly bool byFamily;
}

public sealed record DefaulterBucket(string Label, decimal Amount, bool Old)
{
    public string Head => L.Instance.Get(Label).ToUpperInvariant();
    public string Figure => Pkr.Format(Amount);
    public string Cell => Amount == 0 ? "—" : Pkr.Format(Amount);
    public bool Red => Old && Amount != 0;
}
