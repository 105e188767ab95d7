/*
 * Turns a frozen document into a WPF FixedDocument of A4 or roll pages. Build checks the kind and
 * hands exam, staff, accounts, transport, report, admission and card kinds to their own builders.
 * Certificates go to Certificate, which stacks a header, title, meta row, particulars or
 * paragraph, and signature row inside a framed border. Fee slips on a non-legacy layout follow the
 * page plan, either as a receipt roll or as Slips factories composed onto sheets. Legacy challans
 * and receipts are laid out directly, filtered by the optional set of copy keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

using DraraRix.Client;
using DraraRix.Desktop.Services.Printing;
using DraraRix.Documents;

namespace DraraRix.Desktop.Services;

/// <summary>
/// Builds printable fixed pages for frozen documents: certificates, fee
/// slips, receipts and bank challans, and hands other kinds to their own
/// builders.
/// </summary>
public static partial class DocumentPages
{
    /// <summary>The page's Layout.fillLine — a label, then a dotted rule that
    /// runs to the right margin. One grey for label and rule.</summary>
    private static FrameworkElement FillLine(string label)
    {
        // Two columns: the label takes its natural width and the star column takes whatever
        // remains, so the rule always fills the space left to the right of the label.
        Grid row = new(){Margin = new(0, 2.4 * Dip, 3 * Dip, 0)};
        row.ColumnDefinitions.Add(new(){Width = GridLength.Auto});
        row.ColumnDefinitions.Add(new());
        row.Children.Add(T(label, 8, FontWeights.Normal, Muted, false));
        // X2 is far longer than any column, and ClipToBounds cuts it at the column edge, so the
        // dotted rule ends at the margin whatever the row's width.
        Line rule = new(){X1 = 0, X2 = 2000, Stroke = Muted, StrokeThickness = .8,
            StrokeDashArray = [1, 2],
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(2 * Dip, 0, 0, Dip), ClipToBounds = true};
        Grid.SetColumn(rule, 1);
        row.Children.Add(rule);
        return row;
    }

    /// <summary>certificate_service::is_certificate — the three certificate
    /// kinds share one renderer.</summary>
    public static bool IsCertificate(string? kind) =>
        kind is "leaving_certificate" or "character_certificate" or "bonafide_certificate";

    /// <summary>options_json.brand.primary_color, falling back to navy — the
    /// colour every drawing in a certificate uses.</summary>
    private static Brush SchoolColour(System.Text.Json.JsonElement branding)
    {
        // A colour string the converter rejects with FormatException gives the Navy brush instead,
        // so bad branding never stops a certificate from rendering.
        try
        {
            var brush = new BrushConverter();
            var c = S(branding, "primary_color");
            // A null or empty primary_color falls back to the navy hex string.
            return (Brush)brush.ConvertFromString(c != null && c.Length > 0 ? c : "#1F4C78")!;
        }
        catch (FormatException) { return Navy; }
    }

    /// <summary>The certificate on A4 portrait, one copy: header, title, meta
    /// row, the particulars or the body paragraph, the signature row, inside
    /// a framed border.</summary>
    internal static void Certificate(FixedDocument fixedDoc, FrozenDocument doc, bool reprint)
    {
        var d = doc.Data;
        var school = SchoolColour(doc.Branding);
        var kind = S(d, "kind");
        // Blank or whitespace-only values print as an em dash, so optional particulars never leave
        // an empty cell.
        string Or(string v) => string.IsNullOrWhiteSpace(v) ? "—" : v;
        // Any gender value other than "F", including a missing one, gives the male wording.
        var male = S(d, "gender") != "F";
        var he = male ? "he" : "she";
        var his = male ? "his" : "her";
        var son = male ? "son" : "daughter";

        var page = NewPage(fixedDoc, false);
        var stack = new StackPanel();
        stack.Children.Add(Head(doc, false));

        // Title block: English title above its Urdu title, centred.
        var title = new StackPanel
            {HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 6 * Dip, 0, 2 * Dip)};
        title.Children.Add(new TextBlock
        {
            Text = S(d, "title"), FontFamily = Sans, FontSize = 19 * Pt,
            FontWeight = FontWeights.ExtraBold, Foreground = school,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // Looks up the Urdu title by the data's kind value; an unknown kind gives an empty line
        // rather than throwing.
        title.Children.Add(new TextBlock
        {
            Text = UrTitles.GetValueOrDefault(kind, ""), FontFamily = Urdu,
            FontSize = 13 * Pt, Foreground = Ink, HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft,
        });
        stack.Children.Add(title);
        // Serial · Admission · Date across one row, grey label then dark value.
        Grid meta = new(){Margin = new(0, 0, 0, 6 * Dip)};
        meta.ColumnDefinitions.Add(new());
        meta.ColumnDefinitions.Add(new());
        meta.ColumnDefinitions.Add(new());
        // Three equal columns, aligned left, centre and right, spread serial, admission and date
        // across the full width.
        AddMeta(meta, 0, "Serial no ", S(d, "serial_no"), HorizontalAlignment.Left);
        AddMeta(meta, 1, "Admission no ", S(d, "admission_no"), HorizontalAlignment.Center);
        AddMeta(meta, 2, "Date ", S(d, "issued_on"), HorizontalAlignment.Right);
        stack.Children.Add(meta);

        // This compares the data's own kind field, not doc.Kind. Only "leaving" gets the
        // particulars table. Any other value gets the paragraph body, which checks for "character"
        // and otherwise writes the bonafide text.
        if (kind == "leaving")
        {
            // The leaving certificate lists its particulars as label/value rows.
            (string, string)[] entries =
            [
                ("Name of student", S(d, "name")),
                ("Father’s name", S(d, "father_name")),
                ("B-Form no", Or(S(d, "b_form"))),
                ("Date of birth (figures)", Or(S(d, "dob"))),
                ("Date of birth (words)", Or(S(d, "dob_words"))),
                ("Date of admission", Or(S(d, "admitted_on"))),
                ("Class at admission", Or(S(d, "class_admitted"))),
                ("Class at leaving", Or(S(d, "class_left"))),
                ("Date of leaving", S(d, "left_on")),
                ("Reason for leaving", S(d, "reason")),
                ("Dues", S(d, "dues")),
                ("Conduct", S(d, "conduct")),
                ("Remarks", Or(S(d, "remarks"))),
            ];
            Grid table = new();
            // Star widths 38 and 62 give labels 38% and values 62% of the table width.
            table.ColumnDefinitions.Add(new() {Width = new GridLength(38, GridUnitType.Star)});
            table.ColumnDefinitions.Add(new() {Width = new GridLength(62, GridUnitType.Star)});
            for (var i = 0; i < entries.Length; i++)
            {
                table.RowDefinitions.Add(new());
                // With X1 0, X2 1 and Stretch.Fill, the unit line is stretched to the full width
                // of the row. Spanning both columns and sitting at the bottom, it draws a dotted
                // rule under each label/value pair.
                Line rule = new(){X1 = 0, X2 = 1, Stroke = Line, StrokeThickness = 1,
                    StrokeDashArray = [1, 2], Stretch = Stretch.Fill,
                    VerticalAlignment = VerticalAlignment.Bottom};
                Grid.SetRow(rule, i);
                Grid.SetColumnSpan(rule, 2);
                table.Children.Add(rule);
                var key = T(entries[i].Item1, 10.5, FontWeights.Normal, Muted, false);
                key.Margin = new(0, 2.2 * Dip, 0, 2.2 * Dip);
                Grid.SetRow(key, i);
                table.Children.Add(key);
                TextBlock value = new(){FontFamily = Sans, FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = Ink, Margin = new(0, 2.2 * Dip, 0, 2.2 * Dip), TextWrapping = TextWrapping.Wrap};
                value.Inlines.Add(new Run(entries[i].Item2));
                // Only the name row, entry 0, gets the Urdu name, appended after a middle dot in
                // the Urdu font at normal weight.
                if (i == 0)
                {
                    var nm = S(d, "name_ur");
                    if (nm != null && nm.Length > 0)
                        value.Inlines.Add(new Run(" · " + nm) { FontFamily = Urdu, FontWeight = FontWeights.Normal });
                }
                Grid.SetRow(value, i);
                Grid.SetColumn(value, 1);
                table.Children.Add(value);
            }
            stack.Children.Add(table);
            // The struck-off date is filled in as-is, without the em-dash fallback, and the
            // pronoun follows the gender rule above. Para(…, 10.5, 1.7, 6) gives a line height of
            // 10.5 × 1.7 = 17.85 scaled points, 6 units below the table.
            stack.Children.Add(Para(
                $"Certified that the above particulars are correct according to the school admission register, and that {he} has been struck off the rolls of this institution on {S(d, "struck_off")}.",
                10.5, 1.7, 6));
        }
        else
        {
            // Character and bonafide certificates: one justified paragraph.
            TextBlock body = new()
            {
                FontFamily = Sans, FontSize = 16, Foreground = Ink, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Justify, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight = 32, Margin = new(0, 4 * Dip, 0, 0),
            };
            void Lit(string s, bool b = false)
            {
                // Skipping empty strings keeps missing data fields from adding empty runs between
                // the literal pieces.
                if (s.Length == 0) return;
                var r = new Run(s);
                // Bold runs are the data values. Plain runs take the paragraph's Ink foreground
                // from the TextBlock.
                if (b) { r.FontWeight = FontWeights.Bold; r.Foreground = Ink; }
                body.Inlines.Add(r);
            }
            Lit("This is to certify that "); Lit(S(d, "name"), true);
            // The Urdu name goes in parentheses in the Urdu font, and only when present. Its run
            // is added directly, so it bypasses Lit's bolding.
            if (S(d, "name_ur").Length > 0) { Lit(" ("); body.Inlines.Add(new Run(S(d, "name_ur")){FontFamily = Urdu}); Lit(")"); }
            Lit($", {son} of "); Lit(S(d, "father_name"), true);
            if (kind == "character")
            {
                Lit(", admission no "); Lit(S(d, "admission_no"), true);
                // Class and session clauses appear only when their fields are non-empty. For
                // example, an empty session with class "8-A" reads "…since 2019, presently in 8-A.
                // During his stay…".
                Lit($", has been a student of this institution since {Or(S(d, "admitted_on"))}"
                    + (S(d, "class_left").Length > 0 ? $", presently in {S(d, "class_left")}" : "")
                    + (S(d, "session").Length > 0 ? $" (session {S(d, "session")})" : "")
                    + $". During {his} stay {his} conduct and character remained ");
                // Conduct is lower-cased so it reads as part of the running sentence.
                Lit(S(d, "conduct").ToLowerInvariant(), true);
                Lit($". To the best of our knowledge {he} bears a good moral character."
                    + (S(d, "remarks").Length > 0 ? $" {S(d, "remarks")}" : "") + $" We wish {(male ? "him" : "her")} success in life.");
            }
            else
            {
                Lit(", is a bonafide student of this institution, studying in ");
                Lit(S(d, "class_left"), true);
                // Roll number and session are each optional clauses, but ", admission no " is
                // always written before the bold admission number.
                Lit((S(d, "roll_no").Length > 0 ? $", roll no {S(d, "roll_no")}" : "")
                    + (S(d, "session").Length > 0 ? $", session {S(d, "session")}" : "") + ", admission no ");
                Lit(S(d, "admission_no"), true);
                Lit($". According to the school record {his} date of birth is ");
                // Words for the date of birth are added in parentheses only when present, then the
                // text leads straight into the purpose.
                Lit(Or(S(d, "dob")), true); Lit((S(d, "dob_words").Length > 0 ? $" ({S(d, "dob_words")})" : "") + ". This certificate is issued on request for ");
                Lit(S(d, "purpose"), true);
                Lit("." + (S(d, "remarks").Length > 0 ? $" {S(d, "remarks")}" : ""));
            }
            stack.Children.Add(body);
        }

        // Signature row: verification code left, school seal centre, the
        // principal's line right.
        var sig = new Grid {Margin = new(0, 16 * Dip, 0, 0)};
        sig.ColumnDefinitions.Add(new());
        sig.ColumnDefinitions.Add(new());
        sig.ColumnDefinitions.Add(new());
        StackPanel verify = new(){HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom};
        // The QR code is drawn only for a non-empty verify_url, but the "Scan to verify" caption
        // below is added either way.
        if (S(d, "verify_url") is { Length: > 0 } verifyUrl)
            verify.Children.Add(new Path {Data = CardRenderer.QrGeometry(verifyUrl), Fill = Ink,
                Stretch = Stretch.Uniform, Width = 26 * Dip, Height = 26 * Dip});
        verify.Children.Add(new TextBlock {Text = "Scan to verify", FontFamily = Sans, FontSize = 8 * Pt,
            Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center});
        sig.Children.Add(verify);
        // The seal is drawn unless layout.show.seal_box is exactly JSON false. If "show" or
        // "seal_box" is missing, or has any other value, the dashed seal circle still appears.
        // Leaving it out only leaves the centre column empty.
        if (!doc.Layout.TryGetProperty("show", out var show) || !show.TryGetProperty("seal_box", out var sealBox)
            || sealBox.ValueKind != System.Text.Json.JsonValueKind.False)
        {
            Grid seal = new(){Width = 30 * Dip, Height = 30 * Dip,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom};
            seal.Children.Add(new Ellipse{Stroke = new SolidColorBrush(Color.FromRgb(183, 194, 208)),
                StrokeThickness = 1, StrokeDashArray = [4, 3]});
            seal.Children.Add(new TextBlock{Text = "School seal", FontFamily = Sans, FontSize = 10, Foreground = Muted,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center});
            Grid.SetColumn(seal, 1);
            sig.Children.Add(seal);
        }
        // Only the top border is drawn, so the signature line is a rule above the caption.
        Border sign = new(){
            BorderBrush = Muted, BorderThickness = new(0, 1, 0, 0), Width = 55 * Dip,
            Padding = new(0, 1.5 * Dip, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Child = new TextBlock{Text = "Principal / Head of institution", FontFamily = Sans, FontSize = 12,
                Foreground = Ink, HorizontalAlignment = HorizontalAlignment.Center},
        };
        Grid.SetColumn(sign, 2);
        sig.Children.Add(sign);
        stack.Children.Add(sig);

        // The frame: a double border in the school colour around the content,
        // inset 10mm on the page.
        Grid paper = new(){Width = A4.Width - 20 * Dip, Height = A4.Height - 20 * Dip};
        paper.Children.Add(new Border {BorderBrush = school, BorderThickness = new(1), CornerRadius = new(4)});
        // The second border, inset 2.5 and with a slightly smaller radius, makes the double frame
        // together with the first.
        paper.Children.Add(new Border {BorderBrush = school, BorderThickness = new(1), CornerRadius = new(3),
            Margin = new(2.5)});
        paper.Children.Add(new Border
            {Padding = new(14 * Dip, 10 * Dip, 14 * Dip, 10 * Dip), Child = stack});
        // The REPRINT badge sits in the same grid cell as the frame, so it overlays the content at
        // the top right rather than taking up layout space.
        if (reprint)
        {
            paper.Children.Add(new Border
            {
                BorderBrush = Line, BorderThickness = new(1), CornerRadius = new(3),
                Padding = new(2 * Dip, Dip, 2 * Dip, Dip), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 8 * Dip, 12 * Dip, 0),
                Child = new TextBlock{Text = "REPRINT", FontFamily = Sans, FontSize = 8 * Pt, Foreground = Muted},
            });
        }
        Place(page, paper, 10 * Dip, 10 * Dip);
    }

    /// <summary>One label/value cell of the certificate's meta row.</summary>
    private static void AddMeta(Grid g, int col, string label, string value, HorizontalAlignment align)
    {
        // The label uses the TextBlock's Muted foreground. The value run overrides it with bold
        // Ink.
        var t = new TextBlock{FontFamily = Sans, FontSize = 12, Foreground = Muted, HorizontalAlignment = align};
        t.Inlines.Add(new Run(label));
        t.Inlines.Add(new Run(value){FontWeight = FontWeights.Bold, Foreground = Ink});
        Grid.SetColumn(t, col);
        g.Children.Add(t);
    }

    /// <summary>A wrapping certificate paragraph at a point size, its line
    /// height a ratio of that size, with a top margin in mm.</summary>
    private static TextBlock Para(string text, double pt, double lineHeight, double topMm) => new()
    {
        Text = text, FontFamily = Sans, FontSize = pt * Pt, Foreground = Ink,
        TextWrapping = TextWrapping.Wrap, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        LineHeight = pt * Pt * lineHeight, Margin = new(0, topMm * Dip, 0, 0),
    };

    /// <summary>The fixed document for a frozen document: each kind's own
    /// builder, a certificate, a composed or roll sheet of slips, a landscape
    /// challan page, or two receipt copies per A4 page.</summary>
    public static FixedDocument Build(FrozenDocument doc, IReadOnlyCollection<string>? copies = null)
    {
        // These kinds return before the layout's "copies" array is read, so their layouts do not
        // need one.
        if (IsExamDocument(doc.Kind)) return ExamDocument(doc);
        if (IsStaffDocument(doc.Kind)) return StaffDocument(doc);
        if (IsAccountsDocument(doc.Kind)) return AccountsDocument(doc);
        if (doc.Kind == "transport_route") return TransportDocument(doc);
        if (IsReportDocument(doc.Kind)) return ReportDocument(doc);
        if (doc.Kind == "admission_form") return AdmissionDocument(doc, copies);
        if (doc.Kind == "student_card")
        {
            // A student card is rendered as a single face through CardRenderer's sheet builder.
            var face = new CardRenderer.CardFace(doc.Layout, doc.Data, doc.Branding, doc.VerifyUrl);
            return CardRenderer.Sheets([face], true);
        }
        var layout = doc.Layout;
        // Null = every copy the layout lists.
        var copyList = layout.GetProperty("copies").EnumerateArray()
            .Select(c => (Key: S(c, "key"), En: S(c, "label"), Ur: S(c, "label_ur")))
            .Where(c => copies == null || copies.Contains(c.Key)).ToList();
        var fixedDoc = new FixedDocument();
        // Certificates always print here as originals (reprint false) and ignore the copy list.
        if (IsCertificate(doc.Kind)) { Certificate(fixedDoc, doc, false); return fixedDoc; }
        // Fee slips on a non-legacy layout follow the page plan: a receipt
        // roll, or slips composed onto sheets.
        if (!PageLayout.IsLegacy(layout) && doc.Kind is "bank_challan" or "cash_receipt" or "refund_receipt")
        {
            // Refund receipts share the cash_receipt page plan; only challans get their own.
            var plan = PageLayout.Plan(doc.Kind == "bank_challan" ? "bank_challan" : "cash_receipt", layout);
            // A paper value of "58mm" selects the 58 roll size; any other value falls back to the
            // 80 roll.
            if (plan.Roll) return DraraRix.Desktop.Services.Printing.ReceiptRoll.Build(doc, copies,
                DraraRix.Desktop.Services.Printing.PaperSizes.Get(plan.Paper == "58mm" ? "roll58" : "roll80"),
                plan.CutLines);
            // Compose is handed factories rather than built elements, one per selected copy.
            SheetComposer.Compose(fixedDoc, plan, Slips(new[] { doc }, copies));
            return fixedDoc;
        }
        if (doc.Kind == "bank_challan")
        {
            // Bank challan: every copy side by side on one landscape page.
            var cpage = NewPage(fixedDoc, true);
            // Width and height are swapped from portrait A4 to make the landscape area. One row
            // with a column per copy splits it evenly, so three copies each get a third of the
            // width.
            var recs = new System.Windows.Controls.Primitives.UniformGrid
                { Rows = 1, Columns = copyList.Count,
                  Width = A4.Height - 20 * Dip, Height = A4.Width - 20 * Dip };
            foreach (var c in copyList)
                recs.Children.Add(Wrap(Challan(doc, c.En, c.Ur, c.Key), 4 * Dip));
            Place(cpage, recs, 10 * Dip, 10 * Dip);
            return fixedDoc;
        }
        // Receipts go two per portrait page with a cut line between them. With three copies, page
        // one holds copies 0 and 1, and page two holds copy 2 alone with no cut line.
        for (var i = 0; i < copyList.Count; i += 2)
        {
            var page = NewPage(fixedDoc, false);
            // The stack is A4 width less 15 on each side, matching the 15-unit left offset used in
            // Place.
            var stack = new StackPanel{Width = A4.Width - 2 * 15 * Dip};
            stack.Children.Add(Receipt(doc, copyList[i].En, copyList[i].Ur, copyList[i].Key));
            if (i + 1 < copyList.Count)
            {
                stack.Children.Add(CutLine());
                stack.Children.Add(Receipt(doc, copyList[i + 1].En, copyList[i + 1].Ur, copyList[i + 1].Key));
            }
            Place(page, stack, 15 * Dip, 12 * Dip);
        }
        return fixedDoc;
    }

    /// <summary>One slip factory per selected copy of each document: a padded
    /// white slip holding its receipt or bank challan.</summary>
    public static IReadOnlyList<Func<FrameworkElement>> Slips(
        IReadOnlyList<FrozenDocument> docs, IReadOnlyCollection<string>? copies = null)
    {
        // Factories come out document by document, and within each document in the layout's copy
        // order. The copy-key filter is the same one Build uses.
        var slips = new List<Func<FrameworkElement>>();
        foreach (var doc in docs)
            foreach (var c in doc.Layout.GetProperty("copies").EnumerateArray()
                         .Where(c => copies == null || copies.Contains(S(c, "key"))))
            {
                // Copied into per-iteration locals so each lambda keeps its own copy's key and
                // labels.
                var key = S(c, "key"); var en = S(c, "label"); var ur = S(c, "label_ur");
                // Each call builds a fresh Border, so a factory can be run again for a new sheet
                // without reusing an element that already has a parent.
                slips.Add(() => new Border
                {
                    Padding = new(5 * Dip, 4 * Dip, 5 * Dip, 4 * Dip), Background = Brushes.White,
                    Child = doc.Kind == "bank_challan" ? Challan(doc, en, ur, key) : Receipt(doc, en, ur, key),
                });
            }
        return slips;
    }
}
