/*
 * Builds a date sheet as fixed pages: a header from the branding, one table block per class
 * listing its papers, and an optional signature row. DateSheetPages collects these blocks into a
 * list in display order, then hands the list to Flow with a content width and height. Each panel
 * Flow yields gets a new page, the sans font and a placement offset. Which optional columns exist
 * is settled once from the layout's "show" object, so the heading row and every paper row share
 * one set of column widths. N formats an optional number for display.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Client;

namespace DraraRix.Desktop.Services;

public static partial class DocumentPages
{
    private static void DateSheetPages(FixedDocument fixedDoc, FrozenDocument doc)
    {
        var data = doc.Data;
        var branding = doc.Branding;
        var layout = doc.Layout;
        // When the layout has no "show" property this stays a default JsonElement, whose ValueKind
        // is Undefined, so Show treats every flag as on.
        var show = layout.TryGetProperty("show", out var s) ? s : default;

        // A flag is hidden only when "show" is an object, contains the flag and the flag is
        // literally false; for example {"room": false} hides Room, while a missing "room" or
        // "room": 0 still shows it.
        bool Show(string flag) =>
            show.ValueKind != JsonValueKind.Object || !show.TryGetProperty(flag, out var en)
            || en.ValueKind != JsonValueKind.False;

        const double width = 702.9921259842521;
        var blocks = new List<FrameworkElement>();

        // header -----------------------------------------------------------
        var head = new Grid { Margin = new Thickness(0, 0, 0, 18.897637795275593) };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(X(S(branding, "school_name"), 14d, SheetInk, FontWeights.Bold, TextAlignment.Left, null, true));
        var campus = S(branding, "campus_name");
        var addr = S(branding, "campus_address");
        // The address is joined with " · " only when it is non-empty; campus "North" with a null
        // address gives just "North".
        left.Children.Add(X($"{campus}{(addr != null && addr.Length > 0 ? " · " + addr : "")}", 8.5d, SheetMuted, null, TextAlignment.Left, null, true));
        head.Children.Add(left);
        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(X("Date sheet", 12d, SheetInk, FontWeights.Bold, TextAlignment.Right, null, false));
        right.Children.Add(X(S(data, "exam"), 8.5d, SheetMuted, null, TextAlignment.Right, null, true));
        Grid.SetColumn(right, 1);
        head.Children.Add(right);
        blocks.Add(new Border
        {
            BorderBrush = SheetNavy,
            BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 0, 0, 11.338582677165356),
            Margin = new Thickness(0, 0, 0, 18.897637795275593),
            Child = head,
        });

        // per-class tables -------------------------------------------------
        var heads = new List<string> { "Day", "Date", "Subject", "Time" };
        var widths = new List<GridLength>
        {
            Star(1.0), Star(1.05), Star(1.35), Star(1.5),
        };
        // Room, then Note, are appended after the four fixed columns; the paper cells below are
        // added under the same flags in the same order so each row's cell count matches these
        // widths.
        if (Show("room"))
        {
            heads.Add("Room");
            widths.Add(Star(0.85));
        }
        if (Show("note"))
        {
            heads.Add("Note");
            widths.Add(Star(0.75));
        }
        // One array is reused for the heading row and for every paper row of every class, which
        // keeps the columns aligned across the whole sheet.
        var colWidths = widths.ToArray();
        var pad = new Thickness(5.669291338582678);
        var padR = new Thickness(5.669291338582678, 4.913385826771655, 5.669291338582678, 4.913385826771655);

        foreach (var sheetClass in Arr(data, "classes"))
        {
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 26.45669291338583) };
            block.Children.Add(new Border
            {
                Background = SheetNavy,
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(9.448818897637796, 5.669291338582678, 9.448818897637796, 5.669291338582678),
                Margin = new Thickness(0, 0, 0, 7.559055118110237),
                Child = X(S(sheetClass, "class"), 11d, Brushes.White, FontWeights.Bold, TextAlignment.Left, null, true),
            });
            // Headings are upper-cased and use the looser uniform padding, unlike the data rows,
            // which use padR.
            block.Children.Add(SheetRow(colWidths, heads.Select(h => (FrameworkElement)X(h.ToUpperInvariant(), 7.5d, SheetMuted, FontWeights.Bold, TextAlignment.Left, null, false)).ToList(), pad, SheetRule, false));
            foreach (var paper in Arr(sheetClass, "papers"))
            {
                var cells = new List<FrameworkElement>
                {
                    X(S(paper, "day"), 9d, SheetInk, null, TextAlignment.Left, null, true),
                    X(S(paper, "date"), 9d, SheetInk, null, TextAlignment.Left, null, true),
                    X(S(paper, "subject"), 9d, SheetInk, FontWeights.Bold, TextAlignment.Left, null, true),
                    X(S(paper, "time"), 9d, SheetInk, null, TextAlignment.Left, null, true),
                };
                if (Show("room"))
                {
                    var room = S(paper, "room");
                    // A null or empty room prints a dash; Note has no such fallback and passes its
                    // value straight through.
                    cells.Add(X(room != null && room.Length > 0 ? room : "—", 9d, SheetInk, null, TextAlignment.Left, null, true));
                }
                if (Show("note"))
                {
                    cells.Add(X(S(paper, "note"), 9d, SheetInk, null, TextAlignment.Left, null, true));
                }
                block.Children.Add(SheetRow(colWidths, cells, padR, SheetDots, true));
            }
            blocks.Add(block);
        }

        // signatures -------------------------------------------------------
        if (Show("signatures"))
        {
            // Signature entries whose string value is null become empty labels but still take a
            // column.
            var sigs = Arr(data, "signatures").Select(x => x.GetString() ?? "").ToList();
            var grid = new Grid { Margin = new Thickness(0, 60.472440944881896, 0, 0) };
            for (var i = 0; i < sigs.Count; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                var span = SignSpan(sigs[i], 8.5d, SheetMuted, SheetRule, 1);
                // The first signature is left-aligned, the last right-aligned and any others
                // centred; a lone signature has index 0 and goes left, and two signatures go left
                // and right.
                span.HorizontalAlignment = i == 0
                    ? HorizontalAlignment.Left
                    : i == sigs.Count - 1
                        ? HorizontalAlignment.Right
                        : HorizontalAlignment.Center;
                Grid.SetColumn(span, i);
                grid.Children.Add(span);
            }
            blocks.Add(grid);
        }

        // Flow splits the blocks to fit the given width and height; each panel it returns becomes
        // one page, with the font set so its text inherits Sans.
        foreach (StackPanel block in Flow(blocks, width, 1031.8110236220473, null, null))
        {
            var page = NewPage(fixedDoc, false);
            TextElement.SetFontFamily(block, Sans);
            Place(page, block, 45.35433070866142, 45.35433070866142);
        }
    }

    /// <summary>
    /// A null value renders as a dash; otherwise the number goes through Trim2.
    /// </summary>
    private static string N(double? v) => v is { } x ? Trim2(x) : "—";
}
