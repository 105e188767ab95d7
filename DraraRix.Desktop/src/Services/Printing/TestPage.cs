/*
 * Builds a one-page printer test sheet. Its localised lines are the title, the group, the paper
 * and orientation, the printer, the copy count, the school and the time. The lines are stacked
 * inside a bordered frame, which is measured, and the page is then sized around it. On a roll the
 * frame takes the printable width and the page length follows the content. On sheet paper the
 * frame is 10 mm narrower than the oriented page and is stretched to its height minus 10 mm.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Services.Printing;

/// <summary>
/// The page a printer test prints: on the group's paper and orientation, a frame 5 mm inside the
/// edge (so a cut-off margin shows), and what was asked for: the document group, paper, printer,
/// school and time.
/// </summary>
public static class TestPage
{
    public static FixedDocument Build(PrintGroup group, GroupPrintSettings settings, PageSetup setup, string school, string? printer)
    {
        var mm = Paper.DipPerMm;
        var lines = new[]
        {
            L.Instance.Get("DraraRix test page"),
            L.Instance.Get(group.Label),
            L.Instance.Get(setup.Size.Label) + (setup.IsRoll ? "" : " · " + L.Instance.Get(setup.Landscape ? "Landscape" : "Portrait")),
            printer ?? L.Instance.Get("Windows default"),
            L.T(":n copies", ("n", settings.Copies)),
            school,
            DateTime.Now.ToString("d MMM yyyy, h:mm tt", L.Instance.Culture),
        };
        var text = new StackPanel { Margin = new Thickness(4 * mm) };
        // The first line is the bold title; the rest are smaller.
        for (var i = 0; i < lines.Length; i++)
            text.Children.Add(new TextBlock
            {
                Text = lines[i], FontSize = i == 0 ? 16 : 11, FontWeight = i == 0 ? FontWeights.Bold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 2 * mm),
            });
        var frameWidth = (setup.IsRoll ? setup.Size.PrintableWidthMm * mm : setup.Oriented().Width - 10 * mm);
        var frame = new Border { Width = frameWidth, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), Child = text };
        frame.Measure(new Size(frameWidth, double.PositiveInfinity));
        // The measured frame height plus 5 mm above and below is handed to Oriented for the page
        // size.
        var size = setup.Oriented(frame.DesiredSize.Height + 10 * mm);
        // Only sheets stretch the frame, so that a clipped 5 mm margin shows on all four edges.
        if (!setup.IsRoll) frame.Height = size.Height - 10 * mm;
        var page = new FixedPage { Width = size.Width, Height = size.Height, Background = Brushes.White };
        FixedPage.SetLeft(frame, (size.Width - frameWidth) / 2);
        FixedPage.SetTop(frame, 5 * mm);
        page.Children.Add(frame);
        var document = new FixedDocument();
        document.Pages.Add(new PageContent { Child = page });
        return document;
    }
}
