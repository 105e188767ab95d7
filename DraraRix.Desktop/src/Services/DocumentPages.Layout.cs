/*
 * Builds the WPF pieces that the exam pages are drawn from: the school letterhead, label/value
 * grids, framed boxes, table rows, signature lines, footers and a dashed cut line. It also creates
 * A4 fixed pages and places elements on them at absolute positions. Lengths are multiples of Dip,
 * and text sizes are given in points and scaled by 1.333. Branding fields are read from JSON
 * through S, which returns "" for a missing or null property, so the empty-string checks in the
 * builders mean "not supplied". ExamDocument creates one FixedDocument and hands it to the page
 * builder for the document's kind.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using DraraRix.Client;
using DraraRix.Documents;

// ============================================================================
//  Turns frozen documents into print pages.  Every page is A4 at 96 dpi and
//  is built in millimetre units (1 unit = 1mm = 3.78 DIP).
//
//  Two readings live here:
//    1. EXAM documents — result card, admit card, date sheet, gazette — each
//       embeds its school's own brand mark, campus line and Urdu name.
//    2. TO-PRINT documents — every other kind.
//
//  The page is a picture of the document: its values are the ones locked
//  at freeze.
// ============================================================================
namespace DraraRix.Desktop.Services;

public static partial class DocumentPages
{
    // -------------------------------------------------------------- exam documents

    /// <summary>
    /// A document's page header — the school's letterhead.  The document's
    /// layout decides what the head is: the full header, the centred
    /// wordmark, or an empty band of the same height.
    /// </summary>
    private static FrameworkElement Head(FrozenDocument doc, bool compact = false)
    {
        // Every branding lookup below goes through S, so a missing field gives empty text rather
        // than an exception.
        var b = doc.Branding;
        // Only "none" and "centred" have their own branches; any other header value falls through
        // to the full letterhead.
        var layout = PageLayout.Header(doc.Layout);

        // The blank head is a 17-unit band with the same 2-unit bottom margin as the other heads,
        // and its Tag records which head was chosen.
        if (layout == "none")
            return new Border { Height = 17 * Dip, Margin = new Thickness(0, 0, 0, 2 * Dip), Tag = "head-none" };

        var campus = PageLayout.CampusLine(b, doc.Layout);

        // ---- centred wordmark: mark above, name below, a rule under it -----
        if (layout == "centred")
        {
            var centred = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // The mark is 12 units here, against 13 in the full head.
            var mark = SchoolMark.Element(b, 12 * Dip);
            mark.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            centred.Children.Add(mark);
            // In compact mode the school name drops from 11.5 to 10.5 pt.
            var name = T(S(b, "school_name"), compact ? 10.5 : 11.5, FontWeights.Bold, Ink);
            name.TextAlignment = TextAlignment.Center;
            centred.Children.Add(name);
            // The Urdu line is added only when a name is present, and it is set right-to-left.
            if (S(b, "school_name_ur").Length > 0)
                centred.Children.Add(new TextBlock
                {
                    Text = S(b, "school_name_ur"), FontFamily = Urdu, FontSize = 10 * 1.333,
                    Foreground = Ink, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    FlowDirection = FlowDirection.RightToLeft,
                });
            // The campus line is always added, even when it is empty.
            centred.Children.Add(new TextBlock
            {
                Text = campus, FontFamily = Sans, FontSize = 7 * 1.333, Foreground = Muted,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            });
            return new Border
            {
                BorderBrush = Navy, BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 0, 0, 2 * Dip), Margin = new Thickness(0, 0, 0, 2 * Dip),
                Tag = "head-centred",
                Child = centred,
            };
        }

        // ---- full: the school's mark, name and campus line, Urdu name right --
        var g = new Grid { Margin = new Thickness(0, 0, 0, 2 * Dip) };
        // The mark and Urdu columns size to their content, and the star column takes the width
        // left over, which lets the campus line wrap.
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // The mark gets no column, so it sits in column 0.
        g.Children.Add(SchoolMark.Element(b, 13 * Dip));

        var text = new StackPanel { Margin = new Thickness(3 * Dip, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(T(S(b, "school_name"), compact ? 10.5 : 11.5, FontWeights.Bold, Ink));
        text.Children.Add(new TextBlock
        {
            Text = campus, FontFamily = Sans, FontSize = 7 * 1.333, Foreground = Muted,
            TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetColumn(text, 1);
        g.Children.Add(text);

        // When there is no Urdu name, column 2 stays empty and, being Auto, takes no width.
        if (S(b, "school_name_ur").Length > 0)
        {
            var ur = new TextBlock
            {
                Text = S(b, "school_name_ur"), FontFamily = Urdu, FontSize = 11 * 1.333, Foreground = Ink,
                VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.RightToLeft,
            };
            Grid.SetColumn(ur, 2);
            g.Children.Add(ur);
        }

        // Unlike the other two heads, the full head sets no Tag.
        return new Border
        {
            BorderBrush = Navy, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 2 * Dip), Margin = new Thickness(0, 0, 0, 2 * Dip),
            Child = g,
        };
    }

    /// Label / value rows, skipping empty rows.
    private static FrameworkElement Kv(params (string Label, string Value, bool Mono)[] rows)
    {
        // The label column is fixed at 22 units, and the value column takes the rest.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22 * Dip) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Row numbers count only the rows kept, so skipped rows leave no gaps: for (A,"x"),
        // (B,""), (C,"y"), A lands on row 0 and C on row 1.
        int row = 0;
        // A row with an empty value is dropped whole, label included.
        foreach (var (label, value, mono) in rows.Where(r => r.Value.Length > 0))
        {
            grid.RowDefinitions.Add(new RowDefinition());
            var l = T(label, 8, FontWeights.Normal, Muted);
            var v = T(value, 8.5, FontWeights.SemiBold, Ink);
            // Mono values get a font list, so Consolas is used if Cascadia Code is not installed.
            if (mono) v.FontFamily = new FontFamily("Cascadia Code, Consolas");
            Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
            grid.Children.Add(l); grid.Children.Add(v);
            row++;
        }
        return grid;
    }

    /// <summary>
    /// A framed panel with a 1 DIP hairline, rounded corners and 2 units of space above it.
    /// </summary>
    private static Border Box(FrameworkElement child) => new()
    {
        BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
        Padding = new Thickness(2.5 * Dip, 1.5 * Dip, 2.5 * Dip, 1.5 * Dip), Margin = new Thickness(0, 2 * Dip, 0, 0),
        Child = child,
    };

    private static TextBlock BoxTitle(string text) =>
        T(text, 7.5, FontWeights.Bold, Muted);

    private static TextBlock Th(string text, bool right = false) =>
        T(text, 7, FontWeights.Bold, Muted, right);

    /// <summary>
    /// Multiplying by 1.333 (96/72) turns points into DIP, so 8 pt becomes about 10.7 DIP.
    /// </summary>
    private static TextBlock T(string text, double pt, FontWeight weight, Brush color, bool right = false) => new()
    {
        Text = text, FontSize = pt * 1.333, // pt → dip
        FontWeight = weight, Foreground = color, FontFamily = Sans,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
        Margin = new Thickness(0, 0.3 * Dip, 0, 0.3 * Dip),
    };

    /// <summary>
    /// Each call appends one RowDefinition, so callers must pass rows in order starting at 0 for
    /// the index to match the definition count.
    /// </summary>
    private static void AddRow(Grid g, int row, FrameworkElement[] cells, bool border)
    {
        g.RowDefinitions.Add(new RowDefinition());
        for (int c = 0; c < cells.Length; c++)
        {
            // Each cell is wrapped in a padded Border. Only a flagged row gets its 0.8 DIP bottom
            // rule; otherwise the brush is transparent and the thickness is zero.
            var cell = new Border
            {
                Child = cells[c],
                Padding = new Thickness(Dip, Dip, Dip, Dip),
                BorderBrush = border ? Line : Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, border ? 0.8 : 0),
            };
            Grid.SetRow(cell, row); Grid.SetColumn(cell, c);
            g.Children.Add(cell);
        }
    }

    private static FrameworkElement SignLine(string label)
    {
        // The 4-unit right margin keeps side-by-side signature lines apart.
        var s = new StackPanel { Margin = new Thickness(0, 0, 4 * Dip, 0) };
        // The rule has no width set, so it stretches across the panel, and the label is centred
        // beneath it.
        s.Children.Add(new Rectangle { Height = 0.8, Fill = Ink });
        s.Children.Add(new TextBlock
        {
            Text = label, FontSize = 7.5 * 1.333, Foreground = Muted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, FontFamily = Sans,
        });
        return s;
    }

    private static FrameworkElement Footer(string left, string right)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 1.5 * Dip, 0, 0) };
        var r = new TextBlock { Text = right, FontSize = 6.5 * 1.333, Foreground = Muted, FontFamily = Sans };
        // The right text is docked first so it claims its width; the left text is the last child
        // and fills what remains.
        DockPanel.SetDock(r, Dock.Right);
        panel.Children.Add(r);
        panel.Children.Add(new TextBlock { Text = left, FontSize = 6.5 * 1.333, Foreground = Muted, FontFamily = Sans });
        return panel;
    }

    private static FrameworkElement CutLine() => new DockPanel
    {
        Margin = new Thickness(0, 4 * Dip, 0, 4 * Dip),
        Children =
        {
            new TextBlock { Text = "✂ cut here ", FontSize = 7 * 1.333, Foreground = Muted, FontFamily = Sans },
            new System.Windows.Shapes.Line { X1 = 0, X2 = 2000, Stroke = Muted, StrokeThickness = 0.8, StrokeDashArray = new DoubleCollection { 4, 3 }, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    // ============================================================ exam pages

    private static Border Wrap(FrameworkElement child, double margin)
    {
        // Only the left and right sides are padded, so vertical spacing is left to the child.
        return new Border { Padding = new Thickness(margin, 0, margin, 0), Child = child };
    }

    private static FixedPage NewPage(FixedDocument doc, bool landscape)
    {
        // Landscape swaps the A4 width and height.
        var page = new FixedPage { Width = landscape ? A4.Height : A4.Width, Height = landscape ? A4.Width : A4.Height, Background = Brushes.White };
        // The page is added to the document before it is returned, so whatever the caller draws
        // lands in the document.
        doc.Pages.Add(new PageContent { Child = page });
        return page;
    }

    private static void Place(FixedPage page, UIElement element, double left, double top)
    {
        FixedPage.SetLeft(element, left);
        FixedPage.SetTop(element, top);
        page.Children.Add(element);
        // After each placement the whole page is measured, arranged and updated at its full size,
        // so the children's laid-out sizes are current for the next placement. Each call therefore
        // lays out the page again.
        page.Measure(new Size(page.Width, page.Height));
        page.Arrange(new Rect(0, 0, page.Width, page.Height));
        page.UpdateLayout();
    }

    // ------------------------------------------------------------ small bits

    private static string S(JsonElement e, string name)
    {
        // A non-object element or a missing property yields "" instead of throwing.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return "";
        // JSON null becomes "". Any other value is returned through ToString, which gives the text
        // of a string and the raw JSON text of a number.
        return v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? "" : v.ToString();
    }

    /// Trim a money string that has crossed JSON back to its printed form
    /// ("20000.0000" → "20,000", "0.0000" → "0").
    private static string Rs(string amount)
    {
        // Text that is not a number is returned unchanged.
        if (!decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) return amount;
        // Whole amounts lose their decimals and fractional amounts keep two: "1234.5" becomes
        // "1,234.50". The invariant culture keeps the comma separators the same on every machine.
        return (v % 1 == 0 ? v.ToString("#,0", CultureInfo.InvariantCulture) : v.ToString("#,0.00", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Codes not listed here are shown as they stand.
    /// </summary>
    private static string Method(string m) => m switch
    {
        "cash" => "Cash",
        "bank_challan" => "Bank challan",
        "bank_transfer" => "Bank transfer",
        "cheque" => "Cheque",
        "online" => "Online",
        _ => m,
    };

    // ============================================================ to-print

    /// Whether the kind is one of the four exam documents; every other kind
    /// is the to-print family.
    public static bool IsExamDocument(string kind) =>
        kind == "result_card" || kind == "admit_card" || kind == "date_sheet" || kind == "gazette";

    /// <summary>
    /// A kind outside the four cases leaves the FixedDocument with no pages.
    /// </summary>
    private static FixedDocument ExamDocument(FrozenDocument doc)
    {
        var f = new FixedDocument();
        switch (doc.Kind)
        {
            case "result_card": ResultCard(f, doc); break;
            // The admit-card builder takes a list of documents, so a single document is passed in
            // as a one-element array.
            case "admit_card": AdmitCardPages(f, [doc]); break;
            case "date_sheet": DateSheetPages(f, doc); break;
            case "gazette": GazettePages(f, doc); break;
        }
        return f;
    }

    /// <summary>
    /// A result code not found in ResultLabel is printed as it is.
    /// </summary>
    private static string Res(string r) => ResultLabel.GetValueOrDefault(r, r);
}
