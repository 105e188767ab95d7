using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraraRix.Client;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class CounterView : UserControl
{
    public CounterView() => InitializeComponent();

    /// <summary>
    /// DataContext must be a CounterViewModel. Any other type makes this cast throw on first use.
    /// </summary>
    CounterViewModel Vm => (CounterViewModel)DataContext;

    void Root_Loaded(object sender, RoutedEventArgs e)
    {
        Vm.PropertyChanged += (_, p) =>
        {
            if (p.PropertyName == nameof(CounterViewModel.Account))
                Initials.Text = Vm.Account == null
                    ? "" : string.Concat(Vm.Account.Student.Name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p[0]));
            if (p.PropertyName == nameof(CounterViewModel.Step))
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
                {
                    switch (Vm.Step)
                    {
                        case "entry": AmountBox.Focus(); AmountBox.SelectAll(); break;
                        case "review": PostButton.Focus(); break;
                        case "search": Search.Focus(); break;
                    }
                });
        };
        Search.Focus();
    }

    /// Every function key means the same on every step; a step where one does nothing just
    /// ignores it. Enter is left to the focused control (PostButton on the review step).
    /// Autorepeat of Enter, F8 and F9 is swallowed, so a held key never posts or prints twice.
    void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.IsRepeat && (e.Key is Key.Enter or Key.F8 or Key.F9))
        { e.Handled = true; return; }
        switch (e.Key)
        {
            case Key.F2:                                                // Search
                Search.Focus(); Search.SelectAll(); e.Handled = true; break;
            case Key.F4:                                                // Whole family
                if (Vm.Account != null && Vm.Step == "entry")
                { Vm.WholeFamily = !Vm.WholeFamily; e.Handled = true; }
                break;
            case Key.F8:                                                // Print
                Vm.PrintCommand.Execute(null); e.Handled = true; break;
            case Key.F9:                                                // Next
                Vm.Next(); e.Handled = true; break;
            case Key.Escape:                                            // Back from review to the amount
                if (Vm.Step == "review")
                { Vm.Back(); AmountBox.Focus(); e.Handled = true; }
                break;
        }
    }

    /// <summary>Up and Down move the selection through the results while focus stays in the box,
    /// so you can keep typing; Enter picks the selected student.</summary>
    void Search_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var items = Vm.Results;
        if (items.Count == 0) return;
        // When nothing is selected the index is -1. Down then picks item 0, and Up also clamps to
        // item 0.
        int i = Vm.SelectedHit == null ? -1 : items.IndexOf(Vm.SelectedHit);
        switch (e.Key)
        {
            // The index is clamped at both ends, so holding Up or Down stops at the first or last
            // result and never wraps.
            case Key.Up:    Vm.SelectedHit = items[Math.Max(i - 1, 0)]; e.Handled = true; break;
            case Key.Down:  Vm.SelectedHit = items[Math.Min(i + 1, items.Count - 1)]; e.Handled = true; break;
            case Key.Enter: Vm.ChooseAsync(Vm.SelectedHit); e.Handled = true; break;
        }
    }

    void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Vm.ChooseAsync(Vm.SelectedHit);

    void Amount_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Root_PreviewKeyDown sees this key first and already swallows a repeated Enter. The
        // repeat check here also keeps a held Enter from reviewing twice.
        if (e.Key == Key.Enter && !e.IsRepeat) { Vm.Review(); e.Handled = true; }
    }
}
