/*
 * Shows all frozen result cards of a batch as one scrolling fixed document and prints them on
 * request. The constructor builds a header with status text, a print button and a close button.
 * Below it goes either a DocumentViewer filled by Build or a placeholder message when the batch is
 * empty. Build moves each document's page contents from DocumentPages into new FixedPage objects.
 * PrintAsync is reached from the button or Ctrl+P; it hands Build to DocumentPrinter and shows the
 * returned message unless printing was cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using L = DraraRix.Desktop.Support.L;

namespace DraraRix.Desktop.Views;

/// <summary>Continuous multi-page preview of the batch's result cards, with print actions.</summary>
public sealed class ExamPrintWindow : Window
{
    private readonly DraraRixApi _api;
    /// <summary>
    /// The batch's documents; their count decides whether the viewer, the print button and the
    /// frozen-at note are active.
    /// </summary>
    private readonly IReadOnlyList<FrozenDocument> _docs;
    private readonly Button _print;
    private readonly System.Windows.Controls.TextBlock _status;

    public ExamPrintWindow(DraraRixApi api, ResultCardsBatch batch)
    {
        _api = api;
        _docs = batch.Documents;
        var n = _docs.Count;
        // The section label is appended only when the title doesn't already contain it (ordinal
        // match). Title "Midterm" with section "7-B" becomes "Midterm · 7-B · " plus the student
        // count text. "Midterm 7-B" is kept as is.
        Title = (batch.Title.Contains(batch.Section.Label, StringComparison.Ordinal) ? batch.Title : $"{batch.Title} · {batch.Section.Label}") + " · " + L.T(":n students", ("n", n));
        Width = 1000;
        Height = 900;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)new SolidColorBrush(Color.FromRgb(0xEE, 0xF1, 0xF5));
        FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FontSans");
        FontSize = 14;
        FlowDirection = L.Instance.Direction;

        _status = new System.Windows.Controls.TextBlock
        {
            Foreground = (Brush)new SolidColorBrush(Color.FromRgb(0x6E, 0xE7, 0xB7)),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };

        // Header bar: actions · title
        var header = new Border { Background = (Brush)Application.Current.FindResource("Navy950Brush"), Padding = new Thickness(18, 10, 18, 10) };
        var dock = new DockPanel();

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        DockPanel.SetDock(actions, Dock.Right);
        // Disabled from the start for an empty batch; PrintAsync also uses IsEnabled as its busy
        // flag.
        _print = new Button { Style = (Style)Application.Current.FindResource("Btn.Accent"), Padding = new Thickness(14, 7, 14, 7), FontSize = 14, Margin = new Thickness(0, 0, 8, 0), IsEnabled = n > 0 };
        _print.Content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal }
            .Also(panel =>
            {
                panel.Children.Add(new DraraRix.Desktop.Controls.Icon { Kind = "printer", Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                panel.Children.Add(new System.Windows.Controls.TextBlock { Text = L.Instance.Get("Print result cards") });
            });
        _print.Click += async (_, _) => await PrintAsync();
        var close = new Button
        {
            Content = L.Instance.Get("Close"),
            Padding = new Thickness(14, 7, 14, 7),
            FontSize = 14,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderBrush = (Brush)new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Style = (Style)Application.Current.FindResource("Btn"),
        };
        close.Click += (_, _) => Close();
        actions.Children.Add(_status);
        actions.Children.Add(_print);
        actions.Children.Add(close);
        dock.Children.Add(actions);

        var title = new System.Windows.Controls.TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Inlines.Add(new Run(Title));
        if (n > 0)
        {
            var first = _docs[0];
            // The frozen time comes from the first document only and is shown at a fixed +05:00
            // offset, whatever the machine's time zone.
            var frozenAt = first.CreatedAt.ToOffset(TimeSpan.FromHours(5));
            // Invariant culture fixes the day/month/year order and the AM/PM text regardless of
            // the user's culture; hh is a 12-hour clock, so 14:05 shows as 02:05 PM.
            title.Inlines.Add(new Run(" · " + L.T("frozen :at", ("at", frozenAt.ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture)))) { Foreground = (Brush)new SolidColorBrush(Color.FromRgb(0x9A, 0xA8, 0xBA)), FontWeight = FontWeights.Normal });
        }
        dock.Children.Add(title);
        header.Child = dock;

        // An empty batch gets a centred message instead of a viewer, so Build runs here only when
        // there is at least one document.
        FrameworkElement body = n > 0 ? new DocumentViewer { Background = Background }.Also(v => v.Document = Build()) : new System.Windows.Controls.TextBlock { Text = L.Instance.Get("Results are not published yet."), Foreground = (Brush)Application.Current.FindResource("Ink500Brush"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 15 };
        var docViewer = body as DocumentViewer;
        // Viewer is assigned only here, so it stays null for an empty batch.
        if (docViewer is not null) Viewer = docViewer;

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(body);
        Content = root;
        // Ctrl+P prints.
        InputBindings.Add(new System.Windows.Input.KeyBinding(new Relay(async () => await PrintAsync()), System.Windows.Input.Key.P, System.Windows.Input.ModifierKeys.Control));
    }

    /// <summary>The on-screen viewer.</summary>
    public DocumentViewer Viewer { get; }

    /// <summary>
    /// Setting Owner before Show lets WindowStartupLocation.CenterOwner centre the window on it;
    /// the window is modeless, so this returns at once.
    /// </summary>
    public static ExamPrintWindow Open(Window owner, DraraRixApi api, ResultCardsBatch batch)
    {
        var window = new ExamPrintWindow(api, batch) { Owner = owner };
        window.Show();
        return window;
    }

    /// <summary>Every frozen card in one continuous fixed document.</summary>
    private FixedDocument Build()
    {
        var doc = new FixedDocument();
        foreach (var frozen in _docs)
        {
            foreach (var src in DocumentPages.Build(frozen).Pages)
            {
                if (src.Child is not FixedPage page) continue;
                // A page without its own background gets white instead of showing the grey window
                // background behind it.
                var fixedPage = new FixedPage { Width = page.Width, Height = page.Height, Background = page.Background ?? Brushes.White };
                // ToList snapshots the children because the loop removes them from the source
                // page. A WPF element can have only one visual parent, so each one leaves the old
                // page before joining the new one; its position is read first and written back.
                foreach (UIElement child in page.Children.Cast<UIElement>().ToList())
                {
                    var left = FixedPage.GetLeft(child);
                    var top = FixedPage.GetTop(child);
                    page.Children.Remove(child);
                    FixedPage.SetLeft(child, left);
                    FixedPage.SetTop(child, top);
                    fixedPage.Children.Add(child);
                }
                // Measure, Arrange and UpdateLayout at the page's own size give the moved children
                // a layout before the page is shown or printed.
                fixedPage.Measure(new System.Windows.Size(fixedPage.Width, fixedPage.Height));
                fixedPage.Arrange(new System.Windows.Rect(0, 0, fixedPage.Width, fixedPage.Height));
                fixedPage.UpdateLayout();
                doc.Pages.Add(new PageContent { Child = fixedPage });
            }
        }
        return doc;
    }

    private async Task PrintAsync()
    {
        // An empty batch or a disabled button (a print already running, e.g. Ctrl+P pressed again)
        // returns at once.
        if (_docs.Count == 0 || !_print.IsEnabled) return;
        _print.IsEnabled = false;
        try
        {
            // Build is passed as a method rather than a finished document; each call creates a new
            // FixedDocument with new pages.
            var outcome = await DocumentPrinter.For(_api).PrintBatchAsync(_docs, this.Build, $"{Title}");
            if (!outcome.Cancelled)
            {
                _status.Text = outcome.Message;
            }
        }
        finally { _print.IsEnabled = true; }
    }

    /// <summary>
    /// Minimal ICommand for the Ctrl+P binding: it can always execute, and CanExecuteChanged
    /// ignores subscribers because that state never changes.
    /// </summary>
    private sealed class Relay(Action run) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }
}
