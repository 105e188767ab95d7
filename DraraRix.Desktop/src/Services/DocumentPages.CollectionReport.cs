/*
 * Builds the pages of a collection report from the frozen document's JSON payload. Meta, totals,
 * per-method and per-fee-head tables, optional entries and metric definitions are each turned into
 * WPF elements and appended in reading order to one list. Flow then cuts that list into
 * page-height blocks, repeating the entries heading on pages that entry rows continue onto. Each
 * block is placed on a new page with a footer. The local row builders read the shared `body` font
 * size, which drops to 8.5 only while entry rows are built.
 */
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Client;

namespace DraraRix.Desktop.Services;

public static partial class DocumentPages
{
    private static void CollectionReportPages(FixedDocument fixedDoc, FrozenDocument doc)
    {
        var data = doc.Data;
        var rep = data.GetProperty("report");
        var meta = rep.GetProperty("meta");
        var period = meta.GetProperty("period");
        var totals = rep.GetProperty("totals");

        // Content width, used both for the flowed blocks and for each footer so the two line up.
        const double width = 186 * Dip; // 702.99
        var all = new List<FrameworkElement>();
        // Captured by RpRow, so changing it alters the size of every body row built afterwards.
        double body = 9.5;
        (string, bool)[] entryHeads = [("Receipt", false), ("Posted", false), ("Student", false), ("Method", false), ("Entry", false), ("Cashier", false), ("Rs", true)];
        // Must keep the same widths as eCols in the entries section, because continuation pages
        // take their heading from these columns and would otherwise misalign with the entry rows.
        GridLength[] entryCols = [Star(1.2), Star(1.75), Star(1.75), Star(1.05), Star(1.3), Star(1.05), Star(1.0)];
        // A report table row at the current body size; heading rows in small capitals over an ink rule.
        Grid RpRow(GridLength[] cols, (string Text, bool Right)[] cells, bool header = false, bool bold = false)
        {
            var g = new Grid();
            foreach (var c in cols) g.ColumnDefinitions.Add(new ColumnDefinition { Width = c });
            for (var i = 0; i < cells.Length; i++)
            {
                var (text, right) = cells[i];
                // Heading cells are forced to upper case at a fixed size of 7, while body cells
                // follow the current `body` size and the bold flag.
                var t = header
                    ? X(text.ToUpperInvariant(), 7, RpLabel, FontWeights.Bold, right ? TextAlignment.Right : TextAlignment.Left, null, true)
                    : X(text, body, RpHeadLine, bold ? FontWeights.Bold : FontWeights.Normal, right ? TextAlignment.Right : TextAlignment.Left, null, true);
                var cell = new Border { Padding = new Thickness(Dip, 1.2 * Dip, Dip, 1.2 * Dip), Child = t };
                Grid.SetColumn(cell, i);
                g.Children.Add(cell);
            }
            // One rule spans every column at the row's bottom edge: 1.2 thick in the heading
            // colour for heading rows, 0.8 in the row-line colour otherwise.
            g.Children.Add(Rule(0, cols.Length, header ? RpHeadLine : RpRowLine, header ? 1.2 : 0.8, false, VerticalAlignment.Bottom));
            return g;
        }
        // A meta line in the report's heading block.
        void ItemsSheetCell(Grid g, string text, int row, int col)
        {
            while (g.RowDefinitions.Count <= row) g.RowDefinitions.Add(new RowDefinition());
            // Column 0 is left-aligned and any other column right-aligned, so each meta row reads
            // as a left label against a right-hand value.
            var t = X(text, 8, RpMeta, null, col == 0 ? TextAlignment.Left : TextAlignment.Right, null, true);
            Grid.SetRow(t, row);
            Grid.SetColumn(t, col);
            g.Children.Add(t);
        }
        Grid EntryHeaderGrid(GridLength[] cols) => RpRow(cols, entryHeads, header: true);
        // The entries heading again at the top of a page the entries run on to.
        FrameworkElement ItemsSheetHeaderGrid(double w) => new Border { Width = w, Child = EntryHeaderGrid(entryCols) };

        // ----- report header ----------------------------------------------
        all.Add(new Border
        {
            Margin = new Thickness(0, 0, 0, Dip),
            Child = X($"{S(meta, "title")} · {S(period, "label")}", 15, RpNavy, FontWeights.Bold, TextAlignment.Left, null, true),
        });
        // Added only when filters is a non-empty object, e.g. {"campus":"North"} gives " ·
        // filters: campus=North"; a missing, non-object or empty filters value adds nothing.
        string filtersTag = meta.TryGetProperty("filters", out var fl)
            && fl.ValueKind == JsonValueKind.Object && fl.EnumerateObject().Any()
            ? " · filters: " + string.Join(", ", fl.EnumerateObject().Select(p => $"{p.Name}={p.Value}")) : "";
        // One clause per freshness item, joined by spaces: a data_current_as_of of "now" reads
        // "live from the <source>", anything else reads "data current as of <value>".
        var freshness = string.Join(" ", Arr(meta, "freshness").Select(f =>
            $"{S(f, "campus")}: " + (S(f, "data_current_as_of") == "now" ? $"live from the {S(f, "source")}" : $"data current as of {S(f, "data_current_as_of")}")));

        FrameworkElement H2(string text)
        {
            var t = X(text, 10.5, RpNavy, FontWeights.Bold, TextAlignment.Left, null, true);
            t.Margin = new Thickness(0, 6 * Dip, 0, 2 * Dip);
            return t;
        }

        var metaGrid = new Grid();
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition());
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ItemsSheetCell(metaGrid, $"{S(doc.Data, "school")} · {S(meta, "scope")} · amounts in {S(meta, "units")}{filtersTag}", 0, 0);
        ItemsSheetCell(metaGrid, $"Generated {S(meta, "generated_at")}", 0, 1);
        ItemsSheetCell(metaGrid, freshness, 1, 0);
        ItemsSheetCell(metaGrid, $"{S(period, "from")} – {S(period, "to")}", 1, 1);
        all.Add(new Border { BorderBrush = RpNavy, BorderThickness = new Thickness(0, 0, 0, 1.6), Padding = new Thickness(0, 0, 0, 3 * Dip), Child = metaGrid });

        // ----- totals strip (net is the visually dominant figure) ---------
        var strip = new Grid();
        // Em marks the net figure, which is drawn white on a navy cell with rounded right corners
        // so it dominates the strip.
        var stripDefs = new (string Label, string Value, bool Em)[]
        {
            ("Gross collection", RpMoney(totals, "gross"), false),
            ("Refunds", RpMoney(totals, "refunds"), false),
            ("Approved reversals", RpMoney(totals, "reversals"), false),
            ("Net collection", RpMoney(totals, "net"), true),
        };
        for (int i = 0; i < stripDefs.Length; i++)
        {
            strip.ColumnDefinitions.Add(new ColumnDefinition());
            var (label, value, net) = stripDefs[i];
            var stack = new StackPanel();
            stack.Children.Add(X(label.ToUpperInvariant(), 7, net ? RpNetLabel : RpLabel, null, TextAlignment.Left, null, true));
            stack.Children.Add(X(value, 14, net ? Brushes.White : RpNavy, FontWeights.Bold, TextAlignment.Left, null, true));
            // Only cells after the first get a left border, giving dividers between figures
            // without doubling the outer border drawn around the whole strip.
            var cell = new Border
            {
                Background = net ? RpNavy : Brushes.Transparent,
                Padding = new Thickness(4 * Dip, 3 * Dip, 4 * Dip, 3 * Dip),
                BorderBrush = RpCellLine,
                BorderThickness = new Thickness(i == 0 ? 0 : 1, 0, 0, 0),
                CornerRadius = net ? new CornerRadius(0, 2 * Dip, 2 * Dip, 0) : new CornerRadius(0),
                Child = stack
            };
            Grid.SetColumn(cell, i);
            strip.Children.Add(cell);
        }
        all.Add(new Border { BorderBrush = RpCellLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2 * Dip), Margin = new Thickness(0, 4 * Dip, 0, 0), Child = strip });
        var note = X($"{S(totals, "receipts")} receipts. Refundable deposits included: {RpMoney(totals, "deposits_received")} (a liability, not income) · fee income net of deposits {RpMoney(totals, "income_net")}.", 8, RpMeta, null, TextAlignment.Left, null, true);
        note.Margin = new Thickness(0, 3 * Dip, 0, 0);
        all.Add(note);

        // ----- by method --------------------------------------------------
        var thPad = new Thickness(Dip, 1.4 * Dip, Dip, 1.4 * Dip);
        all.Add(H2("By payment method"));
        var mCols = new[] { Star(2.0), Star(1.0), Star(1.2), Star(1.2), Star(1.2) };
        all.Add(RpRow(mCols, new[]
        {
            ("Method", false), ("Receipts", true), ("Gross", true), ("Returned", true), ("Net", true),
        }, header: true));
        var methods = Arr(rep, "by_method").ToList();
        // With no method rows, a single full-width row states that nothing was collected; the
        // heading and Total rows are still emitted around it.
        if (methods.Count == 0)
            all.Add(RpRow(new[] { Star(1.0) }, new[] { ("No receipts were posted in this period (Rs 0 collected).", false) }));
        foreach (var mth in methods)
        {
            // A zero return shows a dash; otherwise the amount gets a minus sign, e.g. returned
            // 1500 shows as "−" followed by the formatted 1500.
            var returned = Dec(S(mth, "returned"));
            all.Add(RpRow(mCols, new[]
            {
                (S(mth, "label"), false), (S(mth, "receipts"), true), (RpMoney(mth, "gross"), true),
                (returned == 0 ? "—" : "−" + Pkr.Format(returned), true), (RpMoney(mth, "net"), true),
            }));
        }
        // The Total row's returned figure is refunds plus reversals taken from totals, not summed
        // from the method rows above, e.g. refunds 2000 and reversals 500 show as minus 2500.
        all.Add(RpRow(mCols, new[]
        {
            ("Total", false), (S(totals, "receipts"), true), (RpMoney(totals, "gross"), true),
            ("−" + Pkr.Format(Dec(S(totals, "refunds")) + Dec(S(totals, "reversals"))), true), (RpMoney(totals, "net"), true),
        }, bold: true));

        // ----- by fee head ------------------------------------------------
        all.Add(H2("By fee head"));
        var hCols = new[] { Star(2.4), Star(1.4), Star(1.2) };
        all.Add(RpRow(hCols, new[] { ("Fee head", false), ("Type", false), ("Net", true) }, header: true));
        // Fee heads whose amount parses to zero are left out of the table.
        foreach (var h in Arr(rep, "by_head").Where(h => Dec(S(h, "amount")) != 0))
        {
            var kind = S(h, "kind");
            // "refundable_deposit" is relabelled as a liability, an empty kind stays blank, and
            // any other kind only has its first letter capitalised, e.g. "tuition" becomes
            // "Tuition" with the rest unchanged.
            var kindLabel = kind == "refundable_deposit" ? "Deposit (liability)" : kind.Length == 0 ? "" : char.ToUpperInvariant(kind[0]) + kind[1..];
            all.Add(RpRow(hCols, new[] { (S(h, "head"), false), (kindLabel, false), (RpMoney(h, "amount"), true) }));
        }

        // ----- entries ----------------------------------------------------
        if (data.TryGetProperty("entries", out var entries) && entries.ValueKind == JsonValueKind.Array)
        {
            all.Add(H2("Entries"));
            var eCols = new[] { Star(1.2), Star(1.75), Star(1.75), Star(1.05), Star(1.3), Star(1.05), Star(1.0) };
            var hdr = EntryHeaderGrid(eCols);
            hdr.Tag = "entries-head";
            all.Add(hdr);
            // Entry rows use the smaller 8.5 size; it is set back to 9.5 after the net row.
            body = 8.5;
            foreach (var e in entries.EnumerateArray())
            {
                // The kind column appends " of " plus the original receipt when one is present, so
                // a row referring to an earlier receipt names it.
                var row = RpRow(eCols, new[]
                {
                    (S(e, "receipt_no"), false), (S(e, "posted_at"), false), (S(e, "student"), false),
                    (S(e, "method_label"), false), (S(e, "kind") + (S(e, "original_receipt") is { Length: > 0 } o ? " of " + o : ""), false),
                    (S(e, "cashier"), false), (RpMoney(e, "signed_amount"), true),
                });
                // This tag is what the Flow predicate matches, letting it recognise entry rows
                // that continue onto a new page and need the repeated heading.
                row.Tag = "entry";
                all.Add(row);
            }
            // The 8.1 star width equals the sum of the first six entry columns
            // (1.2+1.75+1.75+1.05+1.3+1.05), so the net amount sits exactly under the Rs column.
            var totalsRow = RpRow(new[] { Star(8.1), Star(1.0) }, new[] { ("Net of all entries", false), (RpMoney(totals, "net"), true) }, bold: true);
            all.Add(totalsRow);
            body = 9.5;
        }

        // ----- definitions ------------------------------------------------
        all.Add(H2("Definitions"));
        // The Definitions heading is added even when metrics is absent or not an object, in which
        // case it stands without paragraphs.
        if (rep.TryGetProperty("metrics", out var metrics) && metrics.ValueKind == JsonValueKind.Object)
            foreach (var m in metrics.EnumerateObject().Select(p => p.Value))
            {
                var para = new TextBlock { FontFamily = Sans, FontSize = 10, Foreground = RpMeta, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 1.5 * Dip) };
                para.Inlines.Add(new Run(S(m, "name")) { FontWeight = FontWeights.Bold, Foreground = RpHeadLine });
                // Each definition is one wrapped paragraph: the bold metric name, then its
                // definition, formula and date basis in one run.
                para.Inlines.Add(new Run($" — {S(m, "definition")} Formula: {S(m, "formula")}. Date basis: {S(m, "date_basis")}"));
                all.Add(para);
            }

        var hdrLine = $"DraraRix · {S(data, "school")}";
        var ftrLine = $"{S(meta, "title")} · {S(period, "label")}";
        double totalH = 994.0157480314962;
        // The factory is called per continuation page, so each page gets a fresh heading element
        // instead of sharing one element between pages.
        var pages = Flow(all, width, totalH, b => b.Tag as string == "entry", () => ItemsSheetHeaderGrid(width));
        foreach (var p in pages)
        {
            var page = NewPage(fixedDoc, false);
            // Set on the flowed block so text inside it inherits the sans family.
            TextElement.SetFontFamily(p, Sans);
            // Content and footer use the same left offset of 12 Dip; the footer sits at 283 Dip
            // from the top.
            Place(page, p, 12 * Dip, 14 * Dip);
            var footer = new DockPanel { Width = width };
            // The title is docked right and added first, so the school line added after it fills
            // the remaining left side of the footer.
            var right = X(ftrLine, 7, RpFoot, null, TextAlignment.Left, null, false);
            DockPanel.SetDock(right, Dock.Right);
            footer.Children.Add(right);
            footer.Children.Add(X(hdrLine, 7, RpFoot, null, TextAlignment.Left, null, false));
            Place(page, footer, 12 * Dip, 283 * Dip);
        }
    }
}
