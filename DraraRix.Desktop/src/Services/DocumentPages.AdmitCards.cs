using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;

namespace DraraRix.Desktop.Services;

// Document → page: build the *framework elements* (the exact HTML/CSS → WPF
// translation the renderer uses) and package them as paginated FixedDocuments,
// which are the one thing both the screen (DocumentViewer) and the printer
// (PrintDialog.PrintDocument) accept.
public static partial class DocumentPages
{
    public static FixedDocument AdmitCards(IReadOnlyList<Client.FrozenDocument> docs)
    {
        var fixedDoc = new FixedDocument();
        AdmitCardPages(fixedDoc, docs);
        return fixedDoc;
    }

    /// Admit-card slips: through the sheet composer when the layout is not legacy,
    /// otherwise two slips stacked on each A4 page with 8 mm margins.
    private static void AdmitCardPages(FixedDocument fixedDoc, IReadOnlyList<Client.FrozenDocument> docs)
    {
        // Only the first document's layout decides the path for the whole batch.
        if (docs.Count > 0 && !DraraRix.Documents.PageLayout.IsLegacy(docs[0].Layout))
        {
            // Each slip is passed as a factory, so the composer builds the element only when it
            // places it.
            SheetComposer.Compose(fixedDoc, DraraRix.Documents.PageLayout.Plan("admit_card", docs[0].Layout),
                docs.Select(d => (Func<FrameworkElement>)(() => Slip(d))).ToList());
            return;
        }
        // Documents are taken in pairs, one page per pair. An odd count leaves the last page with
        // a single slip, and an empty list adds no pages.
        for (var i = 0; i < docs.Count; i += 2)
        {
            var page = NewPage(fixedDoc, false);
            var stack = new StackPanel { Width = 194 * Dip };
            stack.Children.Add(Slip(docs[i]));
            if (i + 1 < docs.Count)
            {
                var second = Slip(docs[i + 1]);
                // The 5 mm top margin is set only on the second slip, so the gap sits between the
                // two slips and not above the first.
                second.Margin = new Thickness(0, 5 * Dip, 0, 0);
                stack.Children.Add(second);
            }
            Place(page, stack, 8 * Dip, 8 * Dip);
        }
    }

    /// "Title: value" with the label bold and a block-level bottom margin (CSS mm),
    /// mirroring the renderer's `Para` chrome spacing.
    private static TextBlock Labelled(string label, string text, double bottomMm)
    {
        var t = new TextBlock
        {
            FontFamily = Sans,
            FontSize = 12,
            Foreground = CssInk,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, bottomMm * Dip),
        };
        t.Inlines.Add(new Run(label + " ") { FontWeight = FontWeights.Bold });
        t.Inlines.Add(new Run(text));
        return t;
    }

    /// <summary>CSS #RRGGBB as a frozen brush.</summary>
    private static SolidColorBrush Hex(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>CSS `fr`: a fraction of the remaining width, not px units.</summary>
    private static GridLength Star(double w) => new(w, GridUnitType.Star);

    /// A text run in CSS pt, sans by default, wrapping unless told not to.
    private static TextBlock X(string text, double pt, Brush color, FontWeight? weight = null,
        TextAlignment align = TextAlignment.Left, FontFamily font = null, bool wrap = true)
    {
        var t = new TextBlock { Text = text, FontSize = pt * Pt, Foreground = color };
        t.FontWeight = weight ?? FontWeights.Normal;
        t.FontFamily = font ?? Sans;
        t.TextAlignment = align;
        t.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        return t;
    }

    /// Right-to-left Urdu text with a fixed 1.6 line height.
    private static TextBlock UrduText(string text, double pt, Brush color, HorizontalAlignment align) =>
        new()
        {
            Text = text,
            FontFamily = Urdu,
            FontSize = pt * Pt,
            Foreground = color,
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            LineHeight = pt * Pt * 1.6,
        };

    private static void TightLines(TextBlock t, double pt)
    {
        t.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        // Line spacing is fixed at 1.75 × the size, independent of the font's own metrics, e.g. 10
        // pt gives 17.5 pt lines.
        t.LineHeight = pt * Pt * 1.75;
    }

    /// A definition-list value: semibold ink.
    private static TextBlock Dd(string text, double pt) => X(text, pt, CssInk, FontWeights.SemiBold);

    /// <summary>A logo square drawn by <see cref="SchoolMark"/>.</summary>
    private static FrameworkElement Logo(JsonElement b, double size, double radius,
        Brush background, double initialPt, FontFamily font = null) =>
        SchoolMark.Element(b, size);

    /// <summary>A data-URI → a decoded, frozen image (OnLoad caching so the WPF
    /// element stays releasable and XPS serialisation has stable pixels).</summary>
    private static BitmapImage DataUri(string uri)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.StreamSource = new MemoryStream(Convert.FromBase64String(
            uri[(uri.IndexOf("base64,", StringComparison.Ordinal) + 7)..]));
        // OnLoad reads the whole stream during EndInit, so the pixels are decoded before Freeze
        // and the stream is no longer read afterwards.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    private static JsonElement Obj(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Object ? v : default;

    private static IEnumerable<JsonElement> Arr(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : default;

    private static double? Dbl(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        ? v.ValueKind switch
        {
            JsonValueKind.Number => v.GetDouble(),
            JsonValueKind.String => double.TryParse(v.GetString(), NumberStyles.Float, En, out var d) ? d : null,
            _ => null,
        } : null;

    /// <summary>
    /// The value is truncated toward zero and not rounded, e.g. "2.9" → 2.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        Dbl(e, name) is { } v ? (int)v : null;

    /// A number rendered as the person typed it: the JSON number's raw token,
    /// otherwise the value as a string.
    private static string Raw(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return "";
        // A JSON number keeps its raw token, so "1.50" is not reformatted; any other kind is read
        // through S.
        return v.ValueKind == JsonValueKind.Number ? v.GetRawText() : S(e, name);
    }

    private static string Fmt(JsonElement e, string name)
    {
        var s = Raw(e, name);
        // A missing property, or a non-number that yields an empty string, prints as an em dash.
        if (s.Length == 0) return "—";
        // A value with a decimal point drops its trailing zeros and then a bare point, e.g.
        // "12.50" → "12.5" and "3.0" → "3". Integers are left alone, so "100" keeps its zeros.
        return s.Contains('.') ? s.TrimEnd('0').TrimEnd('.') : s;
    }

    /// <summary>
    /// Two decimals with grouping, then trailing zeros and the point are stripped, e.g. 1234.5 →
    /// "1,234.50" → "1,234.5" and 2 → "2.00" → "2".
    /// </summary>
    private static string Trim2(double v) => v.ToString("#,0.00", En).TrimEnd('0').TrimEnd('.');

    /// <summary>
    /// 11, 12 and 13 take "th" despite their last digit, e.g. 111 → "111th" but 121 → "121st". The
    /// check is on n % 100, so 112 and 213 are covered too.
    /// </summary>
    private static string Ord(int n) => n + (n % 100 is 11 or 12 or 13 ? "th" :
        (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" });

    /// ISO y-m-d → "dd MMM yyyy", falling back to the raw value.
    private static string Dmy(string ymd) =>
        DateOnly.TryParse(ymd, En, out var d) ? d.ToString("dd MMM yyyy", En) : ymd;

    // ── ADMIT CARD ──

    private static double MeasureHeight(FrameworkElement e, double width)
    {
        // Height is unbounded, so the result is the natural height at this width with wrapping
        // applied.
        e.Measure(new Size(width, double.PositiveInfinity));
        return e.DesiredSize.Height;
    }

    // ── SHARED HELPERS ──

    /// A two-column definition list — the renderer's `dl`: dt column sized by its
    /// widest term (so values line up), both columns' rows aligned. `gapMm` is the
    /// gap between rows.
    private static Grid Dl(double pt, Brush dtColor, double gapMm, params (string Term, FrameworkElement Value)[] rows) =>
        DlCols(pt, dtColor, gapMm, GridLength.Auto, rows);

    private static Grid DlCols(double pt, Brush dtColor, double gapMm, GridLength dtWidth,
        params (string Term, FrameworkElement Value)[] rows)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = dtWidth });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition());
            var term = X(rows[i].Term, pt, dtColor);
            // The gap applies below every row except the last, so the list adds no trailing space.
            // The 3 mm right margin keeps terms clear of their values.
            term.Margin = new Thickness(0, 0, 3 * Dip, i < rows.Length - 1 ? gapMm * Dip : 0);
            term.VerticalAlignment = VerticalAlignment.Center;
            var value = rows[i].Value;
            value.Margin = new Thickness(0, 0, 0, i < rows.Length - 1 ? gapMm * Dip : 0);
            value.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(term, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            grid.Children.Add(term);
            grid.Children.Add(value);
        }
        return grid;
    }

    /// Left and right content docked to the block's two edges; `topMm` is the
    /// block's top margin.
    private static FrameworkElement Spread(FrameworkElement left, FrameworkElement right, double topMm)
    {
        var dock = new DockPanel { Margin = new Thickness(0, topMm * Dip, 0, 0) };
        // The right element is added first and docked right, so the left element, added last,
        // fills the remaining width.
        DockPanel.SetDock(right, Dock.Right);
        dock.Children.Add(right);
        dock.Children.Add(left);
        return dock;
    }
}
