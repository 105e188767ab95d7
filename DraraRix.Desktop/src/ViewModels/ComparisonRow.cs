using System.Windows;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A measure across the campuses: its label and meaning, a cell per campus and the network total.</summary>
public sealed record ComparisonRow(string Label, string Definition, IReadOnlyList<ComparisonCell> Cells, string NetworkText);

/// <summary>One campus's value of a measure, with its bar (fill and gap as star widths) and whether it is the best.</summary>
public sealed record ComparisonCell(string Text, bool IsBest, bool HasValue, GridLength BarFill, GridLength BarGap, bool LowerIsBetter);
