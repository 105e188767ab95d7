/*
 * Builds a result card from a frozen document as WPF elements and adds it to a FixedDocument.
 * Values come from doc.Data, while doc.Layout controls which sections are shown and doc.Branding
 * supplies the school colour. A DockPanel root holds a footer docked at the bottom and a content
 * stack. The stack holds, in order, the title band, the header, the student and result block, the
 * marks table, the meta boxes, the remarks, the grade scale and any correction note. Finally the
 * layout chooses between a single fixed-size legacy page and a page plan handed to SheetComposer
 * with a factory that wraps the root.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Client;
using DraraRix.Documents;

namespace DraraRix.Desktop.Services;

public static partial class DocumentPages
{
    /// <summary>
    /// The style defaults to "standard" when the layout gives none. Here only "primary" changes the
    /// output: it hides the percentage line, and the style is also passed on to MarksTable.
    /// </summary>
    private static void ResultCard(FixedDocument fixedDoc, FrozenDocument doc)
    {
        var d = doc.Data;
        var school = SchoolColour(doc.Branding);
        string style = S(doc.Layout, "style") is { Length: > 0 } st ? st : "standard";
        bool legacy = PageLayout.IsLegacy(doc.Layout);
        double pageWidth = 174 * Dip;   // the 174mm text block

        // A legacy root is fixed at 174 by 265mm so the bottom-docked footer sits at the foot of
        // the full text block. Otherwise the panel sizes to its content.
        var root = legacy
            ? new DockPanel { Width = pageWidth, Height = 265 * Dip, LastChildFill = true }
            : new DockPanel { LastChildFill = true };

        var footer = new StackPanel();
        // The footer must be added before the content, because with LastChildFill only the last
        // child fills the space left over. Docking the footer first leaves that space to the
        // content stack.
        DockPanel.SetDock(footer, Dock.Bottom);
        var sigs = PageLayout.Signatures("result_card", doc.Layout);
        // Signatures appear only when the layout shows them and at least one label exists. This
        // also keeps the column count below at one or more.
        if (PageLayout.Shows(doc.Layout, "signatures") && sigs.Count > 0)
        {
            var sigGrid = new Grid { Margin = new Thickness(0, 18 * Dip, 0, 0) };
            // Signature lines take star columns with 6mm gutters between them, so n labels need
            // 2n-1 columns. For example, three labels give lines in columns 0, 2 and 4 and gaps in
            // columns 1 and 3.
            for (int si = 0; si < sigs.Count * 2 - 1; si++)
                sigGrid.ColumnDefinitions.Add(new ColumnDefinition
                { Width = si % 2 == 1 ? new GridLength(6 * Dip) : new GridLength(1, GridUnitType.Star) });
            int col = 0;
            foreach (string label in sigs)
            {
                var line = new Border
                {
                    BorderBrush = CssInk, BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, Dip, 0, 0),
                    Child = X(label, 7.5, CssMuted, align: TextAlignment.Center)
                };
                Grid.SetColumn(line, col);
                sigGrid.Children.Add(line);
                // Stepping by two skips the gutter column.
                col += 2;
            }
            footer.Children.Add(sigGrid);
        }
        if (PageLayout.FooterText(doc.Layout) is { Length: > 0 } ftxt)
            footer.Children.Add(X(ftxt, 7.4, CssInk, align: TextAlignment.Center));
        // The optional footer note puts the publish time and version together with the student's
        // admission number.
        if (PageLayout.Shows(doc.Layout, "footer_note"))
            footer.Children.Add(Spread(
                X("DraraRix · published " + S(d, "published_at") + " · version " + S(d, "version"), 6.6, CssFaint),
                X(S(Obj(d, "student"), "admission_no"), 6.6, CssFaint), 2));
        root.Children.Add(footer);


        var content = new StackPanel();
        root.Children.Add(content);

        // CSS .cardBand — EXAM NAME + result card · نتیجہ کارڈ on the
        // school colour bar.
        var band = new Grid { Background = school };
        band.Children.Add(X(("Result Card · " + S(d, "exam")).ToUpperInvariant(), 8.5,
            Brushes.White, FontWeights.Bold));
        band.Children.Add(UrduText("نتیجہ کارڈ", 8, Brushes.White, HorizontalAlignment.Right));
        content.Children.Add(new Border
        {
            Background = school, CornerRadius = new CornerRadius(1.5 * Dip),
            Padding = new Thickness(2.5 * Dip, 1.4 * Dip, 2.5 * Dip, 1.4 * Dip),
            Margin = new Thickness(0, 0, 0, 2.5 * Dip),
            Child = band
        });

        // CSS .cardHead.
        content.Children.Add(CardHead(doc, school));

        // CSS .studentLine: identity, then the right-aligned RESULT figure.
        var s = Obj(d, "student");
        
        // The identity list takes the star column and the result block takes the auto-width right
        // column, so a long name wraps instead of pushing the result off the page.
        var who = new Grid();
        who.ColumnDefinitions.Add(new ColumnDefinition());
        who.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var student = new TextBlock { FontFamily = Sans, FontSize = 8.3 * DocArt.Pt, FontWeight = FontWeights.SemiBold, Foreground = CssInk, TextWrapping = TextWrapping.Wrap };
        student.Inlines.Add(new Run(S(s, "name")));
        // Urdu name after a middle dot.
        if (S(s, "name_ur") is { Length: > 0 } nur)
        {
            student.Inlines.Add(new Run(" · ") { FontWeight = FontWeights.Normal });
            student.Inlines.Add(new Run(nur) { FontFamily = Urdu, FontWeight = FontWeights.Normal });
        }
        TightLines(student, 8.3);
        var sec = new TextBlock { FontFamily = Sans, FontSize = 8.3 * DocArt.Pt, FontWeight = FontWeights.SemiBold, Foreground = CssInk, TextWrapping = TextWrapping.Wrap };
        sec.Inlines.Add(new Run(S(d, "section") + " "));
        // Any medium other than "urdu", including an empty one, is shown as English medium.
        sec.Inlines.Add(new Run("(" + (S(d, "medium") == "urdu" ? "Urdu medium" : "English medium") + ")")
        { FontWeight = FontWeights.Normal, Foreground = CssMuted });
        who.Children.Add(Dl(8.3, CssMuted, 0.9,
            ("Student", student), ("Class", sec),
            ("Roll no", Dd(S(s, "roll_no") is { Length: > 0 } rn ? rn : "—", 8.3)),
            ("Admission no", Dd(S(s, "admission_no"), 8.3))));

        var result = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8 * Dip, 0, 0, 0) };
        result.Children.Add(X("RESULT", 7.5, CssMuted, align: TextAlignment.Right));
        string res = S(d, "result");
        var big = new TextBlock { FontFamily = Sans, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = CssInk, HorizontalAlignment = HorizontalAlignment.Right };
        big.Inlines.Add(new Run(Res(res) + " "));
        // The Urdu wording is appended only when ResultUr has an entry for the raw result string.
        if (ResultUr.TryGetValue(res, out var resUr))
            big.Inlines.Add(new Run(resUr) { FontFamily = Urdu, FontSize = 11 * DocArt.Pt, FontWeight = FontWeights.Normal });
        result.Children.Add(big);
        // The percentage line needs a numeric percentage and a style other than "primary". It is
        // formatted with two decimals, so 87.5 shows as "87.50% · Grade …".
        if (Dbl(d, "percentage") is double pct && style != "primary")
        {
            var sub = new TextBlock { FontFamily = Sans, FontSize = 12, Foreground = CssInk, HorizontalAlignment = HorizontalAlignment.Right };
            sub.Inlines.Add(new Run(pct.ToString("0.00", En) + "% · Grade "));
            sub.Inlines.Add(new Run(S(d, "grade")) { FontWeight = FontWeights.Bold });
            // Position is added only when it is positive, so a zero or missing position leaves
            // just the percentage and grade.
            if (Int(d, "position") is int pos && pos > 0)
            {
                sub.Inlines.Add(new Run(" · Position "));
                sub.Inlines.Add(new Run(Ord(pos)) { FontWeight = FontWeights.Bold });
                sub.Inlines.Add(new Run(" of " + S(d, "ranked_out_of")));
            }
            result.Children.Add(sub);
        }
        Grid.SetColumn(result, 1);
        who.Children.Add(result);
        content.Children.Add(who);

        // The marks table — shared logic, card scale.
        content.Children.Add(MarksTable(d, style));

        // .cardMeta: attendance + conduct + co-curricular.
        var att = Obj(d, "attendance");
        var rem = Obj(d, "remarks");
        int days = Int(att, "days") ?? 0;
        // The meta row appears if attendance has positive days or either conduct or co-curricular
        // remark is non-empty. A missing days value counts as 0.
        if (days > 0
            || S(rem, "conduct").Length > 0 || S(rem, "co_curricular").Length > 0)
        {
            var meta = new Grid { Margin = new Thickness(0, 3 * Dip, 0, 0) };
            // There are five columns: the boxes go in columns 0, 2 and 4, with 3mm gaps in columns
            // 1 and 3.
            for (int i = 0; i < 5; i++)
                meta.ColumnDefinitions.Add(new ColumnDefinition
                { Width = i % 2 == 1 ? new GridLength(3 * Dip) : new GridLength(1, GridUnitType.Star) });
            var box = new StackPanel();
            box.Children.Add(BoxHead("Attendance", "حاضری"));
            if (days > 0)
            {
                var rep = new TextBlock { FontFamily = Sans, FontSize = 10 * DocArt.Pt, Foreground = CssInk };
                rep.Inlines.Add(new Run(S(att, "present")) { FontWeight = FontWeights.Bold });
                rep.Inlines.Add(new Run($" of {days} days · "));
                // A missing attendance percentage prints as "0.0%" rather than failing.
                rep.Inlines.Add(new Run(Dbl(att, "pct").GetValueOrDefault().ToString("0.0", En) + "%")
                { FontWeight = FontWeights.Bold });
                box.Children.Add(rep);
                box.Children.Add(X(Dmy(S(att, "from")) + " – " + Dmy(S(att, "to")), 7, CssMuted));
            }
            else box.Children.Add(X("—", 9, CssMuted));
            AddBox(meta, 0, box);
            AddBox(meta, 2, GradeBox("Conduct", "اخلاق", S(rem, "conduct")));
            AddBox(meta, 4, GradeBox("Co-curricular", "ہم نصابی", S(rem, "co_curricular")));
            content.Children.Add(meta);
        }

        // .remarkBox.
        if (S(rem, "teacher").Length > 0 || S(rem, "principal").Length > 0)
        {
            var rb = new StackPanel();
            if (S(rem, "teacher") is { Length: > 0 } t1)
                rb.Children.Add(Labelled("Class teacher’s remarks:", t1, 1.5));
            if (S(rem, "principal") is { Length: > 0 } t2)
                rb.Children.Add(Labelled("Principal’s remarks:", t2, 0));
            content.Children.Add(CssBox(rb, 3));
        }

        // Grade scale in its own box (cardScale).
        var key = new StackPanel();
        // The scale is still built when hidden, but the collapsed panel is never added; the
        // visibility check further down decides that.
        if (!PageLayout.Shows(doc.Layout, "grade_scale"))
            key.Visibility = Visibility.Collapsed;
        key.Children.Add(BoxHead("Grade scale", null));
        var bands = new WrapPanel();
        foreach (var b in Arr(d, "bands"))
        {
            var tb = new TextBlock
            {
                FontFamily = Sans, FontSize = 10.4, Foreground = CssInk,
                Margin = new Thickness(0, 0, 5 * Dip, 2 * Dip)
            };
            tb.Inlines.Add(new Run(S(b, "grade")) { FontWeight = FontWeights.Bold });
            // Each band reads as grade, then min, then "%+", then an optional remark. For
            // instance, grade A with min 80 and remark Excellent would read "A 80%+ Excellent"
            // when Raw gives 80.
            tb.Inlines.Add(new Run(" " + Raw(b, "min") + "%+" + (S(b, "remark") is { Length: > 0 } r ? " " + r : "")));
            bands.Children.Add(tb);
        }
        key.Children.Add(bands);
        if (key.Visibility == Visibility.Visible) content.Children.Add(CssBox(key, 3));

        // The correction note appears only when a reason is present, prefixed with the current
        // version in bold.
        if (S(d, "correction_reason") is { Length: > 0 } reason)
        {
            var tb = new TextBlock { FontFamily = Sans, FontSize = 9.6, Foreground = CssMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2 * Dip, 0, 0) };
            tb.Inlines.Add(new Run("Version " + S(d, "version")) { FontWeight = FontWeights.Bold });
            tb.Inlines.Add(new Run(" — corrected: " + reason));
            content.Children.Add(tb);
        }

        if (legacy)
        {
            // Legacy: one page, 18mm 16mm margins.
            var page = NewPage(fixedDoc, false);
            // The legacy path uses exactly one new page, whatever the content height.
            Place(page, root, 18 * Dip, 16 * Dip);
        }
        else
        {
            // The page plan comes from the layout for "result_card". The factory returns the root
            // inside a white border with 8mm side and 6mm top and bottom padding.
            SheetComposer.Compose(fixedDoc, PageLayout.Plan("result_card", doc.Layout), () => new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(8 * Dip, 6 * Dip, 8 * Dip, 6 * Dip),
                Child = root
            });
        }
    }
}
