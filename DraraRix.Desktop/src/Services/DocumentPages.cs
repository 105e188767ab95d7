/*
 * Turns the JSON data of a frozen accounts document into pages of a WPF FixedDocument, with layout
 * measured in millimetres and converted to device-independent pixels through Dip. AccountsDocument
 * picks a builder by document kind. The voucher is laid out as one panel and placed on a single
 * page from NewPage. The book, the statement and the asset register each collect a list of row
 * elements and a footer, and hand them to AcFlow together with functions that build the page
 * header and the column header row. Each table is made of AcRow grids that share one column-width
 * array, so the columns line up from row to row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using DraraRix.Client;

namespace DraraRix.Desktop.Services;

/// <summary>
/// Builds the accounts documents the server sends as JSON (voucher, accounts
/// book, income and expenditure statement, fixed-asset register) as fixed
/// pages for printing.
/// </summary>
public static partial class DocumentPages
{
    /// <summary>
    /// Device-independent pixels per millimetre, 96 / 25.4; every mm measure below is multiplied by
    /// it, so 5 mm becomes about 18.9.
    /// </summary>
    const double Dip = 3.7795275590551185;
    /// <summary>
    /// Device-independent pixels per typographic point, 96 / 72.
    /// </summary>
    const double Pt = 4.0 / 3.0;

    /// <summary>Whether a document kind is one of the accounts documents
    /// built here.</summary>
    public static bool IsAccountsDocument(string kind) =>
        kind is "voucher" or "accounts_book" or "accounts_statement" or "fixed_assets";

    /// <summary>Builds the Frozen body for a document kind, as a FixedDocument.</summary>
    static FixedDocument AccountsDocument(FrozenDocument doc)
    {
        var fd = new FixedDocument();
        switch (doc.Kind)
        {
            case "voucher":         Voucher(fd, doc); break;
            case "accounts_book":   AccountsBook(fd, doc); break;
            case "accounts_statement": AccountsStatement(fd, doc); break;
            // Any kind not matched above falls through to the asset register, fixed_assets
            // included.
            default:                FixedAssetRegister(fd, doc); break;
        }
        return fd;
    }

    static void Voucher(FixedDocument fixedDoc, FrozenDocument doc)
    {
        // A blank value prints as an em dash so the field still shows a mark; only the head, party
        // and particulars cells use it.
        static string Or(string v) => v.Length > 0 ? v : "—";
        var d = doc.Data;
        var page = NewPage(fixedDoc, false);

        // Header, a three-column block of labelled fields, the navy amount
        // band, the amount in words, the entry line, the void note and the
        // signature row; a voided voucher gets a rotated VOID stamp over it.
        var columnWidth = 186d * Dip;
        // The column is 186 mm wide, and the stamp grid below takes the same width so the stamp
        // centres over this content.
        var content = new StackPanel { Width = columnWidth };
        content.Children.Add(AcHead(doc.Branding, S(d, "title"),
            $"{S(d, "voucher_no")} · {S(d, "date")}", 14, 12, 8.5, 3, 5));

        // Two equal star columns around an 8 mm gutter, which is why the right-hand fields sit in
        // column 2 and not column 1.
        var grid = new Grid { Margin = new Thickness(0, 5 * Dip, 0, 5 * Dip) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8 * Dip) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        (string k, string v, int col, int row, bool span)[] cells =
        [
            ("Type", S(d, "kind_label"), 0, 0, false),
            ("Head", Or(S(d, "head")), 2, 0, false),
            (S(d, "party_label"), Or(S(d, "party")), 0, 1, false),
            ("Paid by", S(d, "paid_by"), 2, 1, false),
            ("Particulars", Or(S(d, "particulars")), 0, 2, true),
        ];
        // Two rows of paired fields, then the particulars row, which spans all three columns
        // including the gutter.
        for (var r = 0; r < 3; r++) grid.RowDefinitions.Add(new RowDefinition());
        foreach (var (k, v, col, row, span) in cells)
        {
            // Rows 0 and 1 get 3 mm below them; the last row gets none because the grid's own 5 mm
            // bottom margin spaces it.
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, row < 2 ? 3 * Dip : 0) };
            sp.Children.Add(X(k.ToUpperInvariant(), 7.5, AcMuted, FontWeights.SemiBold));
            sp.Children.Add(X(v, 10, AcInk));
            Grid.SetColumn(sp, col);
            Grid.SetRow(sp, row);
            if (span) Grid.SetColumnSpan(sp, 3);
            grid.Children.Add(sp);
        }
        content.Children.Add(grid);

        var band = new DockPanel();
        var amt = X("Rs " + Mf(S(d, "amount")), 13, Brushes.White, FontWeights.Bold);
        // The amount is docked right and added before the label because a DockPanel lets its last
        // child fill the remaining space; that puts Amount on the left and the figure flush right.
        DockPanel.SetDock(amt, Dock.Right);
        band.Children.Add(amt);
        band.Children.Add(X("Amount", 13, Brushes.White, FontWeights.Bold));
        content.Children.Add(new Border
        {
            Background = AcNavy,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5 * Dip, 3 * Dip, 5 * Dip, 3 * Dip),
            Child = band,
        });
        var words = X(S(d, "amount_words"), 8.5, AcMuted);
        words.Margin = new Thickness(0, 1.5 * Dip, 0, 0);
        content.Children.Add(words);
        var entered = X(S(d, "entered"), 8.5, AcMuted);
        entered.Margin = new Thickness(0, 4 * Dip, 0, 0);
        content.Children.Add(entered);
        // The note appears only when the voucher is voided and void_note is a JSON object; any
        // other shape leaves it out without an error.
        if (B(d, "voided"))
        {
            var v = Obj(d, "void_note");
            if (v.ValueKind == JsonValueKind.Object)
            {
                var note = X($"Voided by {S(v, "by")} on {S(v, "on")}: {S(v, "reason")}", 9, AcRed);
                note.Margin = new Thickness(0, 2 * Dip, 0, 0);
                content.Children.Add(note);
            }
        }
        // Each signature is read as a string, and a JSON null gives an empty label; GetString
        // throws for a non-string value such as a number.
        content.Children.Add(SignRow(Arr(d, "signatures").Select(x => x.GetString() ?? "").ToList(),
            45, 16, 8.5));

        // The content and the stamp share this grid's single cell, so the stamp, added second,
        // draws over the voucher instead of stacking below it.
        var stampWrap = new Grid { Width = columnWidth };
        stampWrap.Children.Add(content);
        if (B(d, "voided"))
        {
            // The -14 degree tilt is a render transform about the border's centre, so it does not
            // change the layout size and the stamp stays 40 mm from the top.
            stampWrap.Children.Add(new Border
            {
                BorderBrush = AcRed,
                BorderThickness = new Thickness(3),
                Padding = new Thickness(8 * Dip, 2 * Dip, 8 * Dip, 2 * Dip),
                Opacity = 0.75,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 40 * Dip, 0, 0),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new RotateTransform(-14),
                Child = new TextBlock { Text = "VOID", FontFamily = Sans, FontSize = 40, FontWeight = FontWeights.ExtraBold, Foreground = AcRed },
            });
        }
        // 45.354… DIPs is 12 mm × Dip, so the panel sits 12 mm in from the left and top edges of
        // the page.
        Place(page, stampWrap, 45.35433070866142, 45.35433070866142);
    }

    static void AccountsBook(FixedDocument fixedDoc, FrozenDocument doc)
    {
        // One padded table with dotted row rules, an uppercase column header
        // and a navy-ruled closing total row.
        var d = doc.Data;
        // The six columns are date, voucher, particulars, in, out and balance; only particulars
        // flexes.
        var cols = new[] { 24d, 27d, 0d, 24d, 24d, 26d }; // widths in mm; 0 takes the remaining width
        // In the opening row the label sits in the date column and the bold balance in the last
        // column, with in and out left blank. Like every body row, it has a 1 px dotted rule under
        // it.
        var rows = new List<FrameworkElement>
        {
            AcRow(cols,
            [
                (AcTd(S(d, "opening_label")), 1), (AcTd(""), 1),
                (AcTd("Opening balance", bold: true), 1), (AcTd(""), 1), (AcTd(""), 1),
                (AcTd(Mf(S(d, "opening")), true, true), 1),
            ], AcTdPad, AcDots, 1, true, null, 0),
        };
        // There is one row per ledger line. 12.0 * 3 / 4 evaluates to 9, and a blank in or out
        // amount goes through MfOrBlank.
        foreach (var l in Arr(d, "lines"))
            rows.Add(AcRow(cols,
            [
                (AcTd(S(l, "date_label"), pt: 12.0 * 3 / 4), 1), (AcTd(S(l, "no"), pt: 12.0 * 3 / 4), 1),
                (AcTd(S(l, "particulars"), pt: 12.0 * 3 / 4), 1),
                (AcTd(MfOrBlank(S(l, "in")), true, pt: 12.0 * 3 / 4), 1), (AcTd(MfOrBlank(S(l, "out")), true, pt: 12.0 * 3 / 4), 1),
                (AcTd(Mf(S(l, "balance")), true, pt: 12.0 * 3 / 4), 1),
            ], AcTdPad, AcDots, 1, true, null, 0));
        var foot = new StackPanel();
        // The closing label spans three columns, and 3 + 1 + 1 + 1 = 6 matches cols, so the totals
        // land under In, Out and Balance. A navy 1 px rule sits above this row instead of below
        // it.
        foot.Children.Add(AcRow(cols,
        [
            (AcTd(S(d, "closing_label"), false, true), 3),
            (AcTd(Mf(S(d, "total_in")), true, true), 1), (AcTd(Mf(S(d, "total_out")), true, true), 1),
            (AcTd(Mf(S(d, "closing")), true, true), 1),
        ], AcTdPad, null, 0, false, AcNavy, 1));
        foot.Children.Add(SignRow(Arr(d, "signatures").Select(x => x.GetString() ?? "").ToList(),
            45, 16, 8.5));

        // A WPF element can have only one parent, so the page header and the column header are
        // passed as functions that build new elements. 9.0 * 4 / 3 is 9 pt expressed in DIPs, that
        // is 12.
        AcFlow(fixedDoc, false, 9.0 * 4 / 3d,
            () => AcHead(doc.Branding, S(d, "title"), S(d, "period"), 14, 12, 8.5, 3, 5),
            () => AcRow(cols,
            [
                (AcTh("Date"), 1), (AcTh("Voucher"), 1), (AcTh("Particulars"), 1),
                (AcTh("In", true), 1), (AcTh("Out", true), 1), (AcTh("Balance", true), 1),
            ], AcThPad, AcSign, 1, false, null, 0),
            rows, foot);
    }

    static void AccountsStatement(FixedDocument fixedDoc, FrozenDocument doc)
    {
        var d = doc.Data;
        var cols = new[] { 0d, 34d }; // amount column fixed at 34 mm
        // Builds a bold 11-point section heading with topMm millimetres above it and 2 mm below.
        FrameworkElement H2(string text, double topMm)
        {
            FrameworkElement heading = X(text, 11, AcInk, FontWeights.Bold);
            heading.Margin = new Thickness(0, topMm * Dip, 0, 2 * Dip);
            return heading;
        }
        var blocks = new List<FrameworkElement>();

        // Income is the first block, so its heading takes no gap above it.
        blocks.Add(H2("Income", 0));
        // A group of statement lines under its heading, each with its count when asked, then the
        // group's total over a rule; topMm is the gap above the group.
        void Irw(string heading, IEnumerable<JsonElement> lines, bool counted, string totalLabel, string total, double topMm)
        {
            // Each group opens with its own header row, with the group name on the left and Rs
            // over the amount column.
            var head = AcRow(cols, [(AcTh(heading), 1), (AcTh("Rs", true), 1)], AcThPad, AcSign, 1, false, null, 0);
            head.Margin = new Thickness(0, topMm * Dip, 0, 0);
            blocks.Add(head);
            foreach (var l in lines)
                blocks.Add(AcRow(cols,
                [
                    (AcTd(S(l, "name") + (counted && S(l, "n").Length > 0 ? " · " + S(l, "n") : "")), 1), (AcTd(Mf(S(l, "amount")), true), 1),
                ], AcTdPad, AcDots, 1, true, null, 0));
            // The group total has an ink rule above it and no rule below it.
            blocks.Add(AcRow(cols, [(AcTd(totalLabel, false, true), 1), (AcTd(Mf(total), true, true), 1)], AcTdPad, null, 0, false, AcInk, 1));
        }
        // Fee lines are never counted, and their heading text comes from the data.
        Irw(S(d, "fees_heading"), Arr(d, "fees"), false, "Total fees", S(d, "fee_total"), 0);
        Irw("Other income", Arr(d, "other"), true, "Total income", S(d, "income"), 3);
        // The Expenditure heading supplies a 6 mm gap itself, so the expenses group below passes
        // 0.
        blocks.Add(H2("Expenditure", 6));
        Irw("Head", Arr(d, "expenses"), true, "Total expenditure", S(d, "expense_total"), 0);
        // The surplus is printed at 11 pt with an Rs prefix, under a navy rule and 6 mm below the
        // expenses total.
        var surplus = AcRow(cols,
        [
            (AcTd(S(d, "surplus_label"), false, true, 11), 1), (AcTd("Rs " + Mf(S(d, "surplus")), true, true, 11), 1),
        ], AcTdPad, null, 0, false, AcNavy, 1);
        surplus.Margin = new Thickness(0, 6 * Dip, 0, 0);
        blocks.Add(surplus);
        // The signature row is handed to AcFlow as the footer.
        var signRow = SignRow(Arr(d, "signatures").Select(x => x.GetString() ?? "").ToList(),
            45, 16, 8.5);

        // Column header with Account over the flexible column and Rs over the 34 mm amount column.
        FrameworkElement Irx() =>
            AcRow(cols,
            [
                (AcTh("Account"), 1), (AcTh("Rs", true), 1),
            ], AcThPad, AcSign, 1, false, null, 0);

        // Each page carries the school header with title and period, then the column header row.
        AcFlow(fixedDoc, false, 9.0 * 4 / 3d,
            () => AcHead(doc.Branding, S(d, "title"), S(d, "period"), 14, 12, 8.5, 3, 5),
            () => Irx(), blocks, signRow);
    }

    // The fixed-asset register: an 11-column table of code, asset, category
    // and location, purchase date, cost, method, opening value, additions,
    // depreciation, disposals and closing value, closed by a navy-ruled totals
    // row, a legend and the signature row. A disposed asset carries its
    // disposal line under its name; blank additions or disposals print a dash.
    static void FixedAssetRegister(FixedDocument fixedDoc, FrozenDocument doc)
    {
        var d = doc.Data;
        // Of the eleven columns, only the asset name column is 0, so it alone takes the remaining
        // width.
        var cols = new[] { 16d, 0d, 38d, 24d, 20d, 15d, 25d, 20d, 24d, 27d, 25d };
        // Body cells get 1.5 mm of side padding and 1.1 mm top and bottom, a little tighter than
        // the header row's 1.2 mm.
        var pad = new Thickness(1.5 * Dip, 1.1 * Dip, 1.5 * Dip, 1.1 * Dip);
        var rows = new List<FrameworkElement>();
        foreach (var r in Arr(d, "rows"))
        {
            var name = new StackPanel();
            name.Children.Add(RegisterCell(S(r, "name")));
            // The disposal line is added under the name only when disposal is a JSON object.
            var dis = Obj(r, "disposal");
            if (dis.ValueKind == JsonValueKind.Object)
                name.Children.Add(X(S(dis, "line"), 7.5, AcOff));

            // Only additions and disposals get the dash; cost, opening, depreciation and closing
            // always go through Mf, even when blank.
            string Dash(string v) => v.Length > 0 ? Mf(v) : "—";
            // Each body row has a solid 1 px AcRule underline and no rule above.
            rows.Add(AcRow(cols,
            [
                (RegisterCell(S(r, "code"), false, false, true), 1), (name, 1),
                (RegisterCell(S(r, "category_line")), 1), (RegisterCell(S(r, "bought"), false, false, true), 1),
                (RegisterCell(Mf(S(r, "cost")), true), 1), (RegisterCell(S(r, "rate_label"), false, false, true), 1),
                (RegisterCell(Mf(S(r, "opening")), true), 1), (RegisterCell(Dash(S(r, "additions")), true), 1),
                (RegisterCell(Mf(S(r, "depreciation")), true), 1), (RegisterCell(Dash(S(r, "disposed")), true), 1),
                (RegisterCell(Mf(S(r, "closing")), true), 1),
            ], pad, AcRule, 1, false, null, 0));
        }
        var tot = Obj(d, "totals");
        var foot = new StackPanel();
        // The Total cell spans six columns, code through method, which leaves five value cells: 6
        // + 5 = 11. A navy 2 px rule sits above the row.
        foot.Children.Add(AcRow(cols,
        [
            (RegisterCell("Total", false, true), 6), (RegisterCell(Mf(S(tot, "opening")), true, true), 1),
            (RegisterCell(Mf(S(tot, "additions")), true, true), 1), (RegisterCell(Mf(S(tot, "depreciation")), true, true), 1),
            (RegisterCell(Mf(S(tot, "disposed")), true, true), 1), (RegisterCell(Mf(S(tot, "closing")), true, true), 1),
        ], pad, null, 0, false, AcNavy, 2));
        var legend = X(S(d, "legend"), 8.0, AcMuted);
        legend.Margin = new Thickness(0, 3 * Dip, 0, 0);
        foot.Children.Add(legend);
        foot.Children.Add(SignRow(Arr(d, "signatures").Select(x => x.GetString() ?? "").ToList(),
            60, 12, 8));

        // The register header uses smaller sizes and sets titleTop, and its column header row has
        // a navy rule under it.
        AcFlow(fixedDoc, true, 10d,
            () => AcHead(doc.Branding, S(d, "title"), S(d, "period"), 13, 9, 8, 2.5, 4, true),
            () => AcRow(cols,
            [
                (RegisterHeadCell("Code"), 1), (RegisterHeadCell("Asset"), 1), (RegisterHeadCell("Category · location"), 1),
                (RegisterHeadCell("Bought"), 1), (RegisterHeadCell("Cost", true), 1), (RegisterHeadCell("Method"), 1),
                (RegisterHeadCell("Opening value", true), 1), (RegisterHeadCell("Additions", true), 1),
                (RegisterHeadCell("Depreciation", true), 1), (RegisterHeadCell("Disposed (book)", true), 1),
                (RegisterHeadCell("Closing value", true), 1),
            ], new Thickness(1.5 * Dip, 1.2 * Dip, 1.5 * Dip, 1.2 * Dip), AcNavy, 1, false, null, 0),
            rows, foot);
    }

    // School name and campus line on the left, title and subtitle on the
    // right, over a navy rule.
    static FrameworkElement AcHead(JsonElement branding, string title, string sub, double h1, double titlePt,
        double mutedPt, double padMm, double marginMm, bool titleTop = false)
    {
        // With titleTop both stacks align to the top; otherwise to the bottom, so lines of unequal
        // height rest on the rule.
        var left = new StackPanel { VerticalAlignment = titleTop ? VerticalAlignment.Top : VerticalAlignment.Bottom };
        left.Children.Add(X(S(branding, "school_name"), h1, AcInk, FontWeights.Bold));
        left.Children.Add(X(CampusLine(branding), mutedPt, AcMuted));
        var right = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = titleTop ? VerticalAlignment.Top : VerticalAlignment.Bottom,
        };
        right.Children.Add(X(title, titlePt, AcInk, FontWeights.Bold, TextAlignment.Right));
        right.Children.Add(X(sub, mutedPt, AcMuted, null, TextAlignment.Right));
        // The 2 px navy bottom border is the rule. padMm separates the text from the rule, and
        // marginMm separates the rule from what follows.
        return new Border
        {
            BorderBrush = AcNavy,
            BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 0, 0, padMm * Dip),
            Margin = new Thickness(0, 0, 0, marginMm * Dip),
            Child = Spread(left, right, 0),
        };
    }

    /// <summary>
    /// Header cells are uppercased and set in muted 7.5-point semibold; right is used for numeric
    /// columns.
    /// </summary>
    static TextBlock AcTh(string text, bool right = false) =>
        X(text.ToUpperInvariant(), 7.5, AcMuted, FontWeights.SemiBold,
            right ? TextAlignment.Right : TextAlignment.Left);

    /// <summary>
    /// Body cells default to 9-point ink, normal or bold, with figures right-aligned.
    /// </summary>
    static TextBlock AcTd(string text, bool right = false, bool bold = false, double pt = 9) =>
        X(text, pt, AcInk, bold ? FontWeights.Bold : FontWeights.Normal,
            right ? TextAlignment.Right : TextAlignment.Left, null, !right);

    // One table row: column widths in mm (0 takes the remaining width), each
    // cell padded and spanning its count of columns, with optional rules
    // below and above.
    static Grid AcRow(double[] widthsMm, (FrameworkElement, int)[] cells, Thickness pad,
        Brush? under, double underPx, bool dotted, Brush? over, double overPx)
    {
        var row = new Grid();
        foreach (var w in widthsMm)
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w * Dip) : Star(1) });
        row.RowDefinitions.Add(new RowDefinition());
        // col advances by each cell's span, so spans 3, 1, 1, 1 start the cells at columns 0, 3, 4
        // and 5.
        var col = 0;
        foreach (var (cell, span) in cells)
        {
            // The padding goes on a wrapping Border, so the cell element keeps its own margin and
            // alignment.
            var border = new Border { Padding = pad, Child = cell };
            Grid.SetColumn(border, col);
            Grid.SetColumnSpan(border, span);
            row.Children.Add(border);
            col += span;
        }
        // Both rules span every column and are added after the cells, so they draw on top of them.
        // The under rule can be dotted, but the over rule is always solid.
        if (under != null)
            row.Children.Add(Rule(0, widthsMm.Length, under, underPx, dotted, VerticalAlignment.Bottom));
        if (over != null)
            row.Children.Add(Rule(0, widthsMm.Length, over, overPx, false, VerticalAlignment.Top));
        return row;
    }
}
