/*
 * Code-behind for the bank statement upload screen. It fills three explanation blocks with bold
 * phrases and badges, and fills them again whenever the locale changes. It also passes clicks and
 * file drops on the drop zone to the view model. The locale handler is added in the constructor,
 * removed on Unloaded and added again on Loaded, so a view that is hidden and shown again keeps
 * one live handler. A drop is accepted only when the first file ends in .csv or .xlsx.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DraraRix.Desktop.Controls;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class BankStatementsView : UserControl
{
    public BankStatementsView()
    {
        InitializeComponent();
        Fill();
        L.Instance.PropertyChanged += Relabel;
        Unloaded += (_, _) => L.Instance.PropertyChanged -= Relabel;
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a single handler when Loaded follows the constructor's
            // own subscription; without it, Fill would run twice for each locale change.
            L.Instance.PropertyChanged -= Relabel;
            L.Instance.PropertyChanged += Relabel;
            Fill();
        };
    }

    private void Relabel(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes on L are ignored, so only a language switch rebuilds the texts.
        if (e.PropertyName == nameof(L.Locale)) Fill();
    }

    private BankStatementsViewModel? Vm => DataContext as BankStatementsViewModel;

    private void Fill()
    {
        // Each colon-prefixed token in the text is paired with the named tuple that supplies its
        // inline element.
        BankRich.Fill(Step1, ":found in the narration or reference and " +
                             "the amount equals the challan (with or without the late fee) → :badge",
            ("found", BankRich.Bold("Challan number found")),
            ("badge", BankRich.Badge("Ready", "Badge.Primary")));

        BankRich.Fill(Step2, ":different, or :nonumber but one open challan has exactly that amount → :badge",
            ("different", BankRich.Bold("Different amount")),
            ("nonumber", BankRich.Bold("no number")),
            ("badge", BankRich.Badge("Review", "Badge.Warning")));

        BankRich.Fill(Step3, ":twice (overlapping exports, re-upload) " +
                             "or a challan already paid → never recorded again.",
            ("twice", BankRich.Bold("Same deposit twice")));
    }

    private void DropZone_Click(object sender, MouseButtonEventArgs e)
    {
        // Does nothing when the DataContext is not a BankStatementsViewModel.
        if (Vm is { } vm) vm.ChooseCommand.Execute(null);
    }

    private static string? DroppedFile(DragEventArgs e)
    {
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        // Only the first dropped path is checked, and case is ignored, so "May.CSV" passes and any
        // later files are dropped; no file data or an empty list yields null.
        var ok = files is {Length: > 0}
                 && Path.GetExtension(files[0]).ToLowerInvariant() is ".csv" or ".xlsx";
        return ok ? files![0] : null;
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        // Marking the event handled makes this effect the cursor feedback for the drop zone.
        e.Effects = DroppedFile(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void DropZone_Drop(object sender, DragEventArgs e)
    {
        // Drops that DragOver would have refused are ignored here as well.
        if (DroppedFile(e) is { } path && Vm is { } vm) vm.FilePath = path;
    }
}
