using System;
using System.Collections.Generic;
using System.Linq;

namespace DraraRix.Documents;

/// <summary>
/// Where slips go on a sheet: page size, margins, gaps, grid and slip box,
/// and whether cut lines are drawn.
/// </summary>
public sealed record SheetPlan(
    string Kind, string Paper,
    bool Roll, double Width, double Height, bool Landscape,
    double Margin, double Gap, int PerSheet, int Cols, int Rows,
    double CellW, double CellH, double BoxW, double BoxH,
    double Scale, bool CutLines)
{
    /// <summary>
    /// Cell origin for a slip index. Row-major: fill one line of slips left to
    /// right, then go down.
    /// </summary>
    public (double X, double Y) Cell(int index)
    {
        // A running index wraps onto its own sheet, so with PerSheet 8, index 11 lands in cell 3;
        // PerSheet must be positive.
        var i = index % PerSheet;
        // With Cols 3, cell 4 is column 1, row 1: X = Margin + CellW + Gap.
        return (Margin + (i % Cols) * (CellW + Gap), Margin + (i / Cols) * (CellH + Gap));
    }

    /// <summary>
    /// What to print, in reading order, split into sheets of at most
    /// <see cref="PerSheet"/> slips. A last sheet with fewer slips leaves the
    /// remaining cells blank.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<T>> Sheets<T>(IReadOnlyList<T> slips) =>
        slips.Chunk(Math.Max(1, PerSheet)).Select(c => (IReadOnlyList<T>)c).ToList();
}
