namespace DraraRix.Desktop.ViewModels;

/// <summary>One method line inside a collection head: the method, its label, receipts, collected, returned and net;
/// <see cref="Drill"/> names the method filter for the entries list.</summary>
public sealed record CollectionMethodRow(
    string Method,
    string Label,
    string Receipts,
    string Gross,
    string Returned,
    string Net)
{
    /// <summary>
    /// The "method:" prefix marks this as a method filter when the entries list is opened from this
    /// row.
    /// </summary>
    public string Drill => "method:" + Method;
}

/// <summary>One collection head: the head name, its fee type and display text, and the signed net.</summary>
public sealed record CollectionHeadRow(string Head, string Kind, string KindText, string Net)
{
}
