/*
 * Supplies the shared palettes, fonts, label tables and small text and row builders that
 * DocumentPages uses to lay out printable WPF pages. All static fields are set once by the type
 * initializer, so the font lookups through Application.Current need a running application whose
 * resources define FontSans, FontUrdu and FontDisplay. The builders return TextBlocks or bordered
 * Grids for callers to place. AddPair and AddTableRow append to a caller's Grid and advance the
 * caller's row counter by ref, so one counter must be threaded through every call that fills the
 * same Grid. Bilingual pieces add an Urdu run only when the page is bilingual and the Urdu text is
 * non-empty.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DraraRix.Desktop.Services;

public static partial class DocumentPages
{
    /// <summary>
    /// Each name prefix (Ac, Css, Sheet, Gz, Rp, Fs, St, Tr) is a separate palette, and several
    /// repeat the same colours, such as the ink #0f1c2e under four prefixes, so editing one group
    /// leaves the others unchanged.
    /// </summary>
    private static readonly Brush AcInk = Hex("#0f1c2e");
    private static readonly Brush AcMuted = Hex("#5b6b80");
    private static readonly Brush AcNavy = Hex("#0e2a47");
    private static readonly Brush AcSign = Hex("#8796a8");
    private static readonly Brush AcDots = Hex("#dde3eb");
    private static readonly Brush AcRule = Hex("#e3e8ef");
    private static readonly Brush AcRed = Hex("#b42318");
    private static readonly Brush AcOff = Hex("#8a5a00");
    /// <summary>
    /// Header padding is 1.5 on every side, while body cells in the next field use 1.3 vertically,
    /// so body rows sit slightly tighter than the header.
    /// </summary>
    private static readonly Thickness AcThPad = new(1.5 * Dip, 1.5 * Dip, 1.5 * Dip, 1.5 * Dip);
    private static readonly Thickness AcTdPad = new(1.5 * Dip, 1.3 * Dip, 1.5 * Dip, 1.3 * Dip);
    /// <summary>
    /// Only these three keys have an Urdu title; any other key finds no entry.
    /// </summary>
    private static readonly Dictionary<string, string> UrTitles = new()
    {
        ["leaving"] = "سکول چھوڑنے کا سرٹیفکیٹ",
        ["character"] = "کریکٹر سرٹیفکیٹ",
        ["bonafide"] = "تصدیقِ طالب علم",
    };
    /// <summary>
    /// The constant 96 / 25.4 converts millimetres to device-independent pixels, 96 per inch over
    /// 25.4 mm per inch, applied to A4's 210 × 297 mm.
    /// </summary>
    private static readonly Size A4 = new(96.0 / 25.4 * 210, 96.0 / 25.4 * 297); // 793.7 x 1122.5 dip
    /// <summary>
    /// These RGB brushes match hex values used elsewhere: (14, 42, 71) is #0e2a47 and (15, 28, 46)
    /// is #0f1c2e.
    /// </summary>
    private static readonly Brush Navy  = new SolidColorBrush(Color.FromRgb(14, 42, 71));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(91, 107, 128));
    private static readonly Brush Line  = new SolidColorBrush(Color.FromRgb(201, 210, 222));
    private static readonly Brush Ink   = new SolidColorBrush(Color.FromRgb(15, 28, 46));
    /// <summary>
    /// FindResource throws when the key is missing; because this runs in the static initializer,
    /// such a failure makes every member of the class unusable, not just this field.
    /// </summary>
    private static readonly FontFamily Sans =
        (FontFamily)Application.Current.FindResource("FontSans");
    private static readonly FontFamily Urdu =
        (FontFamily)Application.Current.FindResource("FontUrdu");
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;
    private static readonly Brush CssInk = Hex("#121826");
    private static readonly Brush CssMuted = Hex("#4a5568");
    private static readonly Brush CssLine = Hex("#cbd2dd");
    private static readonly Brush CssRule = Hex("#e3e7ee");
    private static readonly Brush CssFaint = Hex("#98a2b3");
    private static readonly Dictionary<string, string> ResultLabel = new()
    {
        ["pass"] = "Pass",
        ["fail"] = "Fail",
        ["absent"] = "Absent",
        ["exempt"] = "Exempt",
        ["withheld"] = "Withheld",
        ["not_entered"] = "Not entered",
        ["incomplete"] = "Incomplete",
    };
    /// <summary>
    /// Unlike ResultLabel, this table has no entries for absent, exempt or not_entered, so lookups
    /// for those keys find nothing.
    /// </summary>
    private static readonly Dictionary<string, string> ResultUr = new()
    {
        ["pass"] = "کامیاب",
        ["fail"] = "ناکام",
        ["withheld"] = "روکا گیا",
        ["incomplete"] = "نامکمل",
    };
    /// <summary>
    /// Only grades A to D have words; any other grade string has no entry.
    /// </summary>
    private static readonly Dictionary<string, string> GradeWord = new()
    {
        ["A"] = "Excellent",
        ["B"] = "Good",
        ["C"] = "Satisfactory",
        ["D"] = "Needs improvement",
    };
    private static readonly Brush SheetNavy = Hex("#0e2a47");
    private static readonly Brush SheetInk = Hex("#0f1c2e");
    private static readonly Brush SheetMuted = Hex("#5b6b80");
    private static readonly Brush SheetRule = Hex("#8796a8");
    private static readonly Brush SheetDots = Hex("#dde3eb");
    private static readonly Brush PhotoLine = Hex("#c9d2de");
    private static readonly Brush GzSub = Hex("#475467");
    private static readonly Brush GzLabel = Hex("#667085");
    private static readonly Brush GzLine = Hex("#e4e7ec");
    private static readonly Brush GzZebra = Hex("#f9fafb");
    private static readonly Brush GzAvg = Hex("#eef3f8");
    private static readonly Brush GzFail = Hex("#b42318");
    private static readonly Brush GzSign = Hex("#98a2b3");
    /// <summary>
    /// Keyed by position 1, 2 and 3 only; any other rank has no medal colour.
    /// </summary>
    private static readonly Dictionary<int, Brush> Medal = new()
    {
        [1] = Hex("#d4a017"),
        [2] = Hex("#9aa4b1"),
        [3] = Hex("#b87333"),
    };
    private static readonly FontFamily Display =
        (FontFamily)Application.Current.FindResource("FontDisplay");
    private static readonly Brush RpNavy = Hex("#0e2a47");
    private static readonly Brush RpMeta = Hex("#4a5568");
    private static readonly Brush RpLabel = Hex("#667085");
    private static readonly Brush RpCellLine = Hex("#cbd2dd");
    private static readonly Brush RpRowLine = Hex("#e3e7ee");
    private static readonly Brush RpHeadLine = Hex("#121826");
    private static readonly Brush RpFoot = Hex("#98a2b3");
    private static readonly Brush RpNetLabel = Hex("#bfd3e5");
    private static readonly Brush FsInk = Hex("#0f1c2e");
    private static readonly Brush FsMuted = Hex("#5b6b80");
    private static readonly Brush FsRule = Hex("#8796a8");
    private static readonly Brush FsDots = Hex("#dde3eb");
    private static readonly Brush FsCredit = Hex("#0f766e");
    private static readonly Brush FsSub = Hex("#6b7280");
    private static readonly Brush StInk = Hex("#0f1c2e");
    private static readonly Brush StMuted = Hex("#5b6b80");
    private static readonly Brush StLine = Hex("#c9d2de");
    private static readonly Brush StNavy = Hex("#0e2a47");
    private static readonly Brush StDots = Hex("#dde3eb");
    private static readonly Brush StSign = Hex("#8796a8");
    private static readonly Brush StRule = Hex("#e3e8ef");
    private static readonly Brush StRed = Hex("#b42318");
    private static readonly Brush StAmber = Hex("#b54708");
    private static readonly Brush StOffBg = Hex("#eef1f4");
    private static readonly Brush StOffFg = Hex("#9aa5b1");
    /// <summary>
    /// The comma-separated string is a fallback list: WPF uses the first listed family that is
    /// installed.
    /// </summary>
    private static readonly FontFamily StMono = new("Cascadia Code, Consolas");
    private static readonly Brush TrRule = new SolidColorBrush(Color.FromRgb(135, 150, 168));
    private static readonly Brush TrDots = new SolidColorBrush(Color.FromRgb(221, 227, 235));
    private static readonly Brush TrTick = new SolidColorBrush(Color.FromRgb(154, 165, 177));

    /// <summary>
    /// Headers are upper-cased with the invariant culture, so the result does not change with the
    /// user's locale.
    /// </summary>
    internal static TextBlock AcHead(string t, bool right = false) =>
        X(t.ToUpperInvariant(), 7.0, AcMuted, FontWeights.Bold,
            right ? TextAlignment.Right : TextAlignment.Left, null, true);

    /// <summary>
    /// The final argument is true only for a left-aligned cell without nowrap; right-aligned cells
    /// always get false.
    /// </summary>
    internal static TextBlock AcCell(string t, bool right = false, bool bold = false, bool nowrap = false) =>
        X(t, 9.0, AcInk, bold ? FontWeights.Bold : FontWeights.Normal,
            right ? TextAlignment.Right : TextAlignment.Left, null, !right && !nowrap);

    /// <summary>An English label, with the Urdu after it when the page is bilingual.</summary>
    private static FrameworkElement FieldLabel(bool urdu, string en, string u, double pt = 8.0,
        Brush brush = null, FontWeight? weight = null)
    {
        var t = new TextBlock
        {
            FontSize = pt * Pt,
            Foreground = brush ?? Muted,
            FontFamily = Sans,
            FontWeight = weight ?? FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        t.Inlines.Add(new Run(en));
        // When urdu is true, u must be non-null, since u.Length is read; when urdu is false the
        // short-circuit skips u entirely.
        if (urdu && u.Length > 0)
        {
            // The Urdu run keeps Muted and normal weight even when the English part is coloured or
            // bold, and it is 95% of the English size, e.g. 8 pt gives 7.6 pt.
            t.Inlines.Add(new Run("  " + u) { FontFamily = Urdu, FontSize = pt * 0.95 * Pt,
                Foreground = Muted, FontWeight = FontWeights.Normal });
        }
        return t;
    }

    /// <summary>A section: an underlined heading in the school colour, then its body.</summary>
    private static FrameworkElement HeadedBlock(bool urdu, Brush school, string en, string u, FrameworkElement body)
    {
        var c = new StackPanel { Margin = new(0, 2 * Dip, 0, 0) };
        // Only the English heading is upper-cased; the Urdu text passes through unchanged.
        var head = FieldLabel(urdu, en.ToUpperInvariant(), u, 8.0, school, FontWeights.Bold);
        // The 1.2 bottom border in the school brush draws the underline, and the padding keeps it
        // just below the heading text.
        c.Children.Add(new Border
        {
            BorderBrush = school,
            BorderThickness = new(0, 0, 0, 1.2),
            Padding = new(0, 0, 0, 0.8 * Dip),
            Margin = new(0, 0, 0, Dip),
            Child = head,
        });
        c.Children.Add(body);
        return c;
    }

    /// <summary>
    /// Each tuple is (header text, right-align flag, column width); the Grid gets one column per
    /// tuple, and all headers go into row 0.
    /// </summary>
    internal static Grid TableHead(IReadOnlyList<(string, bool, GridLength)> cols)
    {
        var g = new Grid();
        foreach (var c in cols)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = c.Item3 });
        AddRow(g, 0, cols.Select<(string, bool, GridLength), FrameworkElement>(c =>
            Th(c.Item1.ToUpperInvariant(), c.Item2)).ToArray(), true);
        return g;
    }

    /// <summary>One labelled form field: the label on the left, the value beside it.</summary>
    private static FrameworkElement FieldRow(bool urdu, string en, string u, string value, bool big = false)
    {
        var box = new Grid { Margin = new(0, 0.85 * Dip, 0, 0.85 * Dip) };
        // The label column is a fixed 38 × Dip wide, and the value column takes the remaining
        // width, so long labels are cut with the ellipsis set in FieldLabel.
        box.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38 * Dip) });
        box.ColumnDefinitions.Add(new ColumnDefinition());
        box.Children.Add(FieldLabel(urdu, en, u));
        var val = T(value, big ? 10.5 : 8.3, FontWeights.SemiBold, Ink, false);
        Grid.SetColumn(val, 1);
        box.Children.Add(val);
        // The thin bottom border in Line separates stacked field rows.
        return new Border { BorderBrush = Line, BorderThickness = new(0, 0, 0, 0.6), Child = box };
    }

    private static void AddRun(TextBlock p, string text, bool bold = false)
    {
        // The run sets only weight, so its font and size come from the TextBlock it is added to.
        p.Inlines.Add(new Run(text) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
    }

    internal static FrameworkElement SubjectLine(JsonElement l, string suffix = "")
    {
        var t = new TextBlock
        {
            FontFamily = Sans,
            FontSize = 8.3 * Pt,
            Foreground = CssInk,
            TextWrapping = TextWrapping.Wrap,
        };
        // The suffix is appended to the English subject only, before any Urdu part.
        t.Inlines.Add(new Run(S(l, "subject") + suffix));
        var ur = S(l, "subject_ur");
        // The Urdu part, with its muted " · " separator, is added only when subject_ur is non-null
        // and non-empty.
        if (ur != null && ur.Length > 0)
        {
            t.Inlines.Add(new Run(" · ") { Foreground = CssMuted });
            t.Inlines.Add(new Run(ur) { FontFamily = Urdu, Foreground = CssMuted });
        }
        TightLines(t, 8.3);
        return t;
    }

    internal static TextBlock CssText(string text, TextAlignment align = TextAlignment.Left, bool bold = false) =>
        X(text, 8.3, CssInk, bold ? FontWeights.Bold : default(FontWeight?), align, null,
            align == TextAlignment.Left);

    internal static TextBlock CssBold(string text, TextAlignment align = TextAlignment.Left) =>
        X(text, 9.5, CssInk, FontWeights.Bold, align, null, false);

    internal static TextBlock SheetText(string t) =>
        X(t, 9.5, SheetInk, FontWeights.SemiBold, TextAlignment.Left, null, true);

    internal static FrameworkElement ReportHeading(string text)
    {
        var value = X(text, 10.5, RpNavy, FontWeights.Bold, TextAlignment.Left, null, true);
        value.Margin = new(0, 6 * Dip, 0, 2 * Dip);
        return value;
    }

    internal static TextBlock FsCell(string text, bool num = false, Brush color = null, bool bold = false, bool wrap = true) =>
        X(text, 9.0, color ?? FsInk, bold ? FontWeights.Bold : FontWeights.Normal,
            num ? TextAlignment.Right : TextAlignment.Left, null, !num & wrap);

    private static void AddPair(FrameworkElement a, FrameworkElement b, GridLength height, Brush under, bool dotted, Brush over, Grid g, ref int r)
    {
        g.RowDefinitions.Add(new RowDefinition { Height = height });
        // m and n are aliases of a and b, so the shared margin is set on both, and b's margin is
        // then replaced to add a 3 × Dip gap after the label.
        a.VerticalAlignment = b.VerticalAlignment = VerticalAlignment.Center;
        var m = a;
        var n = b;
        {
            var t = new Thickness(0, Dip, 0, Dip);
            n.Margin = t;
            m.Margin = t;
            Grid.SetRow(a, r);
            Grid.SetRow(b, r);
            Grid.SetColumn(b, 1);
            b.Margin = new(3 * Dip, Dip, 0, Dip);
            g.Children.Add(a);
            g.Children.Add(b);
            // The rules span 2 columns to cover label and value; only the bottom rule can be
            // dotted, and both are 1 thick.
            if (under != null)
            { g.Children.Add(Rule(r, 2, under, 1, dotted, VerticalAlignment.Bottom)); }
            if (over != null)
            { g.Children.Add(Rule(r, 2, over, 1, false, VerticalAlignment.Top)); }
            // Incrementing the ref counter leaves r at the next free row, e.g. a call with r = 3
            // fills row 3 and returns with r = 4.
            r++;
        }
    }

    private static void AddTableRow(FrameworkElement[] cells, Thickness padding, Brush under, double underPx, Brush over, double overPx, Grid table, int colCount, ref int row)
    {
        // A parameterless RowDefinition has star height by default.
        table.RowDefinitions.Add(new RowDefinition());
        // Cell i goes into column i, so cells should not outnumber the table's columns; WPF places
        // any out-of-range column index in the last column.
        for (var i = 0; i < cells.Length; i++)
        {
            var p = new Border { Padding = padding, Child = cells[i] };
            Grid.SetRow(p, row);
            Grid.SetColumn(p, i);
            table.Children.Add(p);
        }
        // The rules span colCount columns, e.g. 3 cells at row 4 give Borders at (4,0), (4,1) and
        // (4,2), rules across 3 columns, and row then becomes 5.
        if (under != null) { table.Children.Add(Rule(row, colCount, under, underPx, false, VerticalAlignment.Bottom)); }
        if (over != null) { table.Children.Add(Rule(row, colCount, over, overPx, false, VerticalAlignment.Top)); }
        row++;
    }

    internal static TextBlock StHead(string text, bool right = false) =>
        X(text.ToUpperInvariant(), 7.5, StMuted, FontWeights.Bold,
            right ? TextAlignment.Right : TextAlignment.Left, null, true);

    /// <summary>
    /// Builds the TextBlock directly, always wrapping, with the sans font and Ink unless another
    /// colour is given.
    /// </summary>
    internal static TextBlock Para(string text, double pt, FontWeight? weight = null, Brush color = null, TextAlignment align = TextAlignment.Left) =>
        new TextBlock
        {
            Text = text,
            FontSize = pt * Pt,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = color ?? Ink,
            FontFamily = Sans,
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
        };
}
