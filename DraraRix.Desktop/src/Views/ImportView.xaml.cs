/*
 * Lets the user pick a file for import in two ways. Clicking the drop zone runs the view model's
 * ChooseCommand, and dragging an accepted file onto it sets the view model's FilePath.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class ImportView : UserControl
{
    public ImportView()
    {
        InitializeComponent();
    }

    private ImportViewModel? Vm => DataContext as ImportViewModel;

    private void DropZone_Click(object sender, MouseButtonEventArgs e)
        => Vm?.ChooseCommand.Execute(null);

    private static string? DroppedFile(DragEventArgs e)
    {
        // Only the first dropped path is checked, with a case-insensitive extension match. Any
        // other extension, or data without files, gives null.
        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        return paths is { Length: > 0 } && Path.GetExtension(paths[0]).ToLowerInvariant() is ".csv" or ".xlsx" or ".txt"
            ? paths[0]
            : null;
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        // The copy effect is offered only for a file type that DroppedFile accepts.
        e.Effects = DroppedFile(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void DropZone_Drop(object sender, DragEventArgs e)
    {
        if (DroppedFile(e) is string path && Vm is ImportViewModel vm)
        {
            // A drop only fills in the path and does not start any import here.
            vm.FilePath = path;
        }
    }
}
