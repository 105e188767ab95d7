/*
 * Builds the WPF pieces of several printed documents from JSON data: amount statements, mark
 * sheets, receipt tables, fee ledgers and a staff attendance register. Each helper reads fields
 * through S, Arr, Obj, Int and Dbl, then returns an element or appends one to a block list or grid
 * supplied by the caller. The grid-filling helpers add a RowDefinition at the current row count,
 * so repeated calls stack their lines downward in call order. StaffRegisterHeadRow builds the
 * register's column grid and its heading row. StaffRegisterRow then lays one staff line into a
 * grid it is given, using the same off-day test, so its days and counts lists must match those
 * that shaped the grid's columns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using DraraRix.Client;

namespace DraraRix.Desktop.Services;

public static partial class DocumentPages
{
    // ----- amount sections ---------------------------------------------

    /// <summary>
    /// One titled section of amount lines: a "Rs" header row, a dotted row per
    /// line (or a single "None" row when asked for), then the navy-ruled total.
    /// </summary>
    private static void AddAmountSection(
        List<FrameworkElement> blocks,
        double[] cols,
        string head,
        IEnumerable<JsonElement> lines,
        bool noneRow,
        string totalLabel,
        string total,
        double topMm)
    {
        // The header's two cells get equal weight, and the section's top gap is topMm scaled by
        // Dip.
        var header = AcRow(cols, [(AcTh(head, false), 1), (AcTh("Rs", true), 1)], AcThPad, AcSign, 1d, false, null, 0d);
        header.Margin = new Thickness(0d, topMm * Dip, 0d, 0d);
        blocks.Add(header);
        // The flag records whether lines yielded anything, so the sequence is enumerated only once
        // and needs no separate Count pass.
        var any = false;
        foreach (var line in lines)
        {
            any = true;
            blocks.Add(AcRow(cols, [(AcTd(S(line, "name"), false, false, 9d), 1), (AcTd(Mf(S(line, "amount")), true, false, 9d), 1)], AcTdPad, AcDots, 1d, true, null, 0d));
        }
        // The "None" row appears only for an empty section when noneRow is set. An empty section
        // without it shows just the header and the total.
        if (!any && noneRow)
            blocks.Add(AcRow(cols, [(AcTd("None", false, false, 9d), 1), (AcTd("0.00", true, false, 9d), 1)], AcTdPad, AcDots, 1d, true, null, 0d));
        // The total passes AcNavy where line rows pass AcDots, which gives it the ruled look. Its
        // cells are bold, and the total is formatted by Mf like each line amount.
        blocks.Add(AcRow(cols, [(AcTd(totalLabel, false, true, 9d), 1), (AcTd(Mf(total), true, true, 9d), 1)], AcTdPad, null, 0d, false, AcNavy, 1d));
    }

    /// <summary>The title/period masthead of an amount statement.</summary>
    private static FrameworkElement PeriodHead(FrozenDocument doc, JsonElement d) =>
        AcHead(doc.Branding, S(d, "title"), S(d, "period"), 14d, 12d, 8.5, 3d, 5d, false);

    // ----- mark sheet ----------------------------------------------------

    /// <summary>
    /// The navy heading row of a mark sheet: position, roll and student, one
    /// column per subject with its maximum beneath, then total, %, grade, result.
    /// </summary>
    private static FrameworkElement MarkSheetHeadRow(GridLength[] cols, List<JsonElement> subjects)
    {
        // The heading cells are placed by index, so cols needs 3 + subjects.Count + 4 entries.
        // With 5 subjects that is 12 columns, numbered 0 to 11.
        var grid = Columns(cols);
        grid.Background = SheetNavy;
        List<FrameworkElement> heads =
        [
            GzTh("Pos.", TextAlignment.Center),
            GzTh("Roll", TextAlignment.Center),
            GzTh("Student", TextAlignment.Left),
        ];
        foreach (var subject in subjects)
        {
            var head = GzTh(S(subject, "subject"), TextAlignment.Center);
            head.Inlines.Add(new LineBreak());
            // The subject's maximum goes on a second line below its name. It is read with Dbl and
            // formatted by N.
            head.Inlines.Add(new Run("/ " + N(Dbl(subject, "max")))
            {
                // The maximum is kept at normal weight and drawn in white at alpha 179 of 255,
                // about 70%, so it reads dimmer than the subject name.
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)),
            });
            heads.Add(head);
        }
        // The four summary headings follow the subjects, so their column indexes shift with the
        // subject count.
        heads.AddRange([GzTh("Total", TextAlignment.Center), GzTh("%", TextAlignment.Center), GzTh("Grade", TextAlignment.Center), GzTh("Result", TextAlignment.Center)]);
        for (var i = 0; i < heads.Count; i++)
        {
            var cell = new Border
            {
                Padding = new Thickness(5.291338582677166, 6.04724409448819, 5.291338582677166, 6.04724409448819),
                Child = heads[i],
            };
            // Centring vertically keeps the one-line headings level with the two-line subject
            // headings in the same row.
            heads[i].VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    // ----- receipts ------------------------------------------------------

    /// <summary>Places one wrapped meta line at the given row and column, adding rows as needed.</summary>
    private static void AddMetaCell(Grid metaGrid, string text, int row, int col)
    {
        // Rows are added until the requested index exists. For example, row 3 on an empty grid
        // adds four rows, so cells can be placed in any order.
        while (metaGrid.RowDefinitions.Count <= row)
            metaGrid.RowDefinitions.Add(new RowDefinition());
        var cell = X(text, 8.5, RpMeta, null, TextAlignment.Left, null, true);
        // Only column 1 gets a left gap, which separates it from column 0. Each line also gets Dip
        // of bottom spacing.
        cell.Margin = new Thickness(col == 1 ? 30.236220472440948 : 0d, 0d, 0d, Dip);
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, col);
        metaGrid.Children.Add(cell);
    }

    /// <summary>
    /// A receipt table row: upper-case semibold labels for the head, body-size
    /// text otherwise; a foot row swaps its bottom rule for a heavier top rule.
    /// </summary>
    private static Grid ReceiptRow(
        GridLength[] cols,
        IEnumerable<(string Text, bool Right)> values,
        double body,
        Thickness thPad,
        bool head = false,
        bool foot = false)
    {
        // Head cells are upper-cased at size 7 in RpLabel and semibold. Body and foot cells use
        // the body size, and foot text is bold.
        var cells = values.Select<(string Text, bool Right), FrameworkElement>(v =>
        {
            if (!head)
                return X(v.Text, body, RpHeadLine, foot ? FontWeights.Bold : FontWeights.Normal, v.Right ? TextAlignment.Right : TextAlignment.Left, null, true);
            return X(v.Text.ToUpperInvariant(), 7d, RpLabel, FontWeights.SemiBold, v.Right ? TextAlignment.Right : TextAlignment.Left, null, true);
        }).ToList();
        // SheetRow draws the head row with RpHeadLine and every other row with RpRowLine.
        var row = SheetRow(cols, cells, thPad, head ? RpHeadLine : RpRowLine, false);
        if (!foot)
            return row;
        // The foot removes the last child SheetRow added, relying on it being the bottom rule. A
        // top-aligned 1.6-high rule is then added in its place.
        row.Children.RemoveAt(row.Children.Count - 1);
        var rule = new Rectangle
        {
            Height = 1.5999999999999999,
            Fill = RpHeadLine,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The rule spans every column so it crosses the full table width.
        Grid.SetColumnSpan(rule, cols.Length);
        row.Children.Add(rule);
        return row;
    }

    /// <summary>The receipt table's heading row over the given columns.</summary>
    private static Grid ReceiptHeadRow(GridLength[] eCols, double body, Thickness thPad) =>
        ReceiptRow(
            eCols,
            [("Receipt", false), ("Posted", false), ("Student", false), ("Method", false), ("Type", false), ("Cashier", false), ("Amount", true)],
            body,
            thPad,
            true,
            false);

    /// <summary>The receipt table's heading row over its standard column widths.</summary>
    private static FrameworkElement DefaultReceiptHeadRow(double body, Thickness thPad) =>
        ReceiptRow(
            [Star(1.2), Star(1.75), Star(1.75), Star(1.05), Star(1.3), Star(1.05), Star(1d)],
            [("Receipt", false), ("Posted", false), ("Student", false), ("Method", false), ("Type", false), ("Cashier", false), ("Amount", true)],
            body,
            thPad,
            true,
            false);

    // ----- fee ledger ----------------------------------------------------

    /// <summary>A muted label beside a value made of plain and bold runs.</summary>
    private static void AddLedgerInfo(Grid kids, string label, params (string Text, bool Bold)[] parts)
    {
        // The new row's index is the count before adding, so each call appends one line below the
        // previous one. The caption sits in column 0 and the value in column 1.
        var row = kids.RowDefinitions.Count;
        kids.RowDefinitions.Add(new RowDefinition());
        var caption = X(label, 8.5, FsMuted, null, TextAlignment.Left, null, true);
        caption.Margin = new Thickness(0d, 2.267716535433071, 7.559055118110237, 2.267716535433071);
        Grid.SetRow(caption, row);
        kids.Children.Add(caption);
        var value = new TextBlock
        {
            FontFamily = Sans,
            FontSize = 13.333333333333332,
            Foreground = FsInk,
            Margin = new Thickness(0d, 2.267716535433071, 0d, 2.267716535433071),
            TextWrapping = TextWrapping.Wrap,
        };
        // The parts become runs in order, each bold or normal on its own. An empty parts list
        // leaves a caption beside an empty value.
        foreach (var (text, bold) in parts)
            value.Inlines.Add(new Run(text) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        kids.Children.Add(value);
    }

    /// <summary>The ledger table's heading row.</summary>
    private static Grid LedgerHeadRow(GridLength[] cols, Thickness thPad) =>
        SheetRow(
            cols,
            new (string Text, bool Right)[] { ("Date", false), ("Particulars", false), ("Receipt", false), ("Charged", true), ("Paid", true), ("Balance", true) }
                .Select<(string Text, bool Right), FrameworkElement>(h =>
                    X(h.Text.ToUpperInvariant(), 7.5, FsMuted, FontWeights.SemiBold, h.Right ? TextAlignment.Right : TextAlignment.Left, null, false))
                .ToList(),
            thPad,
            FsRule,
            false);

    /// <summary>One label/value line of the ledger summary, optionally coloured, bold and ruled above.</summary>
    private static void AddLedgerSum(Grid sum, string label, string value, Brush? color = null, bool bold = false, bool rule = false)
    {
        // The row index is taken before the add, as in AddLedgerInfo, so summary lines stack in
        // call order.
        var row = sum.RowDefinitions.Count;
        sum.RowDefinitions.Add(new RowDefinition());
        // A null colour falls back to FsInk for both label and value. Bold applies to both as
        // well.
        var labelBlock = X(label, 9d, color ?? FsInk, bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment.Left, null, true);
        var valueBlock = X(value, 9d, color ?? FsInk, bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment.Right, null, false);
        var margin = new Thickness(0d, 3.023622047244095, 0d, 3.023622047244095);
        // The shared margin is then replaced on the value with a left gap, so only the label keeps
        // the vertical-only margin.
        labelBlock.Margin = valueBlock.Margin = margin;
        valueBlock.Margin = new Thickness(15.118110236220474, 3.023622047244095, 0d, 3.023622047244095);
        Grid.SetRow(labelBlock, row);
        Grid.SetRow(valueBlock, row);
        Grid.SetColumn(valueBlock, 1);
        // The rule sits in the same row, top-aligned and spanning both columns. It is added before
        // the text, so the text draws over it.
        if (rule)
        {
            var line = new Rectangle
            {
                Height = 1d,
                Fill = RpNavy,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetRow(line, row);
            Grid.SetColumnSpan(line, 2);
            sum.Children.Add(line);
        }
        sum.Children.Add(labelBlock);
        sum.Children.Add(valueBlock);
    }

    // ----- staff attendance register -------------------------------------

    /// <summary>School name and campus on the left, the register title and month on the right, ruled in navy.</summary>
    private static FrameworkElement StaffRegisterHead(JsonElement b, JsonElement d)
    {
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        left.Children.Add(X(S(b, "school_name"), 14d, StInk, FontWeights.Bold, TextAlignment.Left, null, true));
        left.Children.Add(X(CampusLine(b), 8.5, StMuted, null, TextAlignment.Left, null, true));
        var right = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // A null or empty title falls back to "Staff attendance register".
        var title = S(d, "title");
        right.Children.Add(X(title != null && title.Length > 0 ? title : "Staff attendance register", 12d, StInk, FontWeights.Bold, TextAlignment.Right, null, true));
        right.Children.Add(X(S(d, "month_label"), 8.5, StMuted, null, TextAlignment.Right, null, true));
        // A 2-unit navy bottom border runs under both sides. Spread places the school block on the
        // left and the title block on the right.
        return new Border
        {
            BorderBrush = StNavy,
            BorderThickness = new Thickness(0d, 0d, 0d, 2d),
            Padding = new Thickness(0d, 0d, 0d, 11.338582677165356),
            Margin = new Thickness(0d, 0d, 0d, 18.897637795275593),
            Child = Spread(left, right, 0d),
        };
    }

    /// <summary>The register's column grid and heading row: staff, one column per day, the status counts and unpaid days.</summary>
    private static Grid StaffRegisterHeadRow(List<JsonElement> days, List<string> counts, double width)
    {
        // The first column is Auto so it fits the names. Each day gets a star-1 column, each count
        // 1.15 and unpaid 1.9. For example, 30 days and 4 counts give 36 columns.
        var grid = new Grid { Width = width };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        foreach (var _ in days)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1d) });
        foreach (var _ in counts)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1.15) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1.9) });
        List<FrameworkElement> cells = [X("STAFF", 7.5, StMuted, FontWeights.Bold, TextAlignment.Left, null, false)];
        // A day whose "off" field is non-empty is labelled in StOffFg instead of StMuted.
        cells.AddRange(days.Select(day =>
            X(S(day, "day"), 7.5, S(day, "off").Length > 0 ? StOffFg : StMuted, FontWeights.Bold, TextAlignment.Center, null, false)));
        cells.AddRange(counts.Select(c =>
            X(c, 7.5, StMuted, FontWeights.Bold, TextAlignment.Center, null, false)));
        cells.Add(X("UNPAID", 7.5, StMuted, FontWeights.Bold, TextAlignment.Center, null, false));
        // The predicate flags cells 1 to days.Count whose day is off, mapping cell i to days[i -
        // 1]. This leaves out the staff column and all count columns.
        RegisterRow(grid, cells, i => i >= 1 && i <= days.Count && S(days[i - 1], "off").Length > 0, StSign, false);
        return grid;
    }

    /// <summary>
    /// One staff member's register row: name and employee number, a code per
    /// day coloured by status (red for absent or unpaid leave, amber for late
    /// or half day, blue on days off), the non-zero counts and unpaid days.
    /// </summary>
    private static FrameworkElement StaffRegisterRow(Grid g, JsonElement s, List<JsonElement> days, List<string> counts)
    {
        var name = new TextBlock
        {
            FontFamily = Sans,
            FontSize = 10d,
            Foreground = StInk,
            TextWrapping = TextWrapping.NoWrap,
        };
        name.Inlines.Add(new Run(S(s, "full_name")) { FontWeight = FontWeights.Bold });
        name.Inlines.Add(new Run(" " + S(s, "employee_no")) { Foreground = StMuted, FontSize = 9.333333333333332 });
        List<FrameworkElement> cells = [name];
        // Non-string status entries become null and so fall to the default style.
        var statuses = Arr(s, "statuses").Select(x => x.ValueKind != JsonValueKind.String ? null : x.GetString()).ToList();
        // Codes are read as strings, with a null becoming an empty code.
        var codes = Arr(s, "codes").Select(x => x.GetString() ?? "").ToList();
        for (var k = 0; k < days.Count; k++)
        {
            // A staff line with fewer statuses than days treats the missing days as null.
            var status = k < statuses.Count ? statuses[k] : null;
            var off = S(days[k], "off").Length > 0;
            // Off days, and days past the end of the codes list, show no code.
            var code = off || k >= codes.Count ? "" : codes[k];
            (Brush Color, FontWeight Weight) style = status switch
            {
                "absent" or "unpaid_leave" => (StRed, FontWeights.Bold),
                "late" or "half_day" => (StAmber, FontWeights.Normal),
                _ => (off ? StOffFg : StInk, FontWeights.Normal),
            };
            // Status outranks the off colour. An absent status on an off day still gets red bold,
            // though its code is blank.
            cells.Add(X(code, 7.5, style.Color, style.Weight, TextAlignment.Center, null, false));
        }
        // Each count key looks up the staff member's tally. A missing or zero value leaves the
        // cell empty, while 3 shows "3".
        var tally = Obj(s, "counts");
        foreach (var key in counts)
            cells.Add(X(Int(tally, key) is int n && n > 0 ? n.ToString(En) : "", 7.5, StInk, null, TextAlignment.Center, null, false));
        // Unpaid days are shown as the string given, in bold.
        cells.Add(X(S(s, "unpaid"), 7.5, StInk, FontWeights.Bold, TextAlignment.Center, null, false));
        // The off-day predicate matches the heading row's, so the same columns are marked. Body
        // rows pass StDots where the heading passes StSign.
        return RegisterRow(g, cells, i => i >= 1 && i <= days.Count && S(days[i - 1], "off").Length > 0, StDots, true);
    }

    /// <summary>The register's footnote and its signature lines.</summary>
    private static FrameworkElement StaffRegisterFoot(JsonElement d)
    {
        var panel = new StackPanel();
        // The footnote wraps and sits 11.34 units below the table.
        var footnote = X(S(d, "footnote"), 8.5, StMuted, null, TextAlignment.Left, null, true);
        footnote.Margin = new Thickness(0d, 11.338582677165356, 0d, 0d);
        panel.Children.Add(footnote);
        // The signature labels come from the "signatures" array, and a JSON null becomes an empty
        // label.
        panel.Children.Add(SignRow(Arr(d, "signatures").Select(x => x.GetString() ?? "").ToList(), 45d, 16d, 8.5));
        return panel;
    }
}
