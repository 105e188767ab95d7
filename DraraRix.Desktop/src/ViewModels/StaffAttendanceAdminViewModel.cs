using System.Windows.Media;

namespace DraraRix.Desktop.ViewModels;

/// One cell of the monthly matrix: display text, colours, tooltip, the day it
/// stands for and whether it can be clicked.
public sealed record StaffDayCell(
    string Text,
    Brush Background,
    Brush Foreground,
    string Tip,
    DateOnly Date,
    bool Clickable);

/// One staff row: name + designation, the day cells, then the P/L/HD/A/
/// Leave/Unpaid + why columns.
public sealed record StaffMonthRow(
    string Name,
    string Designation,
    IReadOnlyList<StaffDayCell> Cells,
    string P,
    string Late,
    string Half,
    string Abs,
    string Leave,
    string LeaveTip,
    string Unpaid,
    bool UnpaidRed,
    string Why);
