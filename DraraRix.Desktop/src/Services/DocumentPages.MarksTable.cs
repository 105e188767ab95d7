/*
 * Builds the WPF pieces of a frozen report card from its JSON: the marks table with its footnotes,
 * the school header, and the bordered result boxes. MarksTable looks at which keys the data
 * carries and picks one of four table layouts. Every row of the table goes through LinesRow, and
 * every header cell goes through LinesTh. The cell lists must line up by index with the column
 * widths chosen for the layout. CardHead follows the layout's header mode, and the box helpers
 * (BoxHead, GradeBox, AddBox, CssBox) share one padding and border style.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using DraraRix.Client;
using DraraRix.Documents;

namespace DraraRix.Desktop.Services;

/// <summary>Lays out frozen documents in 96 DPI units; layout metrics are millimetres × 3.7795.</summary>
public static partial class DocumentPages
{
    /// <summary>Marks block: one table of rows with a ruled head and a total foot, followed by quiet
    /// explanation lines beneath it.</summary>
    private static FrameworkElement MarksTable(JsonElement d, string style)
    {
        // Materialised once, because the Comp local function filters this list again for every
        // subject and component.
        var lines = Arr(d, "lines").ToList();
        // Null when the key is missing or is not an array; null sends the primary layout back to
        // lines and rules out the board layout.
        var subjects = d.TryGetProperty("subjects", out var sj) && sj.ValueKind == JsonValueKind.Array ? sj.EnumerateArray().ToList() : null;
        // True as soon as any subject lists more than one component (say theory and practical);
        // this alone selects the theory/practical layout, even without style "board".
        bool combined = subjects != null && subjects.Any(s => Arr(s, "components").Count() > 1);
        // An empty array counts as no parts, so it falls through to the other layouts rather than
        // drawing a table with no part columns.
        var parts = d.TryGetProperty("parts", out var pt) && pt.ValueKind == JsonValueKind.Array && pt.GetArrayLength() > 0
            ? pt.EnumerateArray().ToList() : null;
        // Two decimals with a percent sign, e.g. 72.5 becomes "72.50%"; empty when there is no
        // percentage, so the foot's last cell is then blank.
        string sv = Dbl(d, "percentage") is double v ? v.ToString("0.00", En) + "%" : "";

        // Footnote sentences gathered while a layout is chosen; they are drawn under the table
        // once it is complete.
        StackPanel panel = new() { Margin = new Thickness(0, 3 * Dip, 0, 2 * Dip) }; List<string> explain = [];

        if (parts != null)
        {
            // Combined result: one column per part with its weight, then the combined marks, passing marks,
            // grade and result.
            GridLength[] cols = [Star(2.2), .. parts.Select(_ => Star(1.1)), Star(1.2), Star(.8), Star(.6), Star(.8)];
            List<FrameworkElement> head = [LinesTh("Subject")];
            // The weight is added as a separate normal-weight run after the bold name, so a part
            // named "mid" with weight 40 reads "MID (40%)" with only the name in bold.
            foreach (var sp in parts) { var h = LinesTh($"{S(sp, "name").ToUpperInvariant()} ", align: TextAlignment.Right); h.Inlines.Add(new Run($"({S(sp, "weight")}%)") { FontWeight = FontWeights.Normal }); head.Add(h); }
            head.AddRange([LinesTh("Combined", align: TextAlignment.Right), LinesTh("Passing", align: TextAlignment.Right), LinesTh("Grade", align: TextAlignment.Center), LinesTh("Result")]);
            panel.Children.Add(LinesRow(cols, head, head: true));

            foreach (var ln in lines)
            {
                // A line's part percentages sit in its own "parts" object, keyed by each part's
                // exam_id and not by its name.
                var cells = new List<FrameworkElement> { MarksSubjectCell(ln) }; var part = Obj(ln, "parts");
                foreach (var sp in parts)
                    cells.Add(MarksValueCell(Dbl(part, S(sp, "exam_id")) is double p ? Trim2(p) + "%" : "—", align: TextAlignment.Right));
                // The combined figure is written only when "obtained" is a non-empty string;
                // otherwise it shows a dash.
                cells.Add(MarksValueCell(S(ln, "obtained").Length > 0 ? Fmt(ln, "obtained") + " / " + Fmt(ln, "max") : "—", align: TextAlignment.Right, v: true));
                cells.AddRange([MarksValueCell(Fmt(ln, "pass_marks"), align: TextAlignment.Right), MarksValueCell(S(ln, "grade") is { Length: > 0 } lg ? lg : "—", align: TextAlignment.Center), MarksValueCell(Res(S(ln, "result")))]);
                panel.Children.Add(LinesRow(cols, cells));
            }

            // Empty TextBlocks fill the part columns and the Passing column so that the total,
            // grade and percentage fall under Combined, Grade and Result.
            panel.Children.Add(LinesRow(cols, [MarksFootCell("Total"), .. parts.Select(_ => new TextBlock()), MarksFootCell(Fmt(d, "obtained") + " / " + Fmt(d, "max"), align: TextAlignment.Right), new TextBlock(), MarksFootCell(S(d, "grade") is { Length: > 0 } g ? g : "—", align: TextAlignment.Center), MarksFootCell(sv)], foot: true));

            explain.Add("Combined result: " + string.Join(" + ", parts.Select(p => $"{S(p, "name")} {S(p, "weight")}%")) + ". Each subject’s percentages are weighted and shown as marks out of its maximum in the latest exam; a part where the subject was not taken is left out and the other weights scaled up.");
        }
        else if (style == "primary")
        {
            GridLength[] cols = [Star(3), Star(1), Star(2)];
            panel.Children.Add(LinesRow(cols, [LinesTh("Subject"), LinesTh("Grade", align: TextAlignment.Center), LinesTh("Remarks")], head: true));
            // Uses the per-subject entries when present, otherwise the raw lines.
            foreach (var c in (subjects ?? lines))
                panel.Children.Add(LinesRow(cols, [MarksSubjectCell(c), MarksValueCell(S(c, "grade") is { Length: > 0 } cg ? cg : "—", align: TextAlignment.Center, v: true), MarksValueCell(Res(S(c, "result")))]));
            panel.Children.Add(LinesRow(cols, [MarksFootCell("Overall"), MarksFootCell(S(d, "grade") is { Length: > 0 } og ? og : "—", align: TextAlignment.Center), MarksFootCell(Res(S(d, "result")))], foot: true));
        }
        else if (subjects != null && style == "board" || combined)
        {
            GridLength[] cols = [Star(2.2), Star(1.2), Star(1.2), Star(1.2), Star(.9), Star(.6), Star(.8)];
            panel.Children.Add(LinesRow(cols, [LinesTh("Subject"), LinesTh("Theory", align: TextAlignment.Right), LinesTh("Practical", align: TextAlignment.Right), LinesTh("Total", align: TextAlignment.Right), LinesTh("Passing", align: TextAlignment.Right), LinesTh("Grade", align: TextAlignment.Center), LinesTh("Result")], head: true));
            foreach (var c in subjects!)
            {
                // Subjects without a theory line show their "total" component in the Theory
                // column; with no practical line the Practical cell becomes a dash.
                var th = Comp(S(c, "subject"), "theory") ?? Comp(S(c, "subject"), "total"); var pr = Comp(S(c, "subject"), "practical");
                panel.Children.Add(LinesRow(cols, [MarksSubjectCell(c), MarksValueCell(Cell(th), align: TextAlignment.Right), MarksValueCell(pr is null ? "—" : Cell(pr), align: TextAlignment.Right), MarksValueCell(Fmt(c, "obtained") + " / " + Fmt(c, "max"), align: TextAlignment.Right, v: true), MarksValueCell(Fmt(c, "pass_marks"), align: TextAlignment.Right), MarksValueCell(S(c, "grade") is { Length: > 0 } cg ? cg : "—", align: TextAlignment.Center), MarksValueCell(Res(S(c, "result")))]));
            }
            // Blank cells under Theory, Practical and Passing keep the total under the Total
            // column.
            panel.Children.Add(LinesRow(cols, [MarksFootCell("Total"), new TextBlock(), new TextBlock(), MarksFootCell(Fmt(d, "obtained") + " / " + Fmt(d, "max"), align: TextAlignment.Right), new TextBlock(), MarksFootCell(S(d, "grade") is { Length: > 0 } g ? g : "—", align: TextAlignment.Center), MarksFootCell(sv)], foot: true));
            // The subject_total rule note replaces the "each part" note; a board table that is not
            // combined and has another rule gets neither.
            if (S(d, "pass_rule") == "subject_total") explain.Add("A subject is passed on its total (theory + practical together reaching the combined passing marks).");
            else if (combined) explain.Add("Theory and practical must each be passed.");
        }
        else
        {
            // Fallback layout: one row per line, with components listed as separate rows.
            GridLength[] cols = [Star(2.4), Star(1.1), Star(1.0), Star(1.15), Star(.75), Star(1.0)];
            panel.Children.Add(LinesRow(cols, [LinesTh("Subject"), LinesTh("Maximum", align: TextAlignment.Right), LinesTh("Passing", align: TextAlignment.Right), LinesTh("Obtained", align: TextAlignment.Right), LinesTh("Grade", align: TextAlignment.Center), LinesTh("Remarks")], head: true));
            // The component is appended unless it is empty or "total", e.g. "Physics (practical)";
            // marks show only for status "entered", any other status shows a dash.
            foreach (var c in lines)
                panel.Children.Add(LinesRow(cols, [MarksSubjectCell(c, S(c, "component") is { Length: > 0 } cp && cp != "total" ? " (" + cp + ")" : ""), MarksValueCell(Fmt(c, "max"), align: TextAlignment.Right), MarksValueCell(Fmt(c, "pass_marks"), align: TextAlignment.Right), MarksValueCell(S(c, "status") == "entered" ? Fmt(c, "obtained") : "—", align: TextAlignment.Right, v: true), MarksValueCell(S(c, "grade") is { Length: > 0 } cg ? cg : "—", align: TextAlignment.Center), MarksValueCell(Res(S(c, "result")))]));
            panel.Children.Add(LinesRow(cols, [MarksFootCell("Total"), MarksFootCell(Fmt(d, "max"), align: TextAlignment.Right), new TextBlock(), MarksFootCell(Fmt(d, "obtained"), align: TextAlignment.Right), MarksFootCell(S(d, "grade") is { Length: > 0 } g ? g : "—", align: TextAlignment.Center), MarksFootCell(sv)], foot: true));
        }

        // Cast to JsonElement? so that no match yields null instead of a default JsonElement,
        // which the callers' null checks rely on.
        JsonElement? Comp(string subject, string pt) => lines.Where(s => S(s, "subject") == subject && S(s, "component") == pt).Select(st => (JsonElement?)st).FirstOrDefault();
        // An entered line shows "obtained / max", any other status shows its result text, and a
        // missing line shows a dash.
        string Cell(JsonElement? tr) => tr is { } a ? (S(a, "status") == "entered" ? Fmt(a, "obtained") + " / " + Fmt(a, "max") : Res(S(a, "result"))) : "—";
        // Added after any layout note, so in the board layout the percentage explanation always
        // comes last.
        if (parts == null) explain.Add("Percentage = total obtained ÷ total maximum of the papers sat. Exempt papers are excluded; an absent paper counts as sat with no marks. Positions are shared on equal percentages.");
        StackPanel outer = new(); outer.Children.Add(panel);
        // Explanation lines are placed under the table in the order they were collected.
        foreach (string x in explain) outer.Children.Add(X(x, 7.2, CssMuted));
        return outer;
    }

    /// <summary>
    /// Header text is upper-cased before display, so callers can pass ordinary words.
    /// </summary>
    private static TextBlock LinesTh(string text, TextAlignment align = TextAlignment.Left) => X(text.ToUpperInvariant(), 7.0, CssMuted, FontWeights.Bold, align, null, false);

    /// <summary>A marks row: a rule runs full width beneath it; head rows get an ink rule, foot rows a heavier ink rule on top.</summary>
    private static Grid LinesRow(GridLength[] cols, IReadOnlyList<FrameworkElement> cells, bool head = false, bool foot = false)
    {
        // A single-row grid; every row built by it gets its own columns, so rows only align
        // because callers pass the same widths.
        Grid grid = new();
        foreach (var w in cols) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        // The cell at index c goes into column c, so a cell list longer than the width array would
        // index past the defined columns.
        for (int c = 0; c < cells.Count; c++)
        {
            // Head rows get 1 mm of vertical padding and other rows 1.1 mm.
            Border cell = new() { Padding = head ? new Thickness(0.5 * Dip, 1 * Dip, 0.5 * Dip, 1 * Dip) : new Thickness(0.5 * Dip, 1.1 * Dip, 0.5 * Dip, 1.1 * Dip), Child = cells[c] };
            Grid.SetColumn(cell, c);
            grid.Children.Add(cell);
        }
        // The rule is one more grid child spanning every column, aligned to the row's top (foot)
        // or bottom (others), so it overlays the row rather than adding a row.
        Rectangle runRule = new() { Height = foot ? 1.6 : 1.0, Fill = head || foot ? CssInk : CssRule, VerticalAlignment = foot ? VerticalAlignment.Top : VerticalAlignment.Bottom };
        Grid.SetColumnSpan(runRule, cols.Length);
        grid.Children.Add(runRule);
        return grid;
    }

    /// <summary>
    /// Builds the school header in one of three forms, chosen by the layout's header mode. "none"
    /// gives an empty block 17 mm tall with the usual bottom margin. "centred" stacks the logo,
    /// name, optional Urdu name and campus line. Any other mode puts the logo in an auto-width
    /// column beside the text. The centred and side-by-side forms end with the same 1.6-thick rule
    /// in the school brush.
    /// </summary>
    private static FrameworkElement CardHead(FrozenDocument doc, Brush school)
    {
        JsonElement b = doc.Branding; string h = PageLayout.Header(doc.Layout);
        if (h == "none") return new Border { Height = 17 * Dip, Margin = new Thickness(0, 0, 0, 2.5 * Dip), Tag = "head-none" };
        if (h == "centred")
        {
            StackPanel stack = new() { HorizontalAlignment = HorizontalAlignment.Center };
            FrameworkElement lg = Logo(b, 12 * Dip, 2 * Dip, school, 13, null);
            lg.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(lg);
            stack.Children.Add(X(S(b, "school_name"), 11.5, CssInk, FontWeights.Bold, TextAlignment.Center));
            // The Urdu line is added only when the branding carries a non-empty Urdu name.
            if (S(b, "school_name_ur") is { Length: > 0 } sur) stack.Children.Add(UrduText(sur, 9.0, CssInk, HorizontalAlignment.Center));
            stack.Children.Add(X(PageLayout.CampusLine(b, doc.Layout), 7.5, CssMuted, align: TextAlignment.Center));
            return new Border { BorderBrush = school, BorderThickness = new Thickness(0, 0, 0, 1.6), Padding = new Thickness(0, 0, 0, 2.5 * Dip), Margin = new Thickness(0, 0, 0, 2.5 * Dip), Child = stack };
        }
        Grid g = new(); g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); g.ColumnDefinitions.Add(new ColumnDefinition());
        // Logo column sized to the logo: the title's first letters sit just past it, like the CSS header.
        FrameworkElement lgo = Logo(b, 13 * Dip, 2 * Dip, school, 13, null);
        lgo.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(lgo);
        StackPanel text = new() { Margin = new Thickness(3 * Dip, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(X(S(b, "school_name"), 11.5, CssInk, FontWeights.Bold));
        // In this form the Urdu name is right-aligned inside the text column, while the English
        // lines stay left-aligned.
        if (S(b, "school_name_ur") is { Length: > 0 } sur2) text.Children.Add(UrduText(sur2, 9.0, CssInk, HorizontalAlignment.Right));
        TextBlock campus = X(PageLayout.CampusLine(b, doc.Layout), 7.5, CssMuted);
        campus.Margin = new Thickness(0, 0.6 * Dip, 0, 0);
        text.Children.Add(campus);
        Grid.SetColumn(text, 1);
        g.Children.Add(text);
        return new Border { BorderBrush = school, BorderThickness = new Thickness(0, 0, 0, 1.6), Padding = new Thickness(0, 0, 0, 2.5 * Dip), Margin = new Thickness(0, 0, 0, 2.5 * Dip), Child = g };
    }

    /// <summary>
    /// Shows the English caption in upper case; when an Urdu caption is given it follows after a
    /// space in the Urdu font at normal weight, and a null caption adds neither the space nor the
    /// run.
    /// </summary>
    private static FrameworkElement BoxHead(string en, string? ur)
    {
        TextBlock t = new() { FontFamily = Sans, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = CssMuted, Margin = new Thickness(0, 0, 0, 1.2 * Dip) };
        t.Inlines.Add(new Run(en.ToUpperInvariant()));
        if (ur != null) { t.Inlines.Add(new Run(" ")); t.Inlines.Add(new Run(ur) { FontFamily = Urdu, FontWeight = FontWeights.Normal }); }
        TightLines(t, 7.5);
        return t;
    }

    private static FrameworkElement GradeBox(string en, string ur, string grade)
    {
        StackPanel s = new();
        s.Children.Add(BoxHead(en, ur));
        TextBlock t = new() { FontFamily = Sans, FontSize = 13.333333333333332, Foreground = CssInk };
        // A known grade reads as the bold grade, a dot, and its word from GradeWord; a grade
        // missing from GradeWord leaves the word empty, and an empty grade shows a single dash.
        if (grade.Length > 0) { t.Inlines.Add(new Run(grade) { FontWeight = FontWeights.Bold }); t.Inlines.Add(new Run(" · " + GradeWord.GetValueOrDefault(grade, ""))); }
        else { t.Inlines.Add(new Run("—")); }
        s.Children.Add(t);
        return s;
    }

    /// <summary>Places a child in a results-grid column inside the same rounded border and padding as every other box.</summary>
    private static void AddBox(Grid g, int col, FrameworkElement child)
    {
        Border bd = CssBox(child, 0);
        Grid.SetColumn(bd, col);
        g.Children.Add(bd);
    }

    /// <summary>
    /// The top margin is given in millimetres and scaled by Dip, while the bottom margin is fixed
    /// at 2.5 mm; AddBox passes 0 so boxes in a results grid share a top edge.
    /// </summary>
    private static Border CssBox(FrameworkElement child, double topMm) => new()
    {
        BorderBrush = CssLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(1.5 * Dip), Padding = new Thickness(2.5 * Dip, 2 * Dip, 2.5 * Dip, 2 * Dip), Margin = new Thickness(0, topMm * Dip, 0, 2.5 * Dip), Child = child,
    };
}
