using System.Collections.Generic;

namespace DraraRix.Client;

/// <param name="Pending">Undecided requests, never paginated.</param>
/// <param name="Decided">A page of the approved / rejected backlog.</param>
public sealed record StudentLeavePage(
    IReadOnlyList<StudentLeaveRow> Pending,
    PagedList<StudentLeaveRow> Decided)
{
    /// <summary>Every row, pending first.</summary>
    public IReadOnlyList<StudentLeaveRow> Rows =>
        [.. Pending, .. Decided.Items];
}
