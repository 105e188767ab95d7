using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DraraRix.Client;
using DraraRix.Desktop.Controls;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Views;

/// <summary>
/// Window that previews a set of frozen exam documents (result cards, gazettes, date sheets,
/// admit cards). It concatenates them in order into one fixed document and prints them as ONE job.
/// </summary>
public sealed class ExamDocsPrintWindow : Window
{
    private readonly DraraRixApi _api;
    private readonly IReadOnlyList<FrozenDocument> _docs;
    private readonly Button _print;
    private readonly TextBlock _status = new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(110, 231, 183)), FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0),
    };

    /// <summary>
    /// The list is kept as given and is never copied; its order is the page order of the preview
    /// and of the printed job.
    /// </summary>
    public ExamDocsPrintWindow(DraraRixApi api, IReadOnlyList<FrozenDocument> docs, string heading)
    {
        _api = api;
        _docs = docs;
        Title = heading;
        Width = 1100; Height = 860; MinWidth = 720; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(238, 241, 245));
        FontFamily = (FontFamily)Application.Current.FindResource("FontSans");
        FontSize = 14;
        FlowDirection = L.Instance.Direction;

        var bar = new Border { Background = (Brush)Application.Current.FindResource("Navy950Brush"), Padding = new Thickness(18, 10, 18, 10) };
        var grid = new DockPanel();
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(toolbar, Dock.Right);
        _print = new Button
        {
            Style = (Style)Application.Current.FindResource("Btn.Accent"),
            Padding = new Thickness(14, 7, 14, 7), FontSize = 14, Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = docs.Count > 0,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Icon { Kind = "printer", Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = L.Instance.Get("Print") },
                },
            },
        };
        _print.Click += async (_, _) => await PrintAsync();
        var close = new Button
        {
            Content = L.Instance.Get("Close"), Padding = new Thickness(14, 7, 14, 7), FontSize = 14,
            Background = Brushes.Transparent, Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xff, 0xff, 0xff)), BorderThickness = new Thickness(1),
            Style = (Style)Application.Current.FindResource("Btn"),
        };
        close.Click += (_, _) => Close();
        toolbar.Children.Add(_status);
        toolbar.Children.Add(_print);
        toolbar.Children.Add(close);
        grid.Children.Add(toolbar);
        var headingText = new TextBlock
        {
            Foreground = Brushes.White, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        headingText.Inlines.Add(new Run(heading));
        // With no documents the heading shows no provenance, and the Print button stays disabled
        // because docs.Count is zero.
        if (docs.Count > 0)
        {
            // The provenance shown is the first document's only, even when later documents were
            // frozen at other times.
            headingText.Inlines.Add(new Run(" · " + Frozen(docs[0])) { Foreground = new SolidColorBrush(Color.FromRgb(154, 168, 186)), FontWeight = FontWeights.Normal });
        }
        grid.Children.Add(headingText);
        bar.Child = grid;

        // Build runs once here for the preview; printing calls it again, so the printed pages come
        // from a fresh build rather than the preview's pages.
        Viewer = new DocumentViewer { Background = Background, Document = (IDocumentPaginatorSource)Build() };

        var dock = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        dock.Children.Add(bar);
        dock.Children.Add(Viewer);
        Content = dock;
        // Ctrl+P runs the same path as the button; PrintAsync returns early on an empty set or
        // while a print runs.
        InputBindings.Add(new KeyBinding(new Relay(async () => await PrintAsync()),
            System.Windows.Input.Key.P, ModifierKeys.Control));
    }

    /// <summary>
    /// The preview's <see cref="DocumentViewer"/>.
    /// </summary>
    public DocumentViewer Viewer { get; }

    /// <summary>
    /// The provenance line: the freeze time at UTC+5 plus a hash prefix to quote.
    /// </summary>
    private static string Frozen(FrozenDocument d) =>
        L.T("frozen :at", ("at", d.CreatedAt.ToOffset(TimeSpan.FromHours(5)).ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture))) +
        " · " + d.Sha256[..10];

    /// <summary>
    /// Opens the preview window over <paramref name="owner"/> and returns it.
    /// </summary>
    public static ExamDocsPrintWindow Open(Window owner, DraraRixApi api, IReadOnlyList<FrozenDocument> docs, string heading)
    {
        var window = new ExamDocsPrintWindow(api, docs, heading) { Owner = owner };
        window.Show();
        return window;
    }

    /// <summary>
    /// A frozen document's heading — which one (result card / gazette / date sheet / roll-number
    /// slip), of which student, section or exam — from its data.
    /// </summary>
    public static string HeadingFor(FrozenDocument doc)
    {
        // Returns an empty string when the element is not an object, the property is missing, or
        // its value is JSON null, so a heading never throws on partial data.
        static string S(System.Text.Json.JsonElement e, string p) =>
            e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind != System.Text.Json.JsonValueKind.Null
                ? v.ToString() : "";
        var data = doc.Data;
        return doc.Kind switch
        {
            "result_card" => L.Instance.Get("Result card") + " · "
                             + S(data.TryGetProperty("student", out var student) ? student : default, "name")
                             + " · " + S(data, "exam"),
            "gazette" => L.Instance.Get("Result gazette") + " · " + S(data, "exam") + " · "
                         + S(data.TryGetProperty("section", out var section) ? section : default, "label"),
            "date_sheet" => L.Instance.Get("Date sheet") + " · " + S(data, "exam"),
            "admit_card" => L.Instance.Get("Roll number slip") + " · " + S(data, "roll_no") + " · " + S(data, "name"),
            _ => doc.Kind,
        };
    }

    /// <summary>
    /// Opens ONE document's window (preview, one-copy print) over <paramref name="owner"/>, titled
    /// with the document's heading and provenance line.
    /// </summary>
    public static async Task<DocumentWindow> OpenDocumentAsync(Window owner, DocumentPrinter printer, FrozenDocument doc)
    {
        var win = await DocumentWindow.OpenAsync(owner, printer, doc.Id);
        var heading = HeadingFor(doc);
        win.Title = heading;
        win.Heading.Text = heading + " · " + Frozen(doc);
        // The argument is always 1 because this window prints a single document.
        win.PrintButton.Content = L.T("Print 1 copy", ("n", 1));
        return win;
    }

    /// <summary>
    /// The composed in-order stream of every document's pages as ONE FixedDocument (one document
    /// to preview, one print job).
    /// </summary>
    private FixedDocument Build()
    {
        // A set made only of admit cards is laid out by its own builder.
        if (_docs.Count > 0 && _docs.All(d => d.Kind == "admit_card"))
        {
            return DocumentPages.AdmitCards(_docs);
        }
        var composed = new FixedDocument();
        foreach (var doc in _docs)
        {
            var source = DocumentPages.Build(doc);
            foreach (var pc in source.Pages)
            {
                // Page slots whose content is not loaded as a FixedPage are skipped, so they leave
                // no blank page in the output.
                if (pc.Child is not { } page)
                {
                    continue;
                }
                // WPF parents a FixedPage's children: reparent them into a fresh page of the
                // same size (moved along, not copied).
                var target = new FixedPage { Width = page.Width, Height = page.Height, Background = page.Background };
                // ToList snapshots the children first, since removing from the collection while
                // enumerating it would throw.
                foreach (UIElement child in page.Children.Cast<UIElement>().ToList())
                {
                    var l = FixedPage.GetLeft(child);
                    var t = FixedPage.GetTop(child);
                    // An element can have only one parent, so it must leave the source page before
                    // joining the target; each source page is emptied by this loop.
                    page.Children.Remove(child);
                    // Left and Top are read before the move and written back afterwards so every
                    // element keeps its position on the new page.
                    FixedPage.SetLeft(child, l);
                    FixedPage.SetTop(child, t);
                    target.Children.Add(child);
                }
                // Measuring and arranging at the page's own size lays the page out before the
                // viewer or printer asks for it.
                target.Measure(new Size(target.Width, target.Height));
                target.Arrange(new Rect(0, 0, target.Width, target.Height));
                target.UpdateLayout();
                composed.Pages.Add(new PageContent { Child = target });
            }
        }
        return composed;
    }

    private async Task PrintAsync()
    {
        if (_docs.Count == 0 || !_print.IsEnabled)
        {
            return;
        }
        // Disabling the button prevents a second click from starting another job while one is
        // awaited; the finally re-enables it even if printing throws.
        _print.IsEnabled = false;
        try
        {
            // The whole batch goes out as one job, rebuilt for printing.
            var outcome = await DocumentPrinter.For(_api).PrintBatchAsync(
                _docs, Build, Title, null,
                // Gazettes set the flag; other kinds leave it unset.
                _docs[0].Kind == "gazette" ? true : null);
            // A cancelled print dialog keeps the previous status text.
            if (!outcome.Cancelled)
            {
                _status.Text = outcome.Message;
            }
        }
        finally
        {
            _print.IsEnabled = true;
        }
    }

    private sealed class Relay(Action run) : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so the event never needs to fire and its handlers are
        /// ignored.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }
}
