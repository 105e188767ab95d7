/*
 * Builds a print preview window entirely in code. A top bar holds the title, an A4/card-printer
 * switch, a status line, and Close and Print buttons, above a document viewer. _cardPrinter holds
 * the chosen mode. Switching mode rebuilds the sheets from the same cards, and Print builds them
 * again before sending. With a DocumentPrinter the job goes through its "cards" settings and a
 * PageSetup; without one, the system print dialog is used.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Desktop.Controls;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Services.Printing;
using DraraRix.Desktop.Support;
using static DraraRix.Desktop.Services.CardRenderer;

namespace DraraRix.Desktop.Views;

/// <summary>
/// The preview before the cards go to the printer, with the printer chosen on the
/// spot: A4 sheets for a normal printer, or a card printer.
/// </summary>
public sealed class CardSheetWindow : Window
{
    private readonly IReadOnlyList<CardFace> _cards;
    private readonly DocumentViewer _viewer;
    private readonly TextBlock _status;
    /// <summary>
    /// True for card-printer layout, false for A4 sheets; the radio buttons change it.
    /// </summary>
    private bool _cardPrinter;
    private readonly DocumentPrinter? _printer;

    public CardSheetWindow(IReadOnlyList<CardFace> cards, DocumentPrinter? printer = null)
    {
        _cards = cards;
        _printer = printer;
        // With no printer, or with "cards" paper other than "cr80", the comparison is false and
        // the window opens in A4 mode.
        _cardPrinter = printer?.SettingsFor("cards").Paper == "cr80";
        // One card gives the singular text, for example "1 card"; any other count, zero included,
        // uses the plural.
        Title = L.T(cards.Count == 1 ? ":n card" : ":n cards", ("n", cards.Count));
        Width = 1100;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = (FontFamily)Application.Current.FindResource("FontSans");
        FlowDirection = L.Instance.Direction;

        _viewer = new DocumentViewer
        {
            Background = (Brush) Application.Current.FindResource("Ink100Brush")
        };
        _status = new TextBlock
        {
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            FontSize = 13
        };

        // LastChildFill is off so the status text does not stretch over the docked buttons.
        var bar = new DockPanel
        {
            Background = (Brush) Application.Current.FindResource("Navy950Brush"),
            Height = 54,
            LastChildFill = false
        };
        bar.Children.Add(new TextBlock
        {
            Text = Title + " · " + L.Instance.Get("Print double-sided, flip on the long edge"),
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 0, 16, 0)
        });

        var modes = new UniformGrid {Columns = 2, Width = 230};
        foreach (var (label, card) in new[] {("A4 sheets", false), ("Card printer", true)})
        {
            // IsChecked is set before the Checked handler is attached, so creating the buttons
            // does not trigger a Build; the constructor calls Build once at the end.
            var pick = new RadioButton
            {
                Content = L.Instance.Get(label),
                GroupName = "mode",
                IsChecked = card == _cardPrinter,
                Style = (Style) Application.Current.FindResource("Segment")
            };
            pick.Checked += (_, _) =>
            {
                // Each lambda captures its own card value, so the checked button sets the matching
                // mode.
                _cardPrinter = card;
                Build();
            };
            modes.Children.Add(pick);
        }
        bar.Children.Add(new Border
        {
            Child = modes,
            Style = (Style) Application.Current.FindResource("Segments"),
            VerticalAlignment = VerticalAlignment.Center
        });

        bar.Children.Add(_status);

        var close = new Button
        {
            Content = L.Instance.Get("Close"),
            Style = (Style) Application.Current.FindResource("Btn.Outline.Sm"),
            Margin = new Thickness(8, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        close.Click += (_, _) => Close();
        var print = new Button
        {
            Style = (Style) Application.Current.FindResource("Btn.Accent"),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(16, 8, 16, 8),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Icon {Kind = "printer", Margin = new Thickness(0, 0, 8, 0)},
                    new TextBlock {Text = L.Instance.Get("Print")}
                }
            }
        };
        print.Click += (_, _) => Print();
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(print, Dock.Right);
        // Close is docked right first, so it sits at the far edge with Print to its left.
        bar.Children.Add(close);
        bar.Children.Add(print);

        var body = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        body.Children.Add(bar);
        // As the last child of a DockPanel that fills by default, the viewer takes all the space
        // below the bar.
        body.Children.Add(_viewer);
        Content = body;

        Build();
    }

    public DocumentViewer Viewer => _viewer;

    /// <summary>
    /// Renders the sheets for the current mode, shows them, and returns the document so Print can
    /// use it directly or pass Build to the printer service.
    /// </summary>
    private FixedDocument Build()
    {
        var document = CardRenderer.Sheets(_cards, _cardPrinter);
        _viewer.Document = document;
        return document;
    }

    private void Print()
    {
        if (_printer is not null)
        {
            // A4 sheets, or cards through the card printer.
            var setup = new PageSetup(_cardPrinter ? "cr80" : "a4",
                _cardPrinter
                    && _cards.FirstOrDefault() is {Orientation: "landscape"},
                null)
            {
                // A4 prints front and back; a card printer does not.
                Duplex = _cardPrinter ? false : true
            };
            var outcome = _printer.PrintPages("cards", Build, Title, setup);
            // A cancelled job leaves the status text unchanged.
            if (!outcome.Cancelled) _status.Text = outcome.Message;
            return;
        }

        var dialog = new PrintDialog();
        // Leaving the dialog without confirming prints nothing.
        if (dialog.ShowDialog() != true) return;
        // A4 sheets flip on the long edge.
        if (!_cardPrinter)
        {
            // In card-printer mode the ticket keeps whatever the user picked in the dialog.
            dialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(
                System.Printing.PageMediaSizeName.ISOA4);
            dialog.PrintTicket.Duplexing = System.Printing.Duplexing.TwoSidedLongEdge;
        }

        // Build runs again here, so the printed document matches the mode currently selected.
        dialog.PrintDocument(Build().DocumentPaginator, Title);
        _status.Text = L.Instance.Get("Sent to printer");
    }
}
