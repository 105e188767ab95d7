using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DraraRix.Client;
using DraraRix.Documents;

namespace DraraRix.Desktop.Services;

/// <summary>
/// The small layout parts the document builders share: rules, signature rows, table cells, the
/// two-language labels of the admission form, the sheet composer, the staff register and tax
/// certificates, and the transport route sheet.
/// </summary>
public static partial class DocumentPages
{
    /// <summary>A JSON true; anything else is false.</summary>
    private static bool B(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>The campus name, address and phone, whichever the branding has, dot-separated.</summary>
    private static string CampusLine(JsonElement b) =>
        string.Join(" · ", new[] { S(b, "campus_name"), S(b, "campus_address"), S(b, "campus_phone") }.Where(x => x.Length > 0));

    /// <summary>
    /// A horizontal rule across <paramref name="span"/> columns of a grid row, at its top or bottom,
    /// solid or dotted.
    /// </summary>
    private static FrameworkElement Rule(int row, int span, Brush brush, double px, bool dotted, VerticalAlignment at)
    {
        var line = new System.Windows.Shapes.Line
        {
            X1 = 0, X2 = 1, Stretch = Stretch.Fill, Stroke = brush, StrokeThickness = px,
            StrokeDashArray = dotted ? new DoubleCollection { 1, 2 } : null,
            VerticalAlignment = at, IsHitTestVisible = false,
        };
        Grid.SetRow(line, row);
        Grid.SetColumnSpan(line, Math.Max(1, span));
        return line;
    }

    /// <summary>Signature lines of <paramref name="widthMm"/> each, spread across the width below a gap of <paramref name="topMm"/>.</summary>
    private static FrameworkElement SignRow(IReadOnlyList<string> names, double widthMm, double topMm, double pt)
    {
        var row = new UniformGrid { Columns = Math.Max(1, names.Count), Rows = 1, Margin = new Thickness(0, topMm * Dip, 0, 0) };
        for (var i = 0; i < names.Count; i++)
        {
            var line = new Border
            {
                Width = widthMm * Dip, BorderBrush = AcSign, BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, Dip, 0, 0),
                HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : i == names.Count - 1 ? HorizontalAlignment.Right : HorizontalAlignment.Center,
                Child = X(names[i], pt, AcMuted, null, TextAlignment.Center),
            };
            row.Children.Add(line);
        }
        return row;
    }

    /// <summary>A register cell: small ink text, right-aligned for amounts, bold for totals, unwrapped for codes and dates.</summary>
    private static TextBlock RegisterCell(string text, bool right = false, bool bold = false, bool nowrap = false) =>
        X(text, 8, AcInk, bold ? FontWeights.Bold : FontWeights.Normal, right ? TextAlignment.Right : TextAlignment.Left, null, !nowrap);

    /// <summary>A register heading cell: small muted capitals.</summary>
    private static TextBlock RegisterHeadCell(string text, bool right = false) =>
        X(text.ToUpperInvariant(), 7, AcMuted, FontWeights.SemiBold, right ? TextAlignment.Right : TextAlignment.Left);

    /// <summary>A marks-table subject cell, with an optional suffix such as the paper.</summary>
    private static TextBlock MarksSubjectCell(JsonElement line, string suffix = "") =>
        X(S(line, "subject") + suffix, 8.5, CssInk, FontWeights.SemiBold);

    /// <summary>A marks-table value cell; <paramref name="v"/> sets the main value in bold.</summary>
    private static TextBlock MarksValueCell(string text, TextAlignment align = TextAlignment.Left, bool v = false) =>
        X(text, 8.5, CssInk, v ? FontWeights.Bold : FontWeights.Normal, align);

    /// <summary>A marks-table foot cell: bold.</summary>
    private static TextBlock MarksFootCell(string text, TextAlignment align = TextAlignment.Left) =>
        X(text, 8.5, CssInk, FontWeights.Bold, align);

    /// <summary>Text on the gazette.</summary>
    private static TextBlock Text(string text, double pt, Brush color, FontWeight? weight = null,
        TextAlignment align = TextAlignment.Left, FontFamily font = null, bool wrap = true) =>
        X(text, pt, color, weight, align, font, wrap);

    /// <summary>The gazette's navy heading row: position, roll number, student, each subject, total, %, grade, result.</summary>
    private static FrameworkElement GazetteHeaderRow(IReadOnlyList<JsonElement> subjects)
    {
        var cols = new List<GridLength> { Star(0.55), Star(0.45), Star(2.6) };
        cols.AddRange(subjects.Select(_ => Star(1.15)));
        cols.AddRange(new[] { Star(1.1), Star(0.6), Star(0.7), Star(0.95) });
        var row = Columns(cols.ToArray());
        row.Background = SheetNavy;
        var heads = new List<string> { "#", "Roll", "Student" };
        heads.AddRange(subjects.Select(s => S(s, "subject")));
        heads.AddRange(new[] { "Total", "%", "Grade", "Result" });
        for (var i = 0; i < heads.Count; i++)
        {
            var cell = new Border { Padding = new Thickness(1.4 * Dip), Child = GzTh(heads[i], i == 2 ? TextAlignment.Left : TextAlignment.Center) };
            Grid.SetColumn(cell, i);
            row.Children.Add(cell);
        }
        return row;
    }

    /// <summary>A fee-card heading row: date, particulars, reference, charged, paid, balance.</summary>
    private static Grid FeeSheetHead(GridLength[] cols, Thickness pad) =>
        SheetRow(cols, new[] { "Date", "Particulars", "Ref", "Charged", "Paid", "Balance" }
            .Select((h, i) => (FrameworkElement)X(h.ToUpperInvariant(), 7.5, FsMuted, FontWeights.Bold, i >= 3 ? TextAlignment.Right : TextAlignment.Left, null, false)).ToList(),
            pad, RpNavy, false);

    /// <summary>A payslip table: each line with its amount, then the total.</summary>
    private static FrameworkElement PayTable(string title, IReadOnlyList<JsonElement> lines, string totalLabel, string total)
    {
        var panel = new StackPanel();
        panel.Children.Add(new Border
        {
            BorderBrush = StNavy, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, Dip),
            Child = X(title.ToUpperInvariant(), 7.5, StMuted, FontWeights.Bold),
        });
        foreach (var l in lines)
            panel.Children.Add(new Border
            {
                BorderBrush = StDots, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, Dip, 0, Dip),
                Child = Spread(X(S(l, "label"), 9, StInk), X(Mf(S(l, "amount")), 9, StInk, null, TextAlignment.Right), 0),
            });
        panel.Children.Add(new Border
        {
            Padding = new Thickness(0, 1.5 * Dip, 0, 0),
            Child = Spread(X(totalLabel, 9, StInk, FontWeights.Bold), X(Mf(total), 9, StInk, FontWeights.Bold, TextAlignment.Right), 0),
        });
        return panel;
    }

    /// <summary>
    /// Adds one row to the staff register's grid: the cells in order, days off shaded, a rule under
    /// the row. All rows live in the one grid, so the columns line up.
    /// </summary>
    private static FrameworkElement RegisterRow(Grid g, IReadOnlyList<FrameworkElement> cells, Func<int, bool> off, Brush rule, bool dotted)
    {
        var r = g.RowDefinitions.Count;
        g.RowDefinitions.Add(new RowDefinition());
        for (var i = 0; i < cells.Count; i++)
        {
            var cell = new Border { Padding = new Thickness(0.8 * Dip, 1.1 * Dip, 0.8 * Dip, 1.1 * Dip), Child = cells[i], Background = off(i) ? StOffBg : null };
            Grid.SetRow(cell, r);
            Grid.SetColumn(cell, i);
            g.Children.Add(cell);
        }
        g.Children.Add(Rule(r, g.ColumnDefinitions.Count, rule, 1, dotted, VerticalAlignment.Bottom));
        return g;
    }

    /// <summary>The month's staff attendance register on landscape A4.</summary>
    private static void AttendanceRegister(FixedDocument fixedDoc, FrozenDocument doc)
    {
        var d = doc.Data;
        var days = Arr(d, "days").ToList();
        var counts = Arr(d, "count_columns").Select(x => x.GetString() ?? "").ToList();
        const double width = 273 * Dip;
        var panel = new StackPanel { Width = width };
        panel.Children.Add(StaffRegisterHead(doc.Branding, d));
        var grid = StaffRegisterHeadRow(days, counts, width);
        foreach (var s in Arr(d, "staff"))
            StaffRegisterRow(grid, s, days, counts);
        panel.Children.Add(grid);
        var legend = string.Join(" · ", Arr(d, "legend").Select(l => $"{S(l, "code")} {S(l, "label")}"));
        if (legend.Length > 0) panel.Children.Add(new Border { Margin = new Thickness(0, 2 * Dip, 0, 0), Child = X(legend, 8, StMuted) });
        panel.Children.Add(StaffRegisterFoot(d));
        Place(NewPage(fixedDoc, true), panel, 12 * Dip, 10 * Dip);
    }

    /// <summary>Salary tax certificates, one A4 page each: the employee, the months with the tax deducted and deposited, the statement and the signatory.</summary>
    public static FixedDocument TaxCertificates(IReadOnlyList<FrozenDocument> docs)
    {
        var fixedDoc = new FixedDocument();
        foreach (var doc in docs)
        {
            var d = doc.Data;
            var panel = new StackPanel { Width = 186 * Dip };
            panel.Children.Add(AcHead(doc.Branding, S(d, "title"), S(d, "subtitle"), 14, 11, 8.5, 3, 5));
            var emp = Obj(d, "employee");
            var job = Obj(d, "employment");
            foreach (var (k, v) in new[]
                     {
                         ("Employee", S(emp, "name")), ("Father’s name", S(emp, "father_name")), ("CNIC", S(emp, "cnic")),
                         ("NTN", S(emp, "ntn")), ("Employee no", S(job, "employee_no")), ("Designation", S(job, "designation")),
                         ("Joined", S(job, "joined")), ("Left", S(job, "left")), ("Employer NTN", S(d, "employer_ntn")),
                     }.Where(p => p.Item2.Length > 0))
                panel.Children.Add(Spread(X(k, 9, AcMuted), X(v, 9, AcInk, FontWeights.SemiBold, TextAlignment.Right), Dip));
            double[] cols = [0, 30, 30, 30, 30];
            var rows = new StackPanel { Margin = new Thickness(0, 5 * Dip, 0, 0) };
            rows.Children.Add(AcRow(cols, [(AcTh("Month"), 1), (AcTh("Salary", true), 1), (AcTh("Tax", true), 1), (AcTh("Deposited"), 1), (AcTh("CPR no"), 1)],
                AcThPad, AcNavy, 1, false, null, 0));
            foreach (var m in Arr(d, "months"))
                rows.Children.Add(AcRow(cols,
                [
                    (AcTd(S(m, "label")), 1), (AcTd(Mf(S(m, "gross")), true), 1), (AcTd(Mf(S(m, "tax")), true), 1),
                    (AcTd(B(m, "not_deposited") ? "not yet deposited" : S(m, "deposited_on")), 1), (AcTd(S(m, "cpr_no")), 1),
                ], AcTdPad, AcRule, 1, false, null, 0));
            rows.Children.Add(AcRow(cols,
            [
                (AcTd("Total", false, true), 1), (AcTd(Mf(S(d, "gross")), true, true), 1), (AcTd(Mf(S(d, "tax")), true, true), 1), (AcTd(""), 2),
            ], AcTdPad, null, 0, false, AcNavy, 1));
            panel.Children.Add(rows);
            var statement = X(S(d, "statement"), 9.5, AcInk);
            statement.Margin = new Thickness(0, 6 * Dip, 0, 0);
            panel.Children.Add(statement);
            var issued = X(S(d, "issued_line"), 8.5, AcMuted);
            issued.Margin = new Thickness(0, 3 * Dip, 0, 0);
            panel.Children.Add(issued);
            panel.Children.Add(SignRow([S(d, "signatory")], 70, 20, 8.5));
            Place(NewPage(fixedDoc, false), panel, 12 * Dip, 12 * Dip);
        }
        return fixedDoc;
    }

    /// <summary>The transport route sheet: the route's header, each stop with its riders, the instructions and signatures.</summary>
    private static FixedDocument TransportDocument(FrozenDocument doc)
    {
        var fixedDoc = new FixedDocument();
        const double width = 186 * Dip;
        var sheet = new RouteSheet { b = doc.Branding, d = doc.Data, width = width, cols = [3, 1, 2.2, 1.6, 1.2, 0, 0] };
        var blocks = new List<FrameworkElement> { sheet.Header() };
        blocks.AddRange(Arr(doc.Data, "stops").Select(sheet.Stop));
        blocks.Add(sheet.Footer());
        foreach (var page in Flow(blocks, width, 273 * Dip))
            Place(NewPage(fixedDoc, false), page, 12 * Dip, 12 * Dip);
        return fixedDoc;
    }

    /// <summary>Text on the route sheet: sans, wrapping, ink unless told.</summary>
    private static TextBlock Tx(string text, double pt, FontWeight? weight = null, Brush color = null, TextAlignment align = TextAlignment.Left) =>
        X(text, pt, color ?? Ink, weight, align);

    /// <summary>An admission-form field: the English and Urdu label over the value.</summary>
    private static FrameworkElement AdmissionField(string label, string ur, string value, bool wide)
    {
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition());
        g.Children.Add(BiRow(label.ToUpperInvariant(), ur, 6.5, Muted, FontWeights.SemiBold));
        var v = new TextBlock { Text = value, FontFamily = Sans, FontSize = (wide ? 11 : 9.5) * Pt, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(v, 1);
        g.Children.Add(v);
        return new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 0.5), Padding = new Thickness(0, 1.2 * Dip, 0, 1.2 * Dip), Child = g };
    }

    /// <summary>An admission-form section: its English and Urdu heading over the content.</summary>
    private static FrameworkElement Section(string title, string ur, FrameworkElement content)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4 * Dip, 0, 0) };
        panel.Children.Add(new Border
        {
            BorderBrush = Navy, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 0.8 * Dip), Margin = new Thickness(0, 0, 0, 1.5 * Dip),
            Child = BiRow(title.ToUpperInvariant(), ur, 8.5, Navy, FontWeights.Bold),
        });
        panel.Children.Add(content);
        return panel;
    }

    /// <summary>A table with its heading row in place (row 0); the rows follow through AddRow.</summary>
    private static Grid TableHeader(List<(string Label, bool Right, GridLength Width)> cols)
    {
        var g = new Grid();
        foreach (var c in cols) g.ColumnDefinitions.Add(new ColumnDefinition { Width = c.Width });
        AddRow(g, 0, cols.Select(c => (FrameworkElement)Th(c.Label, c.Right)).ToArray(), true);
        return g;
    }

    /// <summary>An English label on the left and its Urdu on the right.</summary>
    private static FrameworkElement BiRow(string en, string ur, double pt, Brush color, FontWeight weight)
    {
        var urdu = new TextBlock { Text = ur, FontFamily = Urdu, FontSize = pt * Pt * 1.1, Foreground = color, FlowDirection = FlowDirection.RightToLeft };
        return Spread(new TextBlock { Text = en, FontFamily = Sans, FontSize = pt * Pt, FontWeight = weight, Foreground = color }, urdu, 0);
    }
}

/// <summary>Print measures shared with the exam documents.</summary>
internal static class DocArt
{
    /// <summary>Device-independent pixels per point.</summary>
    public const double Pt = 4.0 / 3.0;
}

/// <summary>The school's mark: its logo where the branding holds one, else its initials on a square of its colour.</summary>
internal static class SchoolMark
{
    public static FrameworkElement Element(JsonElement branding, double size)
    {
        string Str(string key) => branding.ValueKind == JsonValueKind.Object && branding.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        if (Str("logo") is { Length: > 0 } logo && logo.Contains("base64,", StringComparison.Ordinal))
        {
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = new System.IO.MemoryStream(Convert.FromBase64String(logo[(logo.IndexOf("base64,", StringComparison.Ordinal) + 7)..]));
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                return new Image { Source = bi, Width = size, Height = size, Stretch = Stretch.Uniform };
            }
            catch (Exception e) when (e is FormatException or NotSupportedException or System.IO.IOException) { }
        }
        Brush colour;
        try { colour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Str("primary_color") is { Length: > 0 } c ? c : "#0e2a47")); }
        catch (FormatException) { colour = new SolidColorBrush(Color.FromRgb(14, 42, 71)); }
        var initials = new string(Str("school_name").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 6), Background = colour,
            Child = new TextBlock { Text = initials, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = size * 0.4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
    }
}

/// <summary>
/// Lays slips onto sheets as a page plan says: so many a sheet in a grid of cells, each slip
/// scaled to its cell, with cut lines around the cells when the plan asks for them.
/// </summary>
internal static class SheetComposer
{
    private const double Dip = 96 / 25.4;

    public static void Compose(FixedDocument fixedDoc, SheetPlan plan, Func<FrameworkElement> slip) => Compose(fixedDoc, plan, [slip]);

    public static void Compose(FixedDocument fixedDoc, SheetPlan plan, IReadOnlyList<Func<FrameworkElement>> slips)
    {
        foreach (var sheet in plan.Sheets(slips))
        {
            var page = new FixedPage { Width = plan.Width * Dip, Height = plan.Height * Dip, Background = Brushes.White };
            for (var i = 0; i < sheet.Count; i++)
            {
                var (x, y) = plan.Cell(i);
                var element = sheet[i]();
                if (double.IsNaN(element.Width)) element.Width = plan.BoxW * Dip;
                element.LayoutTransform = new ScaleTransform(plan.Scale, plan.Scale);
                var cell = new Border
                {
                    Width = plan.CellW * Dip, Height = plan.CellH * Dip, Child = element, ClipToBounds = true,
                    BorderBrush = plan.CutLines ? Brushes.LightGray : null, BorderThickness = new Thickness(plan.CutLines ? 0.5 : 0),
                };
                FixedPage.SetLeft(cell, x * Dip);
                FixedPage.SetTop(cell, y * Dip);
                page.Children.Add(cell);
            }
            fixedDoc.Pages.Add(new PageContent { Child = page });
        }
    }
}
