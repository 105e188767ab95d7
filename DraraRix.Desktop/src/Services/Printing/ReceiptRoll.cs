/*
 * Turns a frozen receipt into a single-page till-roll slip. Build chooses which copies to print
 * from the layout's "copies" list. For each copy it repeats the lines from Lines, adding an
 * upper-cased copy label and, when asked, a cut line between copies. Render turns those lines into
 * WPF elements stacked at the printable width and sizes one FixedPage to their measured height.
 * Str and Array read the JSON leniently: a missing, null or wrong-kind value gives "" or nothing,
 * so absent fields drop out instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Client;

namespace DraraRix.Desktop.Services.Printing;

/// <summary>
/// A fee receipt as a till-roll slip: the school, the receipt's particulars, each student's lines,
/// the amount, as <see cref="RollLine"/>s drawn one under another at the roll's printable width.
/// Each chosen copy follows the last, with a cut line between copies when asked.
/// </summary>
public static class ReceiptRoll
{
    public static FixedDocument Build(FrozenDocument doc, IReadOnlyCollection<string>? copies, Paper paper, bool cutBetweenCopies)
    {
        // A null copies means every copy in the layout; otherwise only copies whose "key" is
        // listed are kept.
        var labels = Array(doc.Layout, "copies")
            .Where(c => copies is null || copies.Contains(Str(c, "key")))
            .Select(c => Str(c, "label")).ToList();
        // A layout with no copies still prints one copy, with no label. A filter that matches
        // nothing leaves the list empty, giving a page with no lines.
        if (labels.Count == 0 && copies is null) labels.Add("");
        var lines = new List<RollLine>();
        for (var i = 0; i < labels.Count; i++)
        {
            if (i > 0 && cutBetweenCopies) lines.Add(new RollLine(RollKind.Cut));
            if (labels[i].Length > 0) lines.Add(new RollLine(RollKind.Center, labels[i].ToUpperInvariant(), Small: true));
            lines.AddRange(Lines(doc));
        }
        return Render(lines, paper);
    }

    /// <summary>The lines of one copy.</summary>
    public static IEnumerable<RollLine> Lines(FrozenDocument doc)
    {
        var b = doc.Branding;
        var d = doc.Data;
        // A refund is either a refund_receipt document or data whose "kind" is set to anything but
        // "payment". For example, kind "refund" is a refund, while a missing kind counts as a
        // payment unless the document kind says otherwise.
        var refund = doc.Kind == "refund_receipt" || Str(d, "kind") is { Length: > 0 } k && k != "payment";
        yield return new RollLine(RollKind.Center, Str(b, "school_name"), Bold: true, Pt: 10);
        if (Str(b, "campus_name") is { Length: > 0 } campus) yield return new RollLine(RollKind.Center, campus, Small: true);
        yield return new RollLine(RollKind.Rule);
        yield return new RollLine(RollKind.Pair, refund ? "Refund no" : "Receipt no", Str(d, "receipt_no"), Bold: true);
        yield return new RollLine(RollKind.Pair, "Date", Str(d, "posted_at"));
        if (Str(d, "method") is { Length: > 0 } method) yield return new RollLine(RollKind.Pair, "Method", method);
        if (Str(d, "family_code") is { Length: > 0 } family) yield return new RollLine(RollKind.Pair, "Family", family);
        if (Str(d, "reference") is { Length: > 0 } reference) yield return new RollLine(RollKind.Pair, "Reference", reference);
        yield return new RollLine(RollKind.Rule);
        foreach (var s in Array(d, "students"))
        {
            // The class is added after a middle dot only when it is non-empty, e.g. "Ali · 5B",
            // otherwise just "Ali".
            yield return new RollLine(RollKind.Text, Str(s, "name") + (Str(s, "class") is { Length: > 0 } c ? " · " + c : ""), Bold: true);
            foreach (var l in Array(s, "lines"))
                yield return new RollLine(RollKind.Pair, Str(l, "label"), Money(Str(l, "amount")), Small: true);
        }
        yield return new RollLine(RollKind.Rule);
        // The label follows the same refund test as the number heading above.
        yield return new RollLine(RollKind.Pair, refund ? "Amount returned" : "Amount received", Money(Str(d, "amount")), Bold: true, Pt: 10);
        yield return new RollLine(RollKind.Space);
        yield return new RollLine(RollKind.Center, "Printed from DraraRix", Small: true, Italic: true);
    }

    private static FixedDocument Render(IReadOnlyList<RollLine> lines, Paper paper)
    {
        var width = paper.PrintableWidthMm * Paper.DipPerMm;
        var font = Application.Current?.TryFindResource("FontSans") as FontFamily ?? new FontFamily("Segoe UI");
        var urdu = Application.Current?.TryFindResource("FontUrdu") as FontFamily ?? font;
        var stack = new StackPanel { Width = width };
        // Sizes are in points and converted to device-independent pixels by 96/72; Small takes off
        // one point first. Pt 10 with Small gives 9 pt, which is 12 DIP.
        TextBlock Text(RollLine l, string text, TextAlignment align) => new()
        {
            Text = text, FontFamily = l.Urdu ? urdu : font, FontSize = (l.Small ? l.Pt - 1 : l.Pt) * 96 / 72,
            FontWeight = l.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = l.Italic ? FontStyles.Italic : FontStyles.Normal,
            TextAlignment = align, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Black,
        };
        foreach (var l in lines)
        {
            // Logo lines are drawn as centred text. Any kind not listed, such as Space, becomes an
            // 8 DIP gap. Cut is a fainter rule with wider margins than Rule.
            FrameworkElement e = l.Kind switch
            {
                RollKind.Logo or RollKind.Center => Text(l, l.Left, TextAlignment.Center),
                RollKind.Text => Text(l, l.Left, TextAlignment.Left),
                RollKind.Pair => Pair(Text(l, l.Left, TextAlignment.Left), Text(l, l.Right, TextAlignment.Right)),
                RollKind.Rule => new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 3, 0, 3) },
                RollKind.Cut => new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 12, 0, 12), Opacity = 0.5 },
                _ => new Border { Height = 8 },
            };
            stack.Children.Add(e);
        }
        // The infinite height lets DesiredSize report the full slip length; the arrange step lays
        // the children out before the panel is placed on the page.
        stack.Measure(new Size(width, double.PositiveInfinity));
        stack.Arrange(new Rect(0, 0, width, stack.DesiredSize.Height));
        // Half the unprintable width goes on each side, so the content sits centred on the paper.
        var margin = (paper.WidthDip - width) / 2;
        // The page is exactly as long as the content plus 4 mm above and 4 mm below.
        var page = new FixedPage { Width = paper.WidthDip, Height = stack.DesiredSize.Height + 8 * Paper.DipPerMm, Background = Brushes.White };
        FixedPage.SetLeft(stack, margin);
        FixedPage.SetTop(stack, 4 * Paper.DipPerMm);
        page.Children.Add(stack);
        var document = new FixedDocument();
        document.Pages.Add(new PageContent { Child = page });
        return document;
    }

    /// <summary>
    /// The right cell is docked and added first, so it keeps its own width; the left cell, added
    /// last, fills what remains.
    /// </summary>
    private static FrameworkElement Pair(FrameworkElement left, FrameworkElement right)
    {
        var dock = new DockPanel();
        DockPanel.SetDock(right, Dock.Right);
        dock.Children.Add(right);
        dock.Children.Add(left);
        return dock;
    }

    /// <summary>
    /// Invariant parsing accepts "1,500.50" but not "Rs 1500"; text that does not parse is printed
    /// as sent.
    /// </summary>
    private static string Money(string amount) =>
        decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? Pkr.Format(v) : amount;

    /// <summary>
    /// Numbers come back as their raw JSON text, and strings as their value.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? v.ToString() : "";

    private static IEnumerable<JsonElement> Array(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
}
