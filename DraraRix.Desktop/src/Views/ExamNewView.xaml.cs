/*
 * Code-behind for a WPF user control whose constructor builds the layout declared in its XAML.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using DraraRix.Client;
using DraraRix.Desktop.Controls;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Views;

public partial class ExamNewView : UserControl
{
    public ExamNewView()
    {
        // Must run first in the constructor so that named XAML elements exist before any code uses
        // them.
        InitializeComponent();
    }
}
