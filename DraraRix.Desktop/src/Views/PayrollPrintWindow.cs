/*
 * Builds a print-preview window entirely in code: a dark header with the heading, a frozen-time
 * stamp, a status line and Print and Close buttons, above a DocumentViewer. Three static factories
 * each compose a heading and a page-building delegate from their frozen documents, then pass them
 * to the private constructor and to Show, which opens the window without blocking its owner. The
 * same delegate fills the viewer once at construction and is handed again, with the documents and
 * the window title, to DocumentPrinter whenever PrintAsync runs. PrintAsync runs from the Print
 * button or Ctrl+P. It uses the button's IsEnabled as its in-progress flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DraraRix.Client;
using DraraRix.Desktop.Controls;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Views;

/// <summary>
/// A print preview for a batch of frozen payroll documents (payslips, tax certificates,
/// the staff attendance register), with a Print button that sends the whole batch to the printer.
/// </summary>
public sealed class PayrollPrintWindow : Window
{
    private readonly DraraRixApi _api;
    private readonly IReadOnlyList<FrozenDocument> _docs;
    /// <summary>
    /// Page factory: invoked in the constructor to fill the viewer, and passed unchanged to the
    /// printer on every print.
    /// </summary>
    private readonly Func<FixedDocument> _build;
    /// <summary>
    /// Only true is forwarded to the printer; false becomes null in PrintAsync, so portrait is
    /// never forced explicitly.
    /// </summary>
    private readonly bool _landscape;
    private readonly Button _print;
    /// <summary>
    /// Holds the message of the last print that was not cancelled; empty until then.
    /// </summary>
    private readonly TextBlock _status = new()
    {
        Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(110, 231, 183)),
        FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 16, 0),
    };

    /// <summary>
    /// An empty docs list is allowed: the header then has no frozen stamp, and PrintAsync returns
    /// at once.
    /// </summary>
    private PayrollPrintWindow(DraraRixApi api, IReadOnlyList<FrozenDocument> docs,
        string heading, Func<FixedDocument> build, bool landscape)
    {
        _api = api;
        _docs = docs;
        _build = build;
        _landscape = landscape;

        Title = heading;
        Width = 1100; Height = 860; MinWidth = 720; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(238, 241, 245));
        FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FontSans");
        FontSize = 14;
        // Takes the layout direction from the current language so the header and viewer mirror for
        // right-to-left text.
        FlowDirection = L.Instance.Direction;

        var head = new Border
        {
            Background = (System.Windows.Media.Brush)Application.Current.FindResource("Navy950Brush"),
            Padding = new Thickness(18, 10, 18, 10),
        };
        var bar = new DockPanel();
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal
        };
        DockPanel.SetDock(actions, Dock.Right);
        _print = new Button
        {
            Style = (Style)Application.Current.FindResource("Btn.Accent"),
            Padding = new Thickness(14, 7, 14, 7),
            FontSize = 14,
            Margin = new Thickness(0, 0, 8, 0),
            Content = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new Icon { Kind = "printer", Margin = new Thickness(0, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = L.Instance.Get("Print") },
                },
            },
        };
        // The handler is an async lambda; PrintAsync's finally block re-enables the button even if
        // printing throws.
        _print.Click += async (_, _) => await PrintAsync();
        var close = new Button
        {
            Content = L.Instance.Get("Close"), Padding = new Thickness(14, 7, 14, 7), FontSize = 14,
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = System.Windows.Media.Brushes.White,
            BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0x40, 0xff, 0xff, 0xff)),
            BorderThickness = new Thickness(1),
            Style = (Style)Application.Current.FindResource("Btn"),
        };
        close.Click += (_, _) => Close();
        actions.Children.Add(_status);
        actions.Children.Add(_print);
        actions.Children.Add(close);
        // Actions are added before the label so the label, as the DockPanel's last child, is the
        // one given the leftover width.
        bar.Children.Add(actions);
        var label = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Inlines.Add(new Run(heading));
        if (docs.Count > 0)
        {
            // MaxBy cannot return null here because Count > 0. The newest CreatedAt is shown at a
            // fixed +5 hour offset. For example, 11:30 UTC renders with the time part 04:30 PM.
            var latest = docs.MaxBy(d => d.CreatedAt)!;
            label.Inlines.Add(new Run(" · " + L.T("frozen :at",
                    ("at", latest.CreatedAt.ToOffset(TimeSpan.FromHours(5))
                        .ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture))))
                { Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(154, 168, 186)),
                  FontWeight = FontWeights.Normal });
        }
        bar.Children.Add(label); // fills what the buttons leave
        head.Child = bar;

        // The only build() call made by the window itself; the viewer reuses the window's
        // background brush.
        Viewer = new DocumentViewer { Background = Background, Document = build() };
        var page = new DockPanel();
        // The header is docked to the top, and the viewer, added last, fills the remaining height.
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);
        page.Children.Add(Viewer);
        Content = page;

        // Ctrl+P prints, as the Print button does.
        InputBindings.Add(new KeyBinding(new Relay(async () => await PrintAsync()),
            Key.P, ModifierKeys.Control));
    }

    /// <summary>The viewer showing the pages.</summary>
    public DocumentViewer Viewer { get; }

    /// <summary>The run's payslips, from its frozen documents.</summary>
    public static PayrollPrintWindow OpenPayslips(Window owner, DraraRixApi api,
        PayslipsPrinted printed)
    {
        // Run.Month must match yyyy-MM-dd exactly; any other value falls back to today, so the
        // heading shows the current month instead of failing.
        var month = DateTime.TryParseExact(printed.Run.Month, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var m) ? m : DateTime.Today;
        // Status is capitalised invariantly and then used as a localisation key, e.g. "open" is
        // looked up as "Open".
        var heading = L.T("Payslips · :month · :n staff · :status",
            ("month", month.ToString("MMMM yyyy", L.Instance.Culture)),
            ("n", printed.Documents.Count),
            ("status", L.Instance.Get(char.ToUpperInvariant(printed.Run.Status[0])
                + printed.Run.Status[1..])));
        return Show(owner,
            new PayrollPrintWindow(api, printed.Documents, heading,
                () => DocumentPages.Payslips(printed.Documents), landscape: false));
    }

    /// <summary>
    /// The tax certificates for a year, with the year and staff count in the heading, printed
    /// portrait.
    /// </summary>
    public static PayrollPrintWindow OpenCertificates(Window owner, DraraRixApi api,
        TaxCertificatesPrinted printed)
    {
        var heading = L.T("Salary tax certificates · tax year :year · :n staff",
            ("year", printed.Year), ("n", printed.Documents.Count));
        return Show(owner,
            new PayrollPrintWindow(api, printed.Documents, heading,
                () => DocumentPages.TaxCertificates(printed.Documents), landscape: false));
    }

    /// <summary>
    /// The month's staff attendance register, from its frozen document, printed landscape.
    /// </summary>
    public static PayrollPrintWindow OpenRegister(Window owner, DraraRixApi api,
        FrozenDocument register)
    {
        // If month_label is absent, label is empty and the heading ends with a bare separator.
        var label = register.Data.TryGetProperty("month_label", out var ml) ? ml.GetString() : "";
        var heading = L.Instance.Get("Staff attendance register") + " · " + label;
        // The single register is wrapped in a one-element list so the printer receives the same
        // batch shape as the other factories.
        return Show(owner, new PayrollPrintWindow(api, [register], heading,
            () => DocumentPages.Build(register), landscape: true));
    }

    /// <summary>
    /// Owner is set before Show so CenterOwner can centre on it. The window is modeless and stays
    /// above its owner.
    /// </summary>
    private static PayrollPrintWindow Show(Window owner, PayrollPrintWindow w)
    {
        w.Owner = owner;
        w.Show();
        return w;
    }

    private async Task PrintAsync()
    {
        // A disabled button means a print is already running, so a Ctrl+P pressed during printing
        // is ignored instead of starting a second batch.
        if (_docs.Count == 0 || !_print.IsEnabled) return;
        _print.IsEnabled = false;
        try
        {
            // The title doubles as the print job name. A cancelled outcome leaves the previous
            // status text in place.
            var outcome = await DocumentPrinter.For(_api).PrintBatchAsync(_docs,
                _build, Title, landscape: _landscape ? true : null);
            // Show the outcome beside the buttons.
            if (!outcome.Cancelled) _status.Text = outcome.Message;
        }
        finally { _print.IsEnabled = true; }
    }

    // A command that always runs the given action.
    private sealed class Relay(Action run) : ICommand
    {
        /// <summary>
        /// Empty accessors: CanExecute is constant, so there is never a change to announce.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }
}
