/*
 * Immutable row of three text fields (Name, Definition, Detail), compared by value.
 */
namespace DraraRix.Desktop.ViewModels;

public sealed record ReportMetricLine(
    string Name,
    string Definition,
    string Detail);
