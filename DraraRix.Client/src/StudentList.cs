/*
 * Bundles one page of student rows with a fee flag, section options and named counts.
 */
namespace DraraRix.Client;

public sealed record StudentList(
    PagedList<StudentListRow> List,
    bool CanFees,
    IReadOnlyList<SectionOption> Sections,
    IReadOnlyDictionary<string, int> Counts)
{
    /// <summary>
    /// Forwards to the wrapped page.
    /// </summary>
    public int Total => List.Total;
    public IReadOnlyList<StudentListRow> Rows => List.Items;
}
