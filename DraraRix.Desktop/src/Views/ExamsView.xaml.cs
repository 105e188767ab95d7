/*
 * Code-behind for the exam management view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

/// <summary>Exam management view.</summary>
public partial class ExamsView
{
    public ExamsView() => InitializeComponent();
}
