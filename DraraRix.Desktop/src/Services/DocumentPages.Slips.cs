/*
 * Builds the WPF element tree for a roll number slip from a frozen document's data and branding
 * JSON, and provides a pagination routine for other sheets. Slip docks the signature row, footer
 * and rules to the bottom of a DockPanel. The remaining space holds a stack with the header, the
 * student block and photo, and a date-sheet table whose rows come from SheetRow. The layout's
 * legacy flag picks the signature source, the header style and whether the card has a fixed
 * height. Flow splits already-built blocks into fixed-height pages by measuring each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Documents;
using FrozenDocument = DraraRix.Client.FrozenDocument;

namespace DraraRix.Desktop.Services;
#nullable enable

public static partial class DocumentPages
{
    private static System.Windows.FrameworkElement Slip(FrozenDocument doc)
    {
        var d = doc.Data;
        var b = doc.Branding;
        // Legacy mode takes signatures from the data, shows names without a logo lockup, joins the
        // campus line by hand and fixes the card height; the other modes defer to PageLayout.
        var legacy = PageLayout.IsLegacy(doc.Layout);
        var page = new DockPanel { LastChildFill = true };
        var ends = new DockPanel { Margin = new Thickness(0, DraraRix.Desktop.Services.DocumentPages.Dip * 4, 0, 0) };
        // Legacy reads the data's "signatures" array and turns null strings into empty labels;
        // otherwise the labels come from the layout under the "admit_card" key.
        var signs = legacy
            ? Arr(d, "signatures").Select(x => x.GetString() ?? "").ToList()
            : PageLayout.Signatures("admit_card", doc.Layout).ToList();
        TextBlock V(string text) => X(text, 9.5, SheetInk, FontWeights.SemiBold, TextAlignment.Left, null, true);
        // An empty list from either source falls back to three default labels.
        if (signs.Count == 0) signs = ["Student", "Class teacher", "Exam controller"];
        // Collapsed removes the row from layout entirely, so the rules and footer drop down into
        // its space.
        if (!PageLayout.Shows(doc.Layout, "signatures")) ends.Visibility = System.Windows.Visibility.Collapsed;
        var row = new Grid();
        // Each signature gets an equal star column. The first is left-aligned, the last
        // right-aligned and any in between centred. With one label the i == 0 test wins, so it
        // sits left; with two they sit at the far edges.
        for (int i = 0; i < signs.Count; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var span = SignSpan(signs[i], 7.8, SheetMuted, SheetRule, 1);
            span.HorizontalAlignment = i == 0 ? HorizontalAlignment.Left
                : i == signs.Count - 1 ? HorizontalAlignment.Right : HorizontalAlignment.Center;
            Grid.SetColumn(span, i);
            row.Children.Add(span);
        }
        ends.Children.Add(row);
        // Bottom-docked children stack upward in the order they are added, so the signatures end
        // up lowest, the footer above them and the rules above the footer.
        DockPanel.SetDock(ends, Dock.Bottom);
        page.Children.Add(ends);

        // the record's own foot line
        var footer = PageLayout.FooterText(doc.Layout);
        // The footer element is only added when the layout gives non-empty text.
        if (!string.IsNullOrEmpty(footer))
        {
            var fr = X(footer, 7.6, SheetInk, null, TextAlignment.Center, null, true);
            fr.Margin = new Thickness(0, DraraRix.Desktop.Services.DocumentPages.Dip * 2, 0, 0);
            DockPanel.SetDock(fr, Dock.Bottom);
            page.Children.Add(fr);
        }

        // rules pinned to the foot, above the signature row
        var rulesBlock = X(PageLayout.Shows(doc.Layout, "rules") ? S(d, "rules") : "",
            7.6, SheetMuted, null, TextAlignment.Left, null, true);
        // BlockLineHeight forces every wrapped line to exactly 1.45 times the 7.6 font size scaled
        // by Pt, giving even spacing whatever the glyphs.
        rulesBlock.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        rulesBlock.LineHeight = 7.6 * DraraRix.Desktop.Services.DocumentPages.Pt * 1.45;
        DockPanel.SetDock(rulesBlock, Dock.Bottom);
        page.Children.Add(rulesBlock);

        // The body is added after all bottom-docked elements, so as the last child it fills the
        // remaining space because LastChildFill is set.
        var body = new StackPanel();
        page.Children.Add(body);

        // The header uses a star column for the school names or lockup and an auto column sized to
        // the badge.
        var mh = new Grid();
        mh.ColumnDefinitions.Add(new ColumnDefinition());
        mh.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var school = PageLayout.Header(doc.Layout);
        var names = new StackPanel();
        names.Children.Add(X(S(b, "school_name"), 12.5, SheetInk, FontWeights.Bold, TextAlignment.Left, null, true));
        // In legacy mode the address is appended after " · " only when it is non-empty.
        names.Children.Add(X(legacy
                ? S(b, "campus_name") + (S(b, "campus_address") is { Length: > 0 } a ? " · " + a : "")
                : PageLayout.CampusLine(b, doc.Layout),
            8, SheetMuted, null, TextAlignment.Left, null, true));
        // Header modes: legacy shows the names alone, "none" keeps a 16 Dip spacer instead of any
        // names, and any other value builds a logo-plus-names lockup.
        if (legacy)
        {
            mh.Children.Add(names);
        }
        else if (school == "none")
        {
            mh.Children.Add(new Border { MinHeight = DraraRix.Desktop.Services.DocumentPages.Dip * 16 });
        }
        else
        {
            // "centred" stacks the mark above the names with a bottom gap; any other value puts it
            // beside them with a right gap.
            var centred = school == "centred";
            var lockup = new StackPanel { Orientation = centred
                ? Orientation.Vertical : Orientation.Horizontal };
            var mark = SchoolMark.Element(b, DraraRix.Desktop.Services.DocumentPages.Dip * 11);
            mark.Margin = new Thickness(0, 0, centred ? 0 : DraraRix.Desktop.Services.DocumentPages.Dip * 2.5,
                centred ? DraraRix.Desktop.Services.DocumentPages.Dip : 0);
            mark.HorizontalAlignment = centred ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            mark.VerticalAlignment = VerticalAlignment.Center;
            lockup.Children.Add(mark);
            names.VerticalAlignment = VerticalAlignment.Center;
            lockup.Children.Add(names);
            mh.Children.Add(lockup);
        }
        var rollNo = new StackPanel();
        rollNo.Children.Add(X("ROLL NUMBER SLIP", 10, Brushes.White, FontWeights.Bold, TextAlignment.Center, null, false));
        rollNo.Children.Add(X(S(d, "exam"), 8, Brushes.White, FontWeights.Medium, TextAlignment.Center, null, false));
        // The navy badge holds the title and exam name and sits top-right in column 1.
        var badge = new Border { Background = SheetNavy, CornerRadius = new CornerRadius(2),
            Padding = new Thickness(3 * DraraRix.Desktop.Services.DocumentPages.Dip, 1.5 * DraraRix.Desktop.Services.DocumentPages.Dip, 3 * DraraRix.Desktop.Services.DocumentPages.Dip, 1.5 * DraraRix.Desktop.Services.DocumentPages.Dip),
            VerticalAlignment = VerticalAlignment.Top, Child = rollNo };
        Grid.SetColumn(badge, 1);
        mh.Children.Add(badge);

        // A 2-thick navy bottom border separates the header from the student block.
        body.Children.Add(new Border { BorderBrush = SheetNavy, BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 0, 0, 2 * DraraRix.Desktop.Services.DocumentPages.Dip), Child = mh });

        // student block + photo
        var bio = new Grid { Margin = new Thickness(0, 3 * DraraRix.Desktop.Services.DocumentPages.Dip, 0, 3 * DraraRix.Desktop.Services.DocumentPages.Dip) };
        // Columns are the details at star width, a 4 Dip gutter and a 26 Dip photo column that
        // matches the photo frame's width.
        bio.ColumnDefinitions.Add(new ColumnDefinition());
        bio.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4 * DraraRix.Desktop.Services.DocumentPages.Dip) });
        bio.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26 * DraraRix.Desktop.Services.DocumentPages.Dip) });
        var det = new StackPanel();
        det.Children.Add(X("Exam roll number", 8, SheetMuted, null, TextAlignment.Left, null, true));
        det.Children.Add(X(S(d, "roll_no"), 20, SheetInk, FontWeights.ExtraBold, TextAlignment.Left, null, true));
        var nm = new TextBlock { FontFamily = Sans, FontSize = 9.5 * DraraRix.Desktop.Services.DocumentPages.Pt,
            FontWeight = FontWeights.SemiBold, Foreground = SheetInk, TextWrapping = TextWrapping.Wrap };
        nm.Inlines.Add(new Run(S(d, "name")));
        var ur = S(d, "name_ur");
        // The Urdu name is appended in the Urdu font only when it is non-empty and the layout
        // shows Urdu names.
        if (!string.IsNullOrEmpty(ur) && PageLayout.Shows(doc.Layout, "urdu_names"))
        {
            nm.Inlines.Add(new Run(" · ") { FontWeight = FontWeights.Normal });
            nm.Inlines.Add(new Run(ur) { FontFamily = Urdu, FontWeight = FontWeights.Normal });
        }
        TightLines(nm, 9.5);
        // Label column is 28 Dip. Empty father names show a dash. The class line joins class,
        // section and an optional class roll; class "8", section "B" and class_roll "12" give "8 B
        // · class roll 12".
        var dl = DlCols(8, SheetMuted, 1, new GridLength(28 * DraraRix.Desktop.Services.DocumentPages.Dip),
            ("Name", nm),
            ("Father’s name", V(S(d, "father_name") is { Length: > 0 } f ? f : "—")),
            ("Class", V(S(d, "class") + " " + S(d, "section") +
                (S(d, "class_roll") is { Length: > 0 } cr ? " · class roll " + cr : ""))),
            ("Admission no", V(S(d, "admission_no"))));
        dl.Margin = new Thickness(0, 2 * DraraRix.Desktop.Services.DocumentPages.Dip, 0, 0);
        det.Children.Add(dl);
        bio.Children.Add(det);

        var ph = new Border
        {
            Width = 26 * DraraRix.Desktop.Services.DocumentPages.Dip, Height = 32 * DraraRix.Desktop.Services.DocumentPages.Dip,
            BorderBrush = PhotoLine, BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true,
        };
        var photo = S(d, "photo");
        FrameworkElement inner;
        // Only strings containing "base64," are decoded; a format, support or IO failure while
        // decoding shows the placeholder instead, and other exceptions propagate.
        if (!string.IsNullOrEmpty(photo) && photo.Contains("base64,"))
        {
            try { inner = new Image { Source = DataUri(photo), Stretch = Stretch.UniformToFill }; }
            catch (Exception ex) when (ex is FormatException or NotSupportedException or IOException) { inner = PastePhoto(); }
        }
        else inner = PastePhoto();
        ph.Child = inner;
        Grid.SetColumn(ph, 2);
        // The frame is built either way but only added when the layout shows the photo; its 26 Dip
        // column stays reserved even when hidden.
        if (PageLayout.Shows(doc.Layout, "photo")) bio.Children.Add(ph);
        body.Children.Add(bio);

        // Relative widths for Date, Day, Subject, Time and Room add up to 6.6 parts, so Subject
        // gets 1.8/6.6, about 27% of the width.
        GridLength[] cols = [Star(1), Star(0.7), Star(1.8), Star(1.85), Star(1.25)];
        var cellPad = new Thickness(DraraRix.Desktop.Services.DocumentPages.Dip);
        // The heading row gets a solid rule; the paper rows below use dotted ones.
        body.Children.Add(SheetRow(cols, new[] { "Date", "Day", "Subject", "Time", "Room" }
            .Select(h => X(h.ToUpperInvariant(), 7.5, SheetMuted, FontWeights.Bold, TextAlignment.Left, null, false)).ToList(),
            cellPad, SheetRule, false));
        var papers = Arr(d, "papers").ToList();
        // With no papers, a note stands in for the table body and the loop below adds nothing.
        if (papers.Count == 0)
        {
            body.Children.Add(new Grid { Children =
            {
                new Border { Padding = cellPad,
                    Child = X("The date sheet has not been set yet.", 8, SheetMuted, null, TextAlignment.Left, null, true) }
            }});
        }
        foreach (var p in papers)
        {
            body.Children.Add(SheetRow(cols,
            [
                X(S(p, "date"), 8.8, SheetInk, null, TextAlignment.Left, null, true),
                X(S(p, "day"), 8.8, SheetInk, null, TextAlignment.Left, null, true),
                X(S(p, "subject"), 8.8, SheetInk, FontWeights.Bold, TextAlignment.Left, null, true),
                X(S(p, "time"), 8.8, SheetInk, null, TextAlignment.Left, null, true),
                X(S(p, "room") is { Length: > 0 } r ? r : "—", 8.8, SheetInk, null, TextAlignment.Left, null, true),
            ], cellPad, SheetDots, dotted: true));
        }

        // In legacy mode the card is fixed at 134 Dip high; NaN lets WPF size it to its content.
        var inner2 = new Border
        {
            Background = Brushes.White, BorderBrush = SheetNavy, BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(3), Height = legacy ? 134 * DraraRix.Desktop.Services.DocumentPages.Dip : double.NaN,
            Padding = new Thickness(DraraRix.Desktop.Services.DocumentPages.Dip * 6, DraraRix.Desktop.Services.DocumentPages.Dip * 5, DraraRix.Desktop.Services.DocumentPages.Dip * 6, DraraRix.Desktop.Services.DocumentPages.Dip * 5),
        };
        inner2.Child = page;
        return inner2;
    }

    private static FrameworkElement PastePhoto() => new TextBlock { Text = "Paste photo\nhere",
        FontFamily = Sans, FontSize = 10, Foreground = SheetRule, TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// A 45 Dip wide border with only a top rule acts as the signing line, with the label centred
    /// under it. MinHeight keeps the row's height when the label is empty.
    /// </summary>
    private static FrameworkElement SignSpan(string label, double pt, Brush color, Brush rule, double ruleWidth)
    {
        var b = new Border
        {
            Width = 45 * DraraRix.Desktop.Services.DocumentPages.Dip, BorderBrush = rule,
            BorderThickness = new Thickness(0, ruleWidth, 0, 0), Padding = new Thickness(0, DraraRix.Desktop.Services.DocumentPages.Dip, 0, 0),
            Child = new TextBlock { Text = label, FontFamily = Sans, FontSize = pt * DraraRix.Desktop.Services.DocumentPages.Pt,
                Foreground = color, TextAlignment = TextAlignment.Center, MinHeight = pt * DraraRix.Desktop.Services.DocumentPages.Pt * 1.3 },
        };
        return b;
    }

    /// <summary>
    /// Builds one table row as its own grid. Cell i goes into column i, and a rule spanning every
    /// column is laid over the row's bottom edge.
    /// </summary>
    private static Grid SheetRow(GridLength[] cols, IReadOnlyList<FrameworkElement> cells, Thickness pad,
        Brush rule, bool dotted)
    {
        var grid = new Grid();
        foreach (var c in cols) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = c });
        for (int i = 0; i < cells.Count; i++)
        {
            var cell = new Border { Padding = pad, Child = cells[i] };
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        // The dotted line runs from 0 to 1 and is stretched to fill the row. Its dash pattern of 1
        // and 1.5 is in multiples of the stroke thickness.
        FrameworkElement rule2 = dotted
            ? new System.Windows.Shapes.Line { X1 = 0, X2 = 1, Stroke = rule, StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 1, 1.5 }, Stretch = Stretch.Fill,
                VerticalAlignment = VerticalAlignment.Bottom }
            : new System.Windows.Shapes.Rectangle { Height = 1, Fill = rule, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumnSpan(rule2, cols.Length);
        grid.Children.Add(rule2);
        return grid;
    }

    /// <summary>
    /// Greedy pagination. A new page starts for the first block, or when a block would overflow a
    /// page that already has children, so a block taller than the page still gets a page of its
    /// own. No blocks gives an empty list. Example with height 100 and blocks of 60, 50 and 30:
    /// page one takes 60, then 50 overflows and opens page two, and 30 fits there for a total of
    /// 80.
    /// </summary>
    private static List<StackPanel> Flow(IReadOnlyList<FrameworkElement> blocks, double width, double height,
        Func<FrameworkElement, bool>? wantsHead = null, Func<FrameworkElement>? repeat = null)
    {
        var pages = new List<StackPanel>();
        StackPanel? head = null;
        double used = 0;
        foreach (var block in blocks)
        {
            var h = MeasureHeight(block, width);
            if (head is null || used + h > height && head.Children.Count > 0)
            {
                head = new StackPanel { Width = width };
                pages.Add(head);
                used = 0;
                // From the second page on, a repeated heading is placed first when wantsHead
                // accepts the block that opened the page. Its height counts toward the page, but
                // the block is added after it without a further fit check.
                if (pages.Count > 1 && repeat is not null && wantsHead is not null && wantsHead(block))
                {
                    var r = repeat();
                    used += MeasureHeight(r, width);
                    head.Children.Add(r);
                }
            }
            head.Children.Add(block);
            used += h;
        }
        return pages;
    }
}
