/*
 * Shows a batch of frozen fee challan documents in a preview window and prints them on request.
 * The constructor reads the copy count from the first document's layout and builds the header bar.
 * It also builds a DocumentViewer whose pages come from DocumentPages.Challans. Both the print
 * button and Ctrl+P lead to PrintAsync, which hands the same document list and the Build method to
 * DocumentPrinter, so preview and printout draw on the same snapshots.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Views;

/// <summary>A preview window for frozen fee challans, with a print
/// action that hands the same snapshots to the printer.</summary>
public sealed class ChallanPrintWindow : System.Windows.Window
{
    public DocumentViewer Viewer { get; }
    private readonly DraraRixApi _api;
    private readonly IReadOnlyList<FrozenDocument> _docs;
    /// <summary>
    /// Length of the "copies" array in the first document's layout only. It is 0 when the batch is
    /// empty.
    /// </summary>
    private readonly int _copies;
    private readonly Button _print;
    /// <summary>
    /// Outcome line shown left of the print button; only PrintAsync writes to it.
    /// </summary>
    private readonly TextBlock _status =
        new () { Foreground = new SolidColorBrush(Color.FromRgb(110, 231, 183)),
                 FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                 Margin = new Thickness(0, 0, 16, 0) };

    public ChallanPrintWindow(DraraRixApi api, IReadOnlyList<FrozenDocument> docs)
    {
        _api = api;
        _docs = docs;
        var c = docs.Count;
        _copies = docs.Count > 0
            ? (docs[0].Layout.GetProperty("copies")).GetArrayLength()
            : 0;
        // Example: 3 documents whose first layout has a two-element copies array give a title
        // reading roughly "Fee challans · 3 challans · 2 copies each", as translated.
        Title = $"{L.Instance.Get("Fee challans")} · " +
                L.T(c == 1 ? ":n challan" : ":n challans", ("n", c)) + " · " +
                L.T(":n copies each", ("n", _copies));
        Width = 1100; Height = 860; MinWidth = 720; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(238, 241, 245));
        FontFamily = (FontFamily)Application.Current.FindResource("FontSans");
        FontSize = 14;
        FlowDirection = L.Instance.Direction;

        var bar = new Border
        {
            Background = (Brush)Application.Current.FindResource("Navy950Brush"),
            Padding = new Thickness(18, 10, 18, 10)
        };
        var top = new DockPanel();
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        DockPanel.SetDock(right, Dock.Right);
        _print = new Button
        {
            Style = (Style)Application.Current.FindResource("Btn.Accent"),
            Padding = new Thickness(14, 7, 14, 7),
            FontSize = 14,
            Margin = new Thickness(0, 0, 8, 0)
        };
        _print.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new Controls.Icon { Kind = "printer", Margin = new Thickness(0, 0, 8, 0),
                                    VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = L.T(_copies == 1 ? "Print 1 copy" : "Print :n copies", ("n", _copies)) }
            }
        };
        _print.Click += async (_, _) => await PrintAsync();
        var close = new Button
        {
            Content = L.Instance.Get("Close"),
            Padding = new Thickness(14, 7, 14, 7),
            FontSize = 14,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Style = (Style)Application.Current.FindResource("Btn")
        };
        close.Click += (_, _) => Close();
        right.Children.Add(_status);
        right.Children.Add(_print);
        right.Children.Add(close);
        // The right-docked panel goes in before the title because a DockPanel stretches its last
        // child over the remaining width. A long title is then trimmed with an ellipsis instead of
        // crowding out the buttons.
        top.Children.Add(right);
        var title = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Inlines.Add(new System.Windows.Documents.Run(Title));
        if (docs.Count > 0)
        {
            var d = docs[0];
            // Shows when the first document was frozen, at a fixed UTC+5 offset, in
            // invariant-culture 12-hour form. After that come the first ten characters of its
            // Sha256 string, which must be at least ten long.
            title.Inlines.Add(new System.Windows.Documents.Run(" · " +
                L.T("frozen :at", ("at",
                    d.CreatedAt.ToOffset(TimeSpan.FromHours(5))
                        .ToString("dd/MM/yyyy hh:mm tt",
                            System.Globalization.CultureInfo.InvariantCulture))) +
                " · " + d.Sha256[..10])
            {
                Foreground = new SolidColorBrush(Color.FromRgb(154, 168, 186)),
                FontWeight = FontWeights.Normal
            });
        }
        top.Children.Add(title);
        bar.Child = top;

        // The preview gets its own FixedDocument from Build. PrintAsync passes Build as a delegate
        // rather than this instance.
        Viewer = new DocumentViewer { Background = Background, Document = Build() };

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(Viewer);
        Content = root;
        // Ctrl+P runs the same PrintAsync as the button, so the IsEnabled guard there also blocks
        // a second print while one is running.
        InputBindings.Add(new KeyBinding(new Relay(async () => await PrintAsync()),
            Key.P, ModifierKeys.Control));
    }

    /// <summary>
    /// Minimal ICommand for the key binding: always executable, and CanExecuteChanged is never
    /// raised.
    /// </summary>
    private sealed class Relay : System.Windows.Input.ICommand
    {
        private readonly Action _run;

        public Relay(Action run) => _run = run;

        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _run();
    }

    public static ChallanPrintWindow Open(Window owner, DraraRixApi api,
        IReadOnlyList<FrozenDocument> docs)
    {
        // Owner is set before Show so CenterOwner can centre the window over it. Show is modeless
        // and returns at once.
        var w = new ChallanPrintWindow(api, docs) { Owner = owner };
        w.Show();
        return w;
    }

    private System.Windows.Documents.FixedDocument Build() =>
        DocumentPages.Challans(_docs);

    /// <summary>Prints the batch with the print button disabled meanwhile,
    /// and shows the outcome unless printing was cancelled.</summary>
    private async Task PrintAsync()
    {
        // Does nothing when the batch is empty or a print is still in progress.
        if (_docs.Count == 0 || !_print.IsEnabled) return;
        _print.IsEnabled = false;
        try
        {
            var outcome = await DocumentPrinter.For(_api).PrintBatchAsync(_docs, Build, Title);
            if (!outcome.Cancelled) _status.Text = outcome.Message;
        }
        finally
        {
            // Re-enabled in finally, so a failed print never leaves the button disabled; a
            // cancelled one leaves the previous status text unchanged.
            _print.IsEnabled = true;
        }
    }
}
