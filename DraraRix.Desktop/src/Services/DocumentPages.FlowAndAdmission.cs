using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DraraRix.Client;
using DraraRix.Documents;

namespace DraraRix.Desktop.Services;

/// <summary>The schools' printed documents, built as fixed pages.</summary>
public static partial class DocumentPages
{
    /// <summary>pagination — blocks flow page to page; the tail joins the last page when it fits, else takes a page of its own.</summary>
    static void AcFlow(FixedDocument fixedDoc, bool landscape, double marginMm,
                       System.Func<FrameworkElement> head, Func<FrameworkElement>? heading,
                       IReadOnlyList<FrameworkElement> blocks, FrameworkElement tail)
    {
        // These are A4 sizes in millimetres, less the margins. A 10 mm portrait margin leaves 190
        // × 277.
        double pw = (landscape ? 297 : 210) - 2 * marginMm, ph = (landscape ? 210 : 297) - 2 * marginMm;
        double W = pw * Dip, cap = ph * Dip;
        int i = 0;
        bool first = true;
        FixedPage page;
        StackPanel column;
        for (;;)                                             // full pages
        {
            page = NewPage(fixedDoc, landscape);
            column = new StackPanel { Width = W };
            // The head goes on the first page only. The heading repeats on every page.
            if (first) column.Children.Add(head());
            if (heading != null) column.Children.Add(heading());
            for (int n = 0; i < blocks.Count; i++, n++)
            {
                column.Children.Add(blocks[i]);
                // The n > 0 test always keeps the first block on a page, even when it alone
                // overflows. Without it an oversized block would never be placed and the loop
                // would never end.
                if (n > 0 && MeasureHeight(column, W) > cap) { column.Children.Remove(blocks[i]); break; }
            }
            // Leaving here skips Place, so the last page's column stays open for the tail.
            if (i >= blocks.Count) break;
            Place(page, column, marginMm * Dip, marginMm * Dip);
            first = false;
        }
        // The tail is measured on its own and added to the column height. It joins only when the
        // sum stays within the page height.
        if (MeasureHeight(column, W) + MeasureHeight(tail, W) <= cap)   // the tail rides beside the rows it closes
        { column.Children.Add(tail); Place(page, column, marginMm * Dip, marginMm * Dip); return; }
        Place(page, column, marginMm * Dip, marginMm * Dip);
        var last = new StackPanel { Width = W };
        last.Children.Add(tail);
        Place(NewPage(fixedDoc, landscape), last, marginMm * Dip, marginMm * Dip);
    }

    /// <summary>Amounts as <see cref="Mf"/>; empty text and zero amounts leave the cell blank.</summary>
    static string MfOrBlank(string v)
        => v.Length > 0 && decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d == 0
            ? "" : Mf(v);

    /// <summary>Groups thousands; whole amounts drop the decimals; text that is not a number passes through.</summary>
    static string Mf(string v)
    {
        if (!decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return v;
        var abs = Math.Abs(d);
        // Negative amounts use the Unicode minus sign, not a hyphen. "-1234.5" gives "−1,234.50"
        // and "1000.00" gives "1,000".
        return (d < 0 ? "−" : "") + (abs % 1m == 0 ? abs.ToString("#,0", CultureInfo.InvariantCulture)
                                                        : abs.ToString("#,0.00", CultureInfo.InvariantCulture));
    }
    static FixedDocument AdmissionDocument(FrozenDocument doc, IReadOnlyCollection<string>? copies)
    {
        var fixedDoc = new FixedDocument();
        var plan = PageLayout.Plan("admission_form", doc.Layout);
        var panes = ((JsonElement)doc.Layout.GetProperty("copies")).EnumerateArray()
            .Where(c => copies == null || copies.Contains(S(c, "key"))).ToList();
        // Each builder is deferred, so a copy is only built when the composer invokes it.
        var builders = panes.Select(c => (Func<FrameworkElement>)(
            () => AdmissionCopy(doc, S(c, "label"), S(c, "label_ur"), S(c, "key"),
                                plan.BoxW * Dip, plan.BoxH * Dip))).ToList();
        SheetComposer.Compose(fixedDoc, plan, builders);
        return fixedDoc;
    }

    /// <summary>Admission Form visibility — whether the layout shows the given switch.</summary>
    static bool AdmissionShows(FrozenDocument doc, string flag) => PageLayout.Shows(doc.Layout, flag);
}
