/*
 * Builds the landscape result gazette as pages of a WPF FixedDocument from a frozen document's
 * JSON, along with small cell helpers and the finance-report entry point. GazettePages collects a
 * flat list of blocks in reading order: the header, the class snapshot, the column header, one
 * grid per student row, the averages footer, and then the footnote with signatures. It hands these
 * to Flow, along with the usable page size, a test that marks table rows, and a factory for fresh
 * header rows. Each page it returns is placed with 11 mm and 10 mm offsets. The student rows and
 * the footer share one column-width array, so their cells line up.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Client;
using WFGraphics = System.Windows.Media;

namespace DraraRix.Desktop.Services;

/// <summary>Builds the exact formal result card from a frozen document —
/// the one card design for both preview and print.</summary>
public static partial class DocumentPages
{
    /// <summary>Print option: the result gazette on landscape A4 —
    /// school header, class snapshot, the full result table and the
    /// per-subject averages, with the table header repeated on every
    /// page.</summary>
    private static void GazettePages(FixedDocument fixedDoc,
        FrozenDocument doc)
    {
        // data holds the gazette content, and b holds the school branding fields read for the
        // header.
        var data   = doc.Data;
        var b      = doc.Branding;
        var stats  = Obj(data, "stats");
        var section = Obj(data, "section");
        // This is materialised once because subjects is walked several times: for the column
        // widths, inside every row, in the footer, and in the header-row factory.
        var subjects = Arr(data, "subjects").ToList();

        // Sizes are in millimetres, converted to device-independent pixels.
        // 297 mm less 2 × 11 mm; this must agree with the 11 mm left margin passed to Place below.
        const double page = 275 * Dip;    // A4 landscape width less 11mm margins
        const double pageH = 190 * Dip;   // A4 landscape height less 10mm margins
        var blocks = new List<FrameworkElement>();

        // Header, then a thin rule.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var logo = Logo(b, 13 * Dip, 2 * Dip, SheetNavy, 15, Display);
        logo.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(logo);
        var school = new StackPanel { Margin = new Thickness(5 * Dip, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        school.Children.Add(Text(S(b, "school_name"), 15, SheetNavy, FontWeights.Bold, TextAlignment.Left, Display, true));
        // The address is appended after a middle dot only when it is non-empty, so a campus
        // without an address shows just its name, with no trailing separator.
        school.Children.Add(Text(S(b, "campus_name") + (S(b, "campus_address") is { Length: > 0 } a ? " · " + a : ""),
            8.5, GzSub, null, TextAlignment.Left, null, true));
        Grid.SetColumn(school, 1);
        grid.Children.Add(school);
        var hex = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        hex.Children.Add(Text("RESULT GAZETTE", 12, SheetNavy, FontWeights.Bold, TextAlignment.Right, Display, false));
        hex.Children.Add(Text(S(data, "exam") + " · " + S(section, "label"), 8.5, GzSub,
            null, TextAlignment.Right, null, false));
        Grid.SetColumn(hex, 2);
        grid.Children.Add(hex);

        blocks.Add(new Border
        {
            BorderBrush = SheetNavy,
            BorderThickness = new Thickness(0, 0, 0, 0.6 * Dip),
            Padding = new Thickness(0, 0, 0, 3.5 * Dip),
            Child = grid,
        });

        // Class snapshot.
        var snap = new Grid { Margin = new Thickness(0, 4 * Dip, 0, 4 * Dip) };
        // Grades are shown only when stats.grades is a JSON object. Names are sorted ordinally, so
        // {"B":3,"A":5} becomes "A 5 · B 3". A missing or empty object gives "" and later the
        // dash.
        string gradesOut = Obj(stats, "grades").ValueKind == JsonValueKind.Object
            ? string.Join(" · ", Obj(stats, "grades").EnumerateObject()
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .Select(p => p.Name + " " + p.Value.ToString()))
            : "";
        // Each tuple holds a label, a value and a value font size. The grades string can run long,
        // so it gets 9 instead of 13. A percent sign is added only when the underlying number is
        // present.
        var cells = new[]
        {
            ("Students", S(stats, "students"), 13.0),
            ("Complete results", S(stats, "appeared"), 13.0),
            ("Passed", S(stats, "passed"), 13.0),
            ("Pass rate", N(Dbl(stats, "pass_rate")) + (Dbl(stats, "pass_rate") is null ? "" : "%"), 13.0),
            ("Class average", N(Dbl(stats, "average")) + (Dbl(stats, "average") is null ? "" : "%"), 13.0),
            ("Grades", gradesOut.Length > 0 ? gradesOut : "—", 9.0),
        };
        // There is one equal star column per cell. Inner edges get 1.25 mm margins, so
        // neighbouring boxes sit 2.5 mm apart and the outer boxes stay flush with the page edges.
        for (var ci = 0; ci < cells.Length; ci++)
        {
            snap.ColumnDefinitions.Add(new ColumnDefinition());
            var cell = new StackPanel();
            cell.Children.Add(Text(cells[ci].Item1.ToUpperInvariant(), 6.5, GzLabel,
                FontWeights.SemiBold, TextAlignment.Left, null, false));
            cell.Children.Add(Text(cells[ci].Item2, cells[ci].Item3, SheetNavy,
                FontWeights.Bold, TextAlignment.Left, Display, true));
            var cb = new Border
            {
                BorderBrush = GzLine,
                BorderThickness = new Thickness(0.25 * Dip),
                CornerRadius = new CornerRadius(2 * Dip),
                Padding = new Thickness(3 * Dip, 2 * Dip, 3 * Dip, 2 * Dip),
                Child = cell,
                Margin = new Thickness(ci == 0 ? 0 : 1.25 * Dip,
                    0, ci == cells.Length - 1 ? 0 : 1.25 * Dip, 0),
            };
            Grid.SetColumn(cb, ci);
            snap.Children.Add(cb);
        }
        blocks.Add(snap);

        // The layout is position, roll number, student, then one 1.15-star column per subject,
        // then total, percentage, grade and result. With 5 subjects that gives 3 + 5 + 4 = 12
        // columns. The cellsOut order below must match this order.
        var cols = new List<GridLength> { Star(0.55), Star(0.45), Star(2.6) };
        cols.AddRange(subjects.Select(_ => Star(1.15)));
        cols.AddRange(new[] { Star(1.1), Star(0.6), Star(0.7), Star(0.95) });
        var cols2 = cols.ToArray();

        blocks.Add(GazetteHeaderRow(subjects));

        // Zebra table with per-row keep-together, like the real register.
        var tableRows = new HashSet<FrameworkElement>();
        // n counts rows from 1, so the 2nd, 4th and later even rows get the zebra background.
        var n = 0;
        foreach (var r in Arr(data, "rows"))
        {
            n++;
            var row = Columns(cols2);
            if (n % 2 == 0) row.Background = GzZebra;
            var cellsOut = new List<FrameworkElement>();
            // A missing, zero or negative position falls through to a dash cell.
            var pos = Int(r, "position");
            if (pos is > 0)
            {
                var badge = new Grid { MinWidth = 6 * Dip, Height = 6 * Dip, HorizontalAlignment = HorizontalAlignment.Center };
                // Positions found in Medal get a filled circle behind white digits. Any other
                // positive position shows plain ink digits with no circle.
                if (Medal.TryGetValue(pos.Value, out var medalBrush))
                    badge.Children.Add(new System.Windows.Shapes.Ellipse { Fill = medalBrush });
                badge.Children.Add(Text(pos.Value.ToString(En), 8,
                    Medal.ContainsKey(pos.Value) ? Brushes.White : SheetInk,
                    FontWeights.Bold, TextAlignment.Center, null, false));
                ((FrameworkElement)badge.Children[badge.Children.Count - 1]).VerticalAlignment = VerticalAlignment.Center;
                cellsOut.Add(badge);
            }
            else cellsOut.Add(GzTd("—"));
            cellsOut.Add(GzTd(S(r, "roll_no")));
            var stuEl = Obj(r, "student");
            var stuTb = new TextBlock
            {
                FontFamily = Sans,
                FontSize = 10.666666666666666,
                Foreground = SheetInk,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };
            stuTb.Inlines.Add(new Run(S(stuEl, "name")) { FontWeight = FontWeights.Bold, Foreground = SheetNavy });
            var urdu = S(stuEl, "name_ur");
            // The Urdu name is appended after three spaces only when present, so English-only
            // names get no trailing gap.
            if (urdu.Length > 0)
            {
                stuTb.Inlines.Add(new Run("   "));
                stuTb.Inlines.Add(new Run(urdu) { FontFamily = Urdu, FontSize = 10, Foreground = GzLabel });
            }
            TightLines(stuTb, 8);
            // The admission number always goes on a second, smaller line under the name.
            stuTb.Inlines.Add(new LineBreak());
            stuTb.Inlines.Add(new Run(S(stuEl, "admission_no")) { FontSize = 9.333333333333332, Foreground = GzLabel });
            cellsOut.Add(stuTb);
            // Lines are indexed by subject. If a subject repeats, the last line wins. A subject
            // that is absent from this row's lines gets an empty cell, which keeps later columns
            // aligned.
            var byS = new Dictionary<string, JsonElement>();
            foreach (var l in Arr(r, "lines"))
                byS[S(l, "subject")] = l;
            foreach (var sub in subjects)
            {
                if (!byS.TryGetValue(S(sub, "subject"), out var l))
                {
                    cellsOut.Add(GzTd(""));
                    continue;
                }
                var o = Dbl(l, "obtained");
                // A numeric score is shown as a number. Otherwise the status is turned into
                // readable text, for example "medical_leave" becomes "Medical leave".
                var @out = o is { } ov ? N(ov) : Ucfirst(S(l, "status").Replace('_', ' '));
                // Only the exact string "fail" marks the cell as failed, which renders it bold in
                // the fail colour.
                var fail = S(l, "result") == "fail";
                cellsOut.Add(GzTd(@out, fail ? GzFail : null, fail));
            }
            // The total cell shows the obtained marks in bold, followed by " / max" in regular
            // weight.
            var tb = new TextBlock { FontFamily = Sans, FontSize = 10.666666666666666, Foreground = SheetInk, TextAlignment = TextAlignment.Center };
            tb.Inlines.Add(new Run(N(Dbl(r, "obtained"))) { FontWeight = FontWeights.Bold });
            tb.Inlines.Add(new Run(" / " + N(Dbl(r, "max"))));
            cellsOut.Add(tb);
            cellsOut.Add(GzTd(N(Dbl(r, "percentage")), null, true));
            cellsOut.Add(GzTd(S(r, "grade") is { Length: > 0 } g ? g : "—"));
            cellsOut.Add(GzBadge(S(r, "result")));
            // The index ci doubles as the grid column. Every cell is centred except column 2, the
            // student name block, which stays left-aligned.
            for (var ci = 0; ci < cellsOut.Count; ci++)
            {
                var cell = new Border { Padding = new Thickness(1.4 * Dip), Child = cellsOut[ci], VerticalAlignment = VerticalAlignment.Center };
                if (ci != 2) cellsOut[ci].HorizontalAlignment = HorizontalAlignment.Center;
                Grid.SetColumn(cell, ci);
                row.Children.Add(cell);
            }
            // The rule is added after the cells and spans every column, so it draws one line under
            // the whole row.
            row.Children.Add(BottomRule(cols2.Length));
            // Only student rows and the footer go into this set. Flow receives tableRows.Contains
            // to tell table rows apart from the header, snapshot and tail blocks.
            tableRows.Add(row);
            blocks.Add(row);
        }

        // Averages footer row.
        var foot = Columns(cols2);
        // The footer uses the same column array as the rows, so each subject average sits under
        // its own subject column.
        foot.Background = GzAvg;
        var footLabel = new Border { Padding = new Thickness(1.4 * Dip), VerticalAlignment = VerticalAlignment.Center };
        footLabel.Child = Text("Subject average · pass rate", 8, SheetNavy, FontWeights.SemiBold, TextAlignment.Left, null, true);
        // The label covers the first three columns, which is why subject i goes to column 3 + i
        // below. The last four columns stay empty.
        Grid.SetColumnSpan(footLabel, 3);
        foot.Children.Add(footLabel);
        for (var i = 0; i < subjects.Count; i++)
        {
            var sub = subjects[i];
            // A missing count reads as 0 and shows a dash, which keeps the divisions below from
            // dividing by zero.
            var nVal = Int(sub, "n") ?? 0;
            var block = new TextBlock
            {
                FontFamily = Sans,
                FontSize = 10.666666666666666,
                FontWeight = FontWeights.SemiBold,
                Foreground = SheetNavy,
                TextAlignment = TextAlignment.Center,
            };
            if (nVal > 0)
            {
                // The average is sum / n rounded to one decimal, away from zero: a sum of 163 over
                // n 2 gives 81.5. The pass rate is passed × 100 / n rounded to a whole number: 2
                // of 3 gives 66.67, shown as "67% pass".
                block.Inlines.Add(new Run(N(Math.Round((Dbl(sub, "sum") ?? 0) / nVal, 1, MidpointRounding.AwayFromZero))));
                block.Inlines.Add(new LineBreak());
                block.Inlines.Add(new Run(Math.Round((Dbl(sub, "passed") ?? 0) * 100.0 / nVal, MidpointRounding.AwayFromZero).ToString("0", En) + "% pass")
                { FontWeight = FontWeights.Normal, FontSize = 9.066666666666666 });
            }
            else block.Inlines.Add(new Run("—"));
            var cell = new Border { Padding = new Thickness(1.4 * Dip), Child = block };
            Grid.SetColumn(cell, 3 + i);
            foot.Children.Add(cell);
        }
        foot.Children.Add(BottomRule(cols2.Length));
        tableRows.Add(foot);
        blocks.Add(foot);

        // Footnote and signature lines on the final page.
        var tail = new Grid { Margin = new Thickness(0, 8 * Dip, 0, 0) };
        tail.ColumnDefinitions.Add(new ColumnDefinition());
        tail.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var foot2 = S(data, "footnote");
        // The footnote's first letter is lowercased so it reads as a continuation of the
        // "Generated …" sentence. An empty footnote is left as is.
        if (foot2.Length > 0)
            foot2 = char.ToLowerInvariant(foot2[0]) + foot2[1..];
        // The timestamp is shifted to a fixed +5 hour offset, whatever the machine's zone, and
        // printed in a 12-hour format with the En culture.
        tail.Children.Add(Text("Generated " + doc.CreatedAt.ToOffset(TimeSpan.FromHours(5))
                .ToString("dd MMM yyyy, hh:mm tt", En) + " " + foot2, 7.5, GzSub, null, TextAlignment.Left, null, true));
        var sigs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6 * Dip, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        // Signatures are read as strings, and a JSON null becomes an empty label.
        var signatures = Arr(data, "signatures").Select(x => x.GetString() ?? "").ToList();
        for (var si = 0; si < signatures.Count; si++)
        {
            var sig = SignSpan(signatures[si], 7.5, GzSub, GzSign, 0.25 * Dip);
            // The first signature sits flush, and each later one starts 12 mm after the previous
            // one.
            sig.Margin = new Thickness(si == 0 ? 0 : 12 * Dip, 0, 0, 0);
            sigs.Children.Add(sig);
        }
        Grid.SetColumn(sigs, 1);
        tail.Children.Add(sigs);
        blocks.Add(tail);
        // The factory builds a new header row on every call rather than reusing the one in blocks,
        // because a WPF element can only have one parent.
        foreach (var pageContent in Flow(blocks, page, pageH, tableRows.Contains,
                     () => GazetteHeaderRow(subjects)))
            Place(NewPage(fixedDoc, true), pageContent, 11 * Dip, 10 * Dip);
    }

    /// <summary>
    /// Each call builds a new grid from the same widths, so separate row grids laid out at the same
    /// width resolve their star columns identically.
    /// </summary>
    private static Grid Columns(GridLength[] cols)
    {
        var g = new Grid();
        foreach (var c in cols)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = c });
        return g;
    }

    /// <summary>
    /// This is a hairline rectangle pinned to the bottom of its grid and spanning span columns.
    /// With no row set, it overlays the cells instead of taking space of its own.
    /// </summary>
    private static System.Windows.Shapes.Rectangle BottomRule(int span)
    {
        var rule = new System.Windows.Shapes.Rectangle
        {
            Height = 0.2 * Dip,
            Fill = GzLine,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        Grid.SetColumnSpan(rule, span);
        return rule;
    }

    /// <summary>
    /// This builds a header-cell text block: white, semi-bold, wrapping and centred by default.
    /// </summary>
    private static TextBlock GzTh(string text,
        TextAlignment align = TextAlignment.Center) =>
        new()
        {
            Text = text,
            FontFamily = Sans,
            FontSize = 9.6,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            TextAlignment = align,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };

    /// <summary>
    /// This is a body cell in ink colour unless a brush is given, bold only when asked for, and
    /// always centred at size 8.
    /// </summary>
    private static TextBlock GzTd(string text, WFGraphics.Brush? color = null,
        bool bold = false) => Text(text, 8, color ?? SheetInk,
        bold ? FontWeights.Bold : null, TextAlignment.Center, null, true);

    /// <summary>
    /// Only "pass" and "fail" get their own colours. Any other value, including an empty string,
    /// gets the neutral pair. The text takes the ring colour and is uppercased.
    /// </summary>
    private static FrameworkElement GzBadge(string result)
    {
        (string Fill, string Ring) t = result switch
        {
            "pass" => ("#d8f3e9", "#076c4e"),
            "fail" => ("#fee4e2", "#912018"),
            _ => ("#f2f4f7", "#475467"),
        };
        var ring = Hex(t.Ring);
        return new Border
        {
            Background = Hex(t.Fill),
            BorderBrush = ring,
            BorderThickness = new Thickness(1.2),
            CornerRadius = new CornerRadius(3 * Dip),
            Padding = new Thickness(2 * Dip, 0.2 * Dip, 2 * Dip, 0.2 * Dip),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Text(Ucfirst(result).ToUpperInvariant(), 7, ring,
                FontWeights.Bold, TextAlignment.Center, null, false),
        };
    }

    private static string Ucfirst(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // ───────────────── Finance reports ─────────────────
    //
    // Printed from a frozen document's persisted JSON.

    /// <summary>Finance report kinds (never school-facing cards).</summary>
    public static bool IsReportDocument(string kind) =>
        kind == "collection_report" || kind == "fee_statement";

    /// <summary>Finance report pages: a fee statement or, for any
    /// other kind, a collection report.</summary>
    private static FixedDocument ReportDocument(FrozenDocument doc)
    {
        // Only "fee_statement" selects the statement layout. Every other kind, including unknown
        // ones, renders as a collection report.
        var fixedDoc = new FixedDocument();
        if (doc.Kind == "fee_statement") FeeStatementPages(fixedDoc, doc);
        else CollectionReportPages(fixedDoc, doc);
        return fixedDoc;
    }

    private static decimal Dec(string? s) =>
        decimal.TryParse(s, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// This reads a string property, parses it with Dec, so bad values print as zero, and formats
    /// the result through Pkr.Format.
    /// </summary>
    private static string RpMoney(JsonElement e, string name) =>
        Pkr.Format(Dec(S(e, name)));
}
