/*
 * Builds WPF fixed-page documents from frozen JSON data: a family fee statement, and salary slips
 * together with a routing step for other staff documents. The fee statement stacks its letterhead,
 * family block, ledger, summary, footnote and signatures into one list of elements. Flow then
 * splits that list into page-sized pieces, and each piece is placed on a new page. Payslips either
 * go through SheetComposer with a page plan taken from the first document's layout, or, for legacy
 * layouts, are paired two to a page. Each slip is a bordered DockPanel whose docking order decides
 * which part stretches.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Xps.Packaging;
using DraraRix.Client;
using DraraRix.Documents;

namespace DraraRix.Desktop.Services;

public static partial class DocumentPages
{
    /// <summary>
    /// The local helpers and every block below share the flow list, so the order of the Add calls
    /// is the order of the content on the page.
    /// </summary>
    private static void FeeStatementPages(FixedDocument fixedDoc, FrozenDocument doc)
    {
        // Formats a date in long form for headings, such as the period range. Text that fails to
        // parse under En is returned unchanged rather than dropped.
        string Long(string ymd) => DateOnly.TryParse(ymd, En, out var d) ? d.ToString("d MMM yyyy", En) : ymd;
        // Ledger rows use the numeric day/month/year form. As with Long, unparseable text passes
        // through as it is.
        string Short(string ymd) => DateOnly.TryParse(ymd, En, out var d) ? d.ToString("dd/MM/yyyy", En) : ymd;
        string Plain(string sv) => Rs(sv);
        // When Dec reads the value as below zero, the negated amount goes to Rs with " Cr"
        // appended. For example, a Dec result of -1500 gives Rs("1500") + " Cr". Any other value
        // goes to Rs unchanged.
        string Bal(string to) => Dec(to) < 0 ? Rs((-Dec(to)).ToString(En)) + " Cr" : Rs(to);
        var data = doc.Data;
        var brandj = doc.Branding;
        // This width is also passed to Flow below as the width of each page, with 273 * Dip as the
        // height.
        const double usable = 186 * Dip;         // A4 width less 12 mm margins
        var flow = new List<FrameworkElement>();

        var members = Arr(data, "students").ToList();
        // Decides whether the first student row is labelled "Student" or "Children".
        bool single = members.Count == 1;

        #region Letterhead — school (left) , fee-card title (right)

        var headGrid = new Grid();
        headGrid.ColumnDefinitions.Add(new ColumnDefinition());
        headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var leftCol = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        leftCol.Children.Add(X(S(brandj, "school_name"), 14, FsInk, FontWeights.Bold));
        // The campus address and its separator are appended only when an address exists, so a
        // missing address leaves no trailing " · ".
        leftCol.Children.Add(X(S(brandj, "campus_name") + (string.IsNullOrEmpty(S(brandj, "campus_address")) ? "" : " · " + S(brandj, "campus_address")), 8.5, FsMuted));
        headGrid.Children.Add(leftCol);

        var rightCol = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        rightCol.Children.Add(X(S(data, "heading"), 12, FsInk, FontWeights.Bold, TextAlignment.Right, null, false));
        rightCol.Children.Add(X(Long(S(data, "from")) + " – " + Long(S(data, "to")), 8.5, FsMuted, null, TextAlignment.Right));
        Grid.SetColumn(rightCol, 1);
        headGrid.Children.Add(rightCol);

        flow.Add(new Border
        {
            BorderBrush = RpNavy, BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 0, 0, 3 * Dip), Margin = new Thickness(0, 0, 0, 5 * Dip),
            Child = headGrid,
        });
        #endregion

        // ── Family and students
        var kids = new Grid();
        kids.Margin = new Thickness(0, 0, 0, 4 * Dip);
        kids.HorizontalAlignment = HorizontalAlignment.Left;
        kids.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kids.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A label and its values as one line of the family block: bold parts in ink, the rest muted.
        void Chip(string label, params (string Text, bool Bold)[] parts)
        {
            // The row index is read before the row is added, so each call appends exactly one new
            // row below the ones already there.
            var r = kids.RowDefinitions.Count;
            kids.RowDefinitions.Add(new RowDefinition());
            var l = X(label.ToUpperInvariant(), 7.5, FsMuted, FontWeights.Bold, TextAlignment.Left, null, false);
            l.Margin = new Thickness(0, 0, 3 * Dip, Dip);
            var t = new TextBlock { FontFamily = Sans, FontSize = 9.5 * Pt, Foreground = FsInk, TextWrapping = TextWrapping.Wrap };
            foreach (var (text, bold) in parts)
                t.Inlines.Add(new Run(text) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = bold ? FsInk : FsMuted });
            Grid.SetRow(l, r);
            Grid.SetRow(t, r);
            Grid.SetColumn(t, 1);
            kids.Children.Add(l);
            kids.Children.Add(t);
        }
        if (data.TryGetProperty("family", out var fam) && fam.ValueKind == System.Text.Json.JsonValueKind.Object)
            Chip("Family", (S(fam, "code"), true), (S(fam, "name") is { Length: > 0 } fn ? " · " + fn : "", false));
        // The father's name is taken from the first student only, on the basis that all listed
        // students share it.
        if (members.Count > 0 && S(members[0], "father_name") is { Length: > 0 } fathr)
            Chip("Father", (fathr, false));
        for (int i = 0; i < members.Count; i++)
        {
            var st = members[i];
            var cls = S(st, "class");
            // Falls back to the status with its first letter capitalised when the class is blank,
            // so "left" becomes "Left". When both are empty, the class part is empty.
            var cl = string.IsNullOrEmpty(cls) ? (S(st, "status").Length > 0 ? char.ToUpperInvariant(S(st, "status")[0]) + S(st, "status")[1..] : "") : cls;
            // Only the first row carries a label. Later rows get an empty label, so every name
            // lines up under one "Children" heading.
            Chip(i == 0 ? (single ? "Student" : "Children") : "",
                (S(st, "full_name"), true),
                (" · " + cl + (S(st, "roll_no") is { Length: > 0 } roll ? " · Roll " + roll : "") + " · " + S(st, "admission_no"), false));
        }
        flow.Add(kids);

        #region Ledger

        // The columns are date, description, reference, charged, paid and balance. The fixed
        // widths add up to 108.5 Dip, and the Star column takes whatever is left of the row.
        var cols = new[]
        {
            new GridLength(21 * Dip), Star(1), new GridLength(27.5 * Dip),
            new GridLength(19 * Dip), new GridLength(19 * Dip), new GridLength(22 * Dip),
        };
        var thPad = new Thickness(1.5 * Dip);
        Thickness cellPad = new Thickness(1.5 * Dip, 1.3 * Dip, 1.5 * Dip, 1.3 * Dip);
        // A ledger cell: amounts right-aligned, dates and references kept on one line.
        FrameworkElement Cell(string text, bool right = false, Brush? color = null, bool wrap = true, bool bold = false) =>
            X(text, 9, color ?? FsInk, bold ? FontWeights.Bold : FontWeights.Normal, right ? TextAlignment.Right : TextAlignment.Left, null, wrap);
        // Passed to Flow as a factory, so a new header element can be built for later pages
        // instead of reusing the one already placed in the flow.
        FrameworkElement SheetHead() => FeeSheetHead(cols, thPad);
        flow.Add(SheetHead());

        // The opening row is dated at the start of the period and shows the brought-forward
        // balance, using the same credit formatting as each running balance.
        flow.Add(SheetRow(cols, [Cell(Short(S(data, "from")), false, null, false, false), Cell("Balance brought forward", bold: true),
               Cell(""), Cell(""), Cell(""), Cell(Bal(S(data, "opening")), true, bold: true)], cellPad, FsDots, true));

        var lines = Arr(data, "rows").ToList();
        // A placeholder row stops the ledger from showing only its header and opening line when
        // the period has no rows.
        if (lines.Count == 0)
            flow.Add(SheetRow(cols, [Cell(""), Cell("No dues or payments in this period.", false, FsMuted),
                   Cell(""), Cell(""), Cell(""), Cell("")], cellPad, FsDots, true));

        foreach (var ln in lines)
        {
            FrameworkElement label = Cell(S(ln, "text"));
            // When a row has a note, the note sits under the text in a smaller font, and the stack
            // takes the place of the single description cell.
            if (S(ln, "note") is { Length: > 0 } ln_note)
            {
                var nested = new StackPanel();
                nested.Children.Add(Cell(S(ln, "text")));
                nested.Children.Add(X(ln_note, 7.5, FsSub));
                label = nested;
            }
            var row = SheetRow(cols, [Cell(Short(S(ln, "date")), false, null, false, false), label, Cell(S(ln, "ref"), false, null, false, false),
                   Cell(S(ln, "charged") is { Length: > 0 } ch ? Plain(ch) : "", true),
                   Cell(S(ln, "paid") is { Length: > 0 } pa ? Plain(pa) : "", true, FsCredit),
                   Cell(Bal(S(ln, "balance")), true)], cellPad, FsDots, true);
            row.Tag = "line";    // Flow reads this when breaking pages
            flow.Add(row);
        }

        // Totals for the period, ruled above.
        var totalRow = SheetRow(cols, [Cell(""), Cell("Totals for the period", bold: true), Cell(""),
              Cell(Plain(S(data, "charged")), true, bold: true),
              Cell(Plain(S(data, "paid")), true, bold: true),
              Cell("")], cellPad, System.Windows.Media.Brushes.Transparent, false);
        // One rule spanning all six columns and aligned to the top draws the line above the
        // totals. It is added as an extra child of the row rather than as a border on every cell.
        var totrule = new Rectangle { Height = 1, Fill = RpNavy, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumnSpan(totrule, cols.Length);
        totalRow.Children.Add(totrule);
        flow.Add(totalRow);
        #endregion

        // ── Summary of the period.
        var sum = new Grid { Width = 85 * Dip, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 5 * Dip, 0, 0) };
        sum.ColumnDefinitions.Add(new ColumnDefinition());
        sum.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A line of the period summary; the strong line gets a rule above it.
        void Sum(string label, string value, Brush? color = null, bool strong = false, bool bold = false)
        {
            var r = sum.RowDefinitions.Count;
            sum.RowDefinitions.Add(new RowDefinition());
            var weight = bold ? FontWeights.Bold : FontWeights.Normal;
            var l = new Border { BorderBrush = RpNavy, BorderThickness = new Thickness(0, strong ? 1 : 0, 0, 0), Padding = new Thickness(0, Dip, 2 * Dip, Dip), Child = X(label, 9, color ?? FsInk, weight) };
            var v = new Border { BorderBrush = RpNavy, BorderThickness = new Thickness(0, strong ? 1 : 0, 0, 0), Padding = new Thickness(0, Dip, 0, Dip), Child = X(value, 9, color ?? FsInk, weight, TextAlignment.Right, null, false) };
            Grid.SetRow(l, r);
            Grid.SetRow(v, r);
            Grid.SetColumn(v, 1);
            sum.Children.Add(l);
            sum.Children.Add(v);
        }

        Sum("Balance brought forward", Bal(S(data, "opening")));
        Sum("Charged in the period (after concessions)", Plain(S(data, "charged")));
        // Concessions get a line only when Dec reads them as above zero.
        if (Dec(S(data, "concessions")) > 0) Sum("Concessions given", Plain(S(data, "concessions")), FsMuted);
        Sum("Paid in the period (net of refunds)", Plain(S(data, "paid")), FsCredit);
        // The sign of the closing balance selects the label, and Math.Abs keeps the amount free of
        // a minus. For example, -2000 gives "Advance held (credit) on …" with "Rs " + Rs("2000").
        var closingN = Dec(S(data, "closing"));
        Sum((closingN < 0 ? "Advance held (credit)" : "Balance due") + " on " + Long(S(data, "to")),
            "Rs " + Rs(Math.Abs(closingN).ToString(En)), null, true, bold: true);
        if (Dec(S(data, "upcoming")) > 0)
            Sum("Falling due later (not yet due)", Plain(S(data, "upcoming")), FsMuted);
        flow.Add(sum);

        // ── Footnote + signature
        var printedAt = doc.CreatedAt.ToOffset(TimeSpan.FromHours(5)).ToString("d MMM yyyy, hh:mm tt", En);
        var printNote = X(S(data, "footnote") + " Printed " + printedAt + " from DraraRix.", 7.5, FsMuted);
        printNote.Margin = new Thickness(0, 5 * Dip, 0, 0);
        flow.Add(printNote);
        // A signature entry whose GetString returns null becomes an empty caption instead of
        // throwing.
        var signs = Arr(data, "signatures").Select(x => x.GetString() ?? "").ToList();
        if (signs.Count > 0)
        {
            var sig = new Grid { Margin = new Thickness(0, 16 * Dip, 0, 0) };
            for (int si = 0; si < signs.Count; si++)
            {
                sig.ColumnDefinitions.Add(new ColumnDefinition());
                var cellt = SignSpan(signs[si], 8.5, FsMuted, FsRule, 1);
                // The first signature is left-aligned, the last right-aligned and any middle ones
                // centred. With a single signature, index 0 matches first, so it sits on the left.
                cellt.HorizontalAlignment = si == 0 ? HorizontalAlignment.Left
                    : si == signs.Count - 1 ? HorizontalAlignment.Right : HorizontalAlignment.Center;
                Grid.SetColumn(cellt, si);
                sig.Children.Add(cellt);
            }
            flow.Add(sig);
        }
        // Each piece that Flow yields becomes its own fixed page with 12 Dip margins. The sans
        // font is set on the piece so every text element inside inherits it.
        foreach (var page in Flow(flow, usable, 273 * Dip, f => f.Tag as string == "line", SheetHead))
        {
            var pageElt = NewPage(fixedDoc, false);
            TextElement.SetFontFamily(page, Sans);
            Place(pageElt, page, 12 * Dip, 12 * Dip);
        }
    }

    /// <summary>
    /// Lists the three kinds that StaffDocument handles.
    /// </summary>
    public static bool IsStaffDocument(string kind) =>
        kind == "payslip" || kind == "salary_tax_certificate" || kind == "staff_attendance";

    private static FixedDocument StaffDocument(FrozenDocument doc)
    {
        // Any kind other than the two named cases is drawn as an attendance register, so the
        // caller is expected to pass only staff kinds.
        switch (doc.Kind)
        {
            case "payslip":
                return Payslips(new[] { doc });
            case "salary_tax_certificate":
                return TaxCertificates(new[] { doc });
            default:
                var register = new FixedDocument();
                AttendanceRegister(register, doc);
                return register;
        }
    }

    public static FixedDocument Payslips(IReadOnlyList<FrozenDocument> docs)
    {
        var fd = new FixedDocument();
        // Current layouts are composed from the page plan; legacy ones pair two slips a page.
        if (docs.Count > 0 && !DraraRix.Documents.PageLayout.IsLegacy(docs[0].Layout))
        {
            SheetComposer.Compose(fd, DraraRix.Documents.PageLayout.Plan("payslip", docs[0].Layout),
                docs.Select<FrozenDocument, Func<FrameworkElement>>(d => () => Payslip(d)).ToList());
            return fd;
        }
        // Steps two documents at a time. An odd count leaves the last page with one slip; for
        // example, five slips give three pages.
        for (int i = 0; i < docs.Count; i += 2)
        {
            var page = NewPage(fd, false);
            var stack = new StackPanel { Width = 190 * Dip };
            stack.Children.Add(Payslip(docs[i]));
            if (i + 1 < docs.Count)
            {
                var half = Payslip(docs[i + 1]);
                half.Margin = new Thickness(0, 6 * Dip, 0, 0);
                stack.Children.Add(half);
            }
            Place(page, stack, 10 * Dip, 10 * Dip);
        }
        return fd;
    }

    private static FrameworkElement Payslip(FrozenDocument doc)
    {
        var d = doc.Data;
        var b = doc.Branding;
        bool legacy = DraraRix.Documents.PageLayout.IsLegacy(doc.Layout);
        // Used for optional fields such as CNIC and Note, so a blank value shows a dash instead of
        // an empty line.
        string Or(string v) => string.IsNullOrEmpty(v) ? "—" : v;
        string header = DraraRix.Documents.PageLayout.Header(doc.Layout);

        var panel = new DockPanel { LastChildFill = true };

        // Letterhead — school and campus (with the school's mark unless legacy),
        // the slip title and month on the right.
        var identity = new StackPanel();
        identity.Children.Add(X(S(b, "school_name"), 13, StInk, FontWeights.Bold));
        // Legacy slips use the local CampusLine, while current layouts let PageLayout build the
        // campus line from the layout.
        identity.Children.Add(X(legacy ? CampusLine(b) : DraraRix.Documents.PageLayout.CampusLine(b, doc.Layout), 8.5, StMuted));
        if (!legacy)
        {
            var idBlock = identity;
            idBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // The name block is moved into an outer panel, so the school mark can sit beside it,
            // or above it when the header is "centred".
            identity = new StackPanel
            {
                Orientation = header == "centred" ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal
            };
            if (header == "none")
            {
                // Hidden rather than collapsed, so the block still takes its space. MinHeight
                // keeps a minimum letterhead height even with no school mark.
                idBlock.Visibility = System.Windows.Visibility.Hidden;
                identity.MinHeight = 14 * Dip;
            }
            else
            {
                var mark = SchoolMark.Element(b, 11 * Dip);
                mark.Margin = new Thickness(0, 0, 2.5 * Dip, 0);
                mark.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                identity.Children.Add(mark);
            }
            identity.Children.Add(idBlock);
        }
        var brandCol = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        var title = S(d, "title");
        // Falls back to "Salary slip" when the data has no title.
        brandCol.Children.Add(X(title is { Length: > 0 } t ? t : "Salary slip",
            10, StInk, FontWeights.Bold, TextAlignment.Right));
        brandCol.Children.Add(X(S(d, "month_label"), 8.5, StMuted, null, TextAlignment.Right));
        var head = Spread(identity, brandCol, 0);
        var letterhead = new Border
        {
            BorderBrush = StNavy, BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 0, 0, 2 * Dip), Margin = new Thickness(0, 0, 0, 3 * Dip), Child = head,
        };
        DockPanel.SetDock(letterhead, Dock.Top);
        panel.Children.Add(letterhead);

        // Details panel
        var details = new Grid { Margin = new Thickness(0, 0, 0, 3 * Dip) };
        // Builds seven columns: four Star columns at the even indices, for fields, and three 4 Dip
        // gutters at the odd indices.
        for (int i = 0; i < 7; i++)
            details.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 1 ? new GridLength(4 * Dip) : new GridLength(1, GridUnitType.Star) });
        details.RowDefinitions.Add(new RowDefinition());
        details.RowDefinitions.Add(new RowDefinition());
        (string L, string V)[] run =
        {
            ("Name", S(d, "full_name")), ("Employee no", S(d, "employee_no")),
            ("Designation", S(d, "designation")), ("CNIC", Or(S(d, "cnic"))),
            ("Paid into", S(d, "paid_into")), ("Unpaid days", S(d, "unpaid_days")),
            ("Joined", S(d, "joined")), ("Note", Or(S(d, "note"))),
        };
        for (int i = 0; i < run.Length; i++)
        {
            // Eight fields fill two rows of four. Only the first row gets a bottom margin, to
            // separate it from the second.
            var cell = new StackPanel { Margin = new Thickness(0, 0, 0, i < 4 ? Dip : 0) };
            cell.Children.Add(X(run[i].L.ToUpperInvariant(), 7.5, StMuted, FontWeights.SemiBold));
            cell.Children.Add(X(run[i].V, 8.8, StInk));
            // Places field i at row i / 4 and column (i % 4) * 2, skipping the gutters. For
            // example, i = 5 ("Unpaid days") lands at row 1, column 2.
            Grid.SetRow(cell, i / 4);
            Grid.SetColumn(cell, (i % 4) * 2);
            details.Children.Add(cell);
        }
        DockPanel.SetDock(details, Dock.Top);
        panel.Children.Add(details);

        // Net pay banner
        var bottom = new StackPanel();
        var banner = new DockPanel();
        var netVal = X("Rs " + Rs(S(d, "net")), 11, Brushes.White, FontWeights.Bold);
        // The amount is docked right and added before the label, so the label takes the remaining
        // width on the left.
        DockPanel.SetDock(netVal, Dock.Right);
        banner.Children.Add(netVal);
        banner.Children.Add(X("Net pay", 11, Brushes.White, FontWeights.Bold));
        bottom.Children.Add(new Border { Background = StNavy, CornerRadius = new CornerRadius(3), Padding = new Thickness(4 * Dip, 2.5 * Dip, 4 * Dip, 2.5 * Dip), Margin = new Thickness(0, 3 * Dip, 0, 0), Child = banner });
        var words = X(S(d, "net_words"), 8.5, StMuted);
        words.Margin = new Thickness(0, 1.5 * Dip, 0, 0);
        // The amount in words is built every time but added only when the layout shows it.
        if (DraraRix.Documents.PageLayout.Shows(doc.Layout, "amount_in_words")) bottom.Children.Add(words);
        var _footnote = DraraRix.Documents.PageLayout.FooterText(doc.Layout);
        if (_footnote is { Length: > 0 })
        {
            var foot = X(_footnote, 8, StInk, null, TextAlignment.Center);
            foot.Margin = new Thickness(0, 2 * Dip, 0, 0);
            bottom.Children.Add(foot);
        }
        if (DraraRix.Documents.PageLayout.Shows(doc.Layout, "signatures"))
            bottom.Children.Add(SignRow(legacy
                ? Arr(d, "signatures").Select(s => s.GetString() ?? "").ToList()
                : DraraRix.Documents.PageLayout.Signatures("payslip", doc.Layout).ToList(), 45, 6, 8));
        DockPanel.SetDock(bottom, Dock.Bottom);
        // The bottom block has to be docked before the tables are added. With LastChildFill, the
        // last child, the tables, fills the space left between the top and bottom parts.
        panel.Children.Add(bottom);

        // The earnings / deductions tables side by side, filling what is left.
        var tables = new Grid();
        tables.ColumnDefinitions.Add(new ColumnDefinition());
        tables.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5 * Dip) });
        tables.ColumnDefinitions.Add(new ColumnDefinition());
        var earnTable = PayTable("Earnings", Arr(d, "earnings").ToList(), "Gross", S(d, "gross"));
        var dedTable = PayTable("Deductions", Arr(d, "deductions").ToList(), "Total deductions", S(d, "total_deductions"));
        Grid.SetColumn(dedTable, 2);
        tables.Children.Add(earnTable); tables.Children.Add(dedTable);
        panel.Children.Add(tables);

        // Legacy slips have a fixed height, so that two of them stack on one page. With NaN,
        // current layouts size to their content.
        return new Border
        {
            Height = legacy ? 128 * Dip : double.NaN,
            BorderBrush = StSign, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Background = Brushes.White,
            Padding = new Thickness(7 * Dip, 6 * Dip, 7 * Dip, 6 * Dip),
            Child = panel,
        };
    }
}
