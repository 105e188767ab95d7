/*
 * Prints the summary sheet when the view model raises PrintRequested. The handler follows
 * DataContext changes, is removed on Unloaded and re-attached on Loaded; removing before adding
 * keeps it to one subscription.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

/// <summary>Exam summary tables, printable on request.</summary>
public partial class ExamSummaryView
{
    public ExamSummaryView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) => { if (e.OldValue is ExamSummaryViewModel old) old.PrintRequested -= Print; if (e.NewValue is ExamSummaryViewModel model) model.PrintRequested += Print; };
        Unloaded += (_, _) => { if (DataContext is ExamSummaryViewModel model) model.PrintRequested -= Print; };
        Loaded += (_, _) => { if (DataContext is ExamSummaryViewModel model) { model.PrintRequested -= Print; model.PrintRequested += Print; } };
    }

    private void Print(object? sender, EventArgs e)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        dialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
        var cap = dialog.PrintableAreaWidth;
        var previous = Sheet.LayoutTransform;
        var capacity = dialog.PrintableAreaHeight;
        // Fits the sheet into the printable area minus 48 on each axis and never enlarges it. A
        // 1512×600 sheet on a 1056×816 area gives min(1008/1512, 768/600) = 0.667.
        var scale = Math.Min(1, Math.Min((cap - 48) / Sheet.ActualWidth, (capacity - 48) / Sheet.ActualHeight));
        Sheet.LayoutTransform = new ScaleTransform(scale, scale);
        Sheet.UpdateLayout();
        // The finally restores the original transform even if printing throws, so the on-screen
        // sheet keeps its size.
        try { dialog.PrintVisual(Sheet, (DataContext as ExamSummaryViewModel)?.Title ?? "Exam summary"); }
        finally { Sheet.LayoutTransform = previous; Sheet.UpdateLayout(); }
    }
}
