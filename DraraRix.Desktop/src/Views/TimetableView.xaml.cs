/*
 * Relocalises the bound TimetableViewModel whenever L.Instance reports a Locale change, listening
 * only while the view is loaded.
 */
using System.ComponentModel;
using System.Windows.Controls;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class TimetableView : UserControl
	{
	public TimetableView()
		{
		InitializeComponent();

		// Built in code, so nothing for XAML localisation to reach.
		PropertyChangedEventHandler relocalize = (_, e) =>
			{
				if (e.PropertyName == nameof(Desktop.Support.L.Locale))
					(DataContext as TimetableViewModel)?.Relocalize();
			};

		// Unhooking on Unloaded stops L.Instance holding a reference to this view after it
		// unloads.
		Loaded += (_, _) => L.Instance.PropertyChanged += relocalize;
		Unloaded += (_, _) => L.Instance.PropertyChanged -= relocalize;
		}
	}
