using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Client;
using DraraRix.Documents;

namespace DraraRix.Desktop.Services;

public static partial class DocumentPages
{
    public static FixedDocument Challans(IReadOnlyList<FrozenDocument> docs)
    {
        // A run of non-legacy challans sharing one sheet plan is
        // packed onto sheets by the composer.
        if (docs.Count > 0 && docs.All(d => !PageLayout.IsLegacy(d.Layout))
            && docs.Select(d => PageLayout.Plan("bank_challan", d.Layout))
                .Distinct().Count() == 1)
        {
            // The plan is taken from the first document only, which is sound because the condition
            // above proved all plans equal.
            var packed = new FixedDocument();
            SheetComposer.Compose(packed,
                PageLayout.Plan("bank_challan", docs[0].Layout), Slips(docs));
            return packed;
        }
        var doc = new FixedDocument();
        foreach (var frozen in docs)
            foreach (PageContent page in Build(frozen).Pages)
            {
                // A page without a child contributes no face at all, so page counts can shrink
                // rather than gain a blank page.
                var row = page.Child;
                if (row == null) continue;
                var face = new FixedPage
                {
                    Width = row.Width, Height = row.Height,
                    Background = row.Background
                };
                // A panel owns one parent — MOVE each artefact
                // across rather than adding it twice.
                foreach (UIElement child in row.Children.Cast<UIElement>().ToList())
                {
                    // Offsets are read before the element leaves the old page and written again on
                    // the new one, so every artefact keeps its exact position on the face.
                    double left = FixedPage.GetLeft(child), top = FixedPage.GetTop(child);
                    // Removing first is required: WPF throws if an element that still has a
                    // logical parent is added to another panel.
                    row.Children.Remove(child);
                    FixedPage.SetLeft(child, left);
                    FixedPage.SetTop(child, top);
                    face.Children.Add(child);
                }
                // Lay the face out before it is added to the document.
                face.Measure(new Size(face.Width, face.Height));
                face.Arrange(new Rect(0, 0, face.Width, face.Height));
                face.UpdateLayout();
                doc.Pages.Add(new PageContent { Child = face });
            }
        return doc;
    }

    /// `legacyHeightMm` / `legacyGapMm` apply to the legacy layout only:
    /// the fixed height of its single panel, and the gap between the
    /// content and the footer. No-op off that path.
    static FrameworkElement Column(FrozenDocument doc, StackPanel body, StackPanel bottom,
        double legacyHeightMm = 0, double legacyGapMm = 0)
    {
        // The legacy arm takes the children out of `body` and `bottom` and leaves both panels
        // empty. The same panels must not be reused after this call.
        if (PageLayout.IsLegacy(doc.Layout))
        {
            // Original tree: ONE panel, footer right under the
            // content (no dock), optionally pinned to a fixed
            // height; footer after the gap.
            var stack = new StackPanel();
            if (legacyHeightMm > 0) stack.Height = legacyHeightMm * Dip;
            foreach (UIElement child in body.Children.Cast<UIElement>().ToList())
            {
                body.Children.Remove(child);
                stack.Children.Add(child);
            }
            // This spacer is always added. With a zero gap it has zero height and does not change
            // the output.
            stack.Children.Add(new Border { Height = legacyGapMm * Dip });
            foreach (UIElement child in bottom.Children.Cast<UIElement>().ToList())
            {
                bottom.Children.Remove(child);
                stack.Children.Add(child);
            }
            return stack;
        }
        // `bottom` is added first and docked to the bottom, and `body` is added last. Because of
        // that order, `LastChildFill` gives the body all remaining height and pins the footer to
        // the foot of the panel.
        var panel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);
        panel.Children.Add(body);
        return panel;
    }

    /// `footerLeft` / `footerRight` fill the footer note line, which
    /// is shown only when the layout's `footer_note` is on.
    static StackPanel Bottom(FrozenDocument doc, string kind, IReadOnlyList<string> signatures,
        string footerLeft, string footerRight, double topMm = 4)
    {
        var stack = new StackPanel { Margin = new Thickness(0, topMm * Dip, 0, 0) };
        // The signature row is skipped when the list is empty, so the grid is never built with
        // zero columns.
        if (PageLayout.Shows(doc.Layout, "signatures") && signatures.Count > 0)
        {
            var row = new UniformGrid { Columns = signatures.Count };
            foreach (string label in signatures) row.Children.Add(SignLine(label));
            stack.Children.Add(row);
        }
        // The footer text prints whenever it is non-empty. It does not depend on the `footer_note`
        // flag, which gates only the note line below.
        string? text = PageLayout.FooterText(doc.Layout);
        if (text is { Length: > 0 })
            stack.Children.Add(new TextBlock
            {
                Text = text, FontSize = 7.4 * 4 / 3, Foreground = Ink, FontFamily = Sans,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 2 * Dip, 0, 0),
                Tag = "footer-text"
            });
        if (PageLayout.Shows(doc.Layout, "footer_note"))
            stack.Children.Add(Footer(footerLeft, footerRight));
        return stack;
    }

    static FrameworkElement Receipt(FrozenDocument doc, string label, string ur, string copyKey)
    {
        JsonElement data = doc.Data;
        // A document counts as a refund either by its kind or when its data carries any non-empty
        // `kind` other than "payment". A missing or empty `kind` counts as a payment.
        bool refund = doc.Kind == "refund_receipt" ||
            (S(data, "kind") is { Length: > 0 } kind && kind != "payment");
        bool legacy = PageLayout.IsLegacy(doc.Layout);
        bool rows = PageLayout.Shows(doc.Layout, "fee_rows");
        // The original preview counted on balance-after whether or
        // not it was configured ("Balance after" header + a cell per
        // row) — two columns split the width differently from three,
        // so the legacy path keeps the original three-column grid; the
        // else-arm's per-row spacer cells reproduce the layout a
        // registry without balance_after used to print anyway.
        bool showBalance = legacy || (!refund && PageLayout.Shows(doc.Layout, "balance_after"));
        // Each table row keeps only the columns this layout shows.
        var slip = new PaymentSlip { rows = rows, showBalance = showBalance, legacy = legacy, refund = refund, d = data };
        FrameworkElement[] Itl(FrameworkElement who, FrameworkElement parts, FrameworkElement amounts, FrameworkElement bal) =>
            slip.Sections(who, parts, amounts, bal);

        var stack = new StackPanel();
        stack.Children.Add(CopyBar(label, UrduLabels(doc) ? ur : ""));
        stack.Children.Add(Head(doc, compact: false));

        // Receipt number left, PAID stamp right.
        var bar = new Grid { Margin = new Thickness(0, 3 * Dip, 0, 0) };
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        var left = Kv(
            (refund ? "Refund no" : "Receipt no", S(data, "receipt_no"), true),
            ("Date & time", S(data, "posted_at"), false),
            ("Method", Method(S(data, "method")), false),
            ("Family", S(data, "family_code"), false),
            ("Reference", S(data, "reference"), false),
            ("Against receipt", S(data, "related_receipt_no"), false));
        bar.Children.Add(left);
        Brush stampColour = refund ? Brushes.DarkRed
            : new SolidColorBrush(Color.FromRgb(7, 108, 78));
        var stamp = new Border
        {
            BorderBrush = stampColour,
            BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Top,
            Child = T(refund ? "REFUND" : "PAID", 7.5, FontWeights.Bold, stampColour)
        };
        Grid.SetColumn(stamp, 1);
        bar.Children.Add(stamp);
        stack.Children.Add(bar);

        // One line per student, with their posted lines beneath.
        // When `fee_rows` is off, each student's posted lines
        // collapse to a single summed amount row.
        var table = new Grid { Margin = new Thickness(0, 3 * Dip, 0, 0) };
        // Column widths are star weights. For example, with fee rows and a balance column the
        // weights are 3 : 2.2 : 0.8 : 1.2 out of 7.2, so the student column gets about 42 % of the
        // width.
        List<double> widths = [3.0];
        if (rows) widths.Add(2.2);
        widths.Add(0.8);
        if (showBalance) widths.Add(1.2);
        foreach (double w in widths)
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(w, GridUnitType.Star) });
        int r = 0;
        AddRow(table, r++, Itl(
            Th("STUDENT"), Th("PARTICULARS"), Th("RS", right: true), Th("BALANCE AFTER", right: true)), true);
        foreach (JsonElement student in data.GetProperty("students").EnumerateArray())
        {
            List<JsonElement> lines = student.GetProperty("lines").EnumerateArray().ToList();
            var name = new StackPanel();
            name.Children.Add(T(S(student, "name"), 8.5, FontWeights.SemiBold, Ink));
            string nameUr = S(student, "name_ur");
            // English-print preference turns the student's own Urdu
            // name off here too, not just the document's labels — it
            // is this artefact's own treatment to opt into or out of.
            if (nameUr is { Length: > 0 } && PageLayout.Shows(doc.Layout, "urdu_names"))
                name.Children.Add(new TextBlock
                {
                    Text = nameUr, FontFamily = Urdu, FontSize = 9,
                    FlowDirection = System.Windows.FlowDirection.RightToLeft,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                });
            name.Children.Add(T($"{S(student, "admission_no")} · {S(student, "class")}"
                + (S(student, "roll_no") is { Length: > 0 } roll ? $" · Roll {roll}" : ""),
                7.5, FontWeights.Normal, Muted));
            var particulars = new StackPanel();
            var amounts = new StackPanel();
            if (rows)
            {
                foreach (JsonElement line in lines)
                {
                    particulars.Children.Add(T(S(line, "label"), 8.5, FontWeights.Normal, Ink));
                    amounts.Children.Add(T(Rs(S(line, "amount")), 8.5, FontWeights.Normal, Ink, right: true));
                }
            }
            else
            {
                // Each amount is summed by its magnitude, because a leading minus is stripped. For
                // example, "-500" and "250" sum to 750. An amount that fails to parse with
                // invariant culture counts as 0 rather than failing the receipt.
                decimal sum = lines.Sum(l =>
                    decimal.TryParse(S(l, "amount").TrimStart('-'),
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m);
                amounts.Children.Add(T(Rs(sum.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)),
                    8.5, FontWeights.Normal, Ink, right: true));
            }
            AddRow(table, r++, Itl(name, particulars, amounts,
                T(refund ? "" : Rs(S(student, "balance_after")),
                    8.5, FontWeights.Normal, Ink, right: true)), true);
        }
        AddRow(table, r, Itl(
            T(refund ? "Amount returned" : "Amount received", 9.5, FontWeights.Bold, Ink),
            new TextBlock(), T(Rs(S(data, "amount")), 9.5, FontWeights.Bold, Ink, right: true),
            new TextBlock()), false);
        stack.Children.Add(table);
        stack.Children.Add(new TextBlock
        {
            Text = S(data, "amount_words"), FontStyle = FontStyles.Italic,
            FontSize = 8 * 1.333, Foreground = Ink, Margin = new Thickness(0, 3 * Dip, 0, 0),
            FontFamily = Sans, TextWrapping = TextWrapping.Wrap
        });
        string reason = S(data, "reason");
        if (reason is { Length: > 0 })
            stack.Children.Add(T($"Reason: {reason}", 8, FontWeights.Normal, Ink));
        // Only the "Issued by" label is rewritten, and only when `issued_by` is non-empty; every
        // other signature label passes through unchanged. Receipts and refunds both read the
        // "cash_receipt" signature list.
        List<string> signs = PageLayout.Signatures("cash_receipt", doc.Layout)
            .Select((label, i) => label == "Issued by"
                ? (S(data, "issued_by") is { Length: > 0 } who ? $"Issued by · {who}" : label)
                : label).ToList();
        StackPanel bottom = Bottom(doc, "cash_receipt", signs,
            "DraraRix · computer-generated receipt",
            $"{S(data, "receipt_no")} · {copyKey}", 0);
        // The legacy receipt is pinned to a 128 mm panel, with a 12 mm gap before the footer.
        return Column(doc, stack, bottom, legacyHeightMm: 128, legacyGapMm: 12);
    }

    static FrameworkElement Challan(FrozenDocument doc, string label, string ur, string copyKey)
    {
        JsonElement d = doc.Data;
        bool legacy = PageLayout.IsLegacy(doc.Layout);

        // ONE source for the optional blocks' own show flags, so the
        // legacy/else arms only differ in WHAT gets built, not in
        // WHETHER one is built at all (see the individual arms below).
        bool On(string flag) => !doc.Layout.TryGetProperty("show", out var show)
            || show.ValueKind != JsonValueKind.Object
            || !show.TryGetProperty(flag, out var v) || v.ValueKind != JsonValueKind.False;

        var stack = new StackPanel();
        stack.Children.Add(CopyBar(label, UrduLabels(doc) ? ur : ""));
        stack.Children.Add(Head(doc, compact: true));
        stack.Children.Add(Kv(
            ("Challan no", S(d, "challan_no"), true),
            ("Issue date", S(d, "issued_on"), false),
            ("Due date", S(d, "due_on"), false),
            ("Valid until", S(d, "valid_until"), false)));
        // Family challan lists every child; student challan one.
        var payer = new StackPanel();
        // A `family` value that is present but not an object is treated like no family, and the
        // student arm is used.
        if (d.TryGetProperty("family", out var family) && family.ValueKind == JsonValueKind.Object)
        {
            payer.Children.Add(BoxTitle($"FAMILY {S(family, "code")}"));
            foreach (JsonElement child in family.GetProperty("children").EnumerateArray())
            {
                payer.Children.Add(T($"{S(child, "name")} · {S(child, "admission_no")}", 8,
                    FontWeights.SemiBold, Ink));
                payer.Children.Add(T($"{S(child, "class")}"
                    + (S(child, "roll_no") is { Length: > 0 } roll ? $" · Roll {roll}" : ""),
                    7.5, FontWeights.Normal, Muted));
            }
            // Even on the family arm, the father's name is read from `student`, so `student` must
            // exist in the data there too.
            string father = S(d.GetProperty("student"), "father_name");
            if (father is { Length: > 0 })
                payer.Children.Add(T($"Father: {father}", 8, FontWeights.Normal, Ink));
        }
        else
        {
            JsonElement student = d.GetProperty("student");
            payer.Children.Add(BoxTitle("STUDENT"));
            // The Urdu name is appended only off the legacy path, so legacy challans keep their
            // English-only payer line.
            string name = S(student, "name")
                + (!legacy && PageLayout.Shows(doc.Layout, "urdu_names")
                   && S(student, "name_ur") is { Length: > 0 } nameUr
                    ? $" · {nameUr}" : "");
            payer.Children.Add(Kv(("Name", name, false),
                ("Father", S(student, "father_name"), false),
                ("Class", S(student, "class")
                    + (S(student, "roll_no") is { Length: > 0 } roll ? $" · Roll {roll}" : ""), false),
                ("Admission no", S(student, "admission_no"), false)));
        }
        stack.Children.Add(Box(payer));

        // Bank — only when `bank_details` is on. Legacy registries
        // predate this flag and their challan shape always printed
        // it, so its own absence never changes the original output.
        if (legacy || On("bank_details"))
        {
            // `bank` must be present whenever this block is shown; `GetProperty` throws when it is
            // missing.
            JsonElement bank = d.GetProperty("bank");
            var bankBox = new StackPanel();
            bankBox.Children.Add(BoxTitle("PAY AT"));
            bankBox.Children.Add(Kv(
                ("Bank", S(bank, "name") + (S(bank, "branch") is { Length: > 0 } br ? $", {br}" : "")
                    + (S(bank, "branch_code") is { Length: > 0 } bc ? $" ({bc})" : ""), false),
                ("Account title", S(bank, "account_title"), false),
                ("Account no", S(bank, "account_no"), false),
                ("IBAN", S(bank, "iban"), true)));
            stack.Children.Add(Box(bankBox));
        }

        var table = new Grid { Margin = new Thickness(0, 2 * Dip, 0, 0) };
        table.ColumnDefinitions.Add(new ColumnDefinition());
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        int r = 0;
        AddRow(table, r++, new[] { Th("PARTICULARS"), Th("RS", right: true) }, true);
        // `fee_rows` off drops the per-fee lines only — the payable
        // total below always lists, so the challan itself keeps its
        // own amount in view either way.
        if (PageLayout.Shows(doc.Layout, "fee_rows"))
        {
            foreach (JsonElement line in d.GetProperty("lines").EnumerateArray())
                AddRow(table, r++, new FrameworkElement[]
                {
                    T(S(line, "label"), 8, FontWeights.Normal, Ink),
                    T(Rs(S(line, "amount")), 8, FontWeights.Normal, Ink, right: true)
                }, true);
        }
        AddRow(table, r++, new FrameworkElement[]
        {
            T("Payable by due date", 9, FontWeights.Bold, Ink),
            T(Rs(S(d, "total")), 9, FontWeights.Bold, Ink, right: true)
        }, true);
        // `late_fee` (the charge) and `total_after_due` are one row's
        // own two halves — the after-due row prints only once the
        // charge has actually accrued; the legacy arm skips the
        // `late_fee` flag gate.
        if ((legacy || On("late_fee"))
            && decimal.TryParse(S(d, "late_fee"), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var late)
            && late > 0)
            AddRow(table, r, new FrameworkElement[]
            {
                T("After due date", 8.5, FontWeights.SemiBold, Ink),
                T(Rs(S(d, "total_after_due")), 8.5, FontWeights.SemiBold, Ink, right: true)
            }, false);
        stack.Children.Add(table);
        stack.Children.Add(new TextBlock
        {
            Text = S(d, "total_words"), FontStyle = FontStyles.Italic,
            FontSize = 7.5 * 1.333, Foreground = Ink, Margin = new Thickness(0, 2 * Dip, 0, 0),
            TextWrapping = TextWrapping.Wrap, FontFamily = Sans
        });
        // The standing instructions block. A legacy registry renders
        // its own (merged) `instructions` regardless of any flag, so
        // its own absence keeps the original output exactly.
        if (legacy || On("instructions"))
        {
            // The instructions come from the layout, not the document data. They print only when
            // that entry is a non-empty string.
            if (doc.Layout.TryGetProperty("instructions", out var inst)
                && inst.ValueKind == JsonValueKind.String
                && inst.GetString() is { Length: > 0 } instructions)
                stack.Children.Add(new TextBlock
                {
                    Text = instructions, FontSize = 7 * 1.333, Foreground = Muted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2 * Dip, 0, 0), FontFamily = Sans
                });
        }
        StackPanel bottom = Bottom(doc, "bank_challan",
            PageLayout.Signatures("bank_challan", doc.Layout), "DraraRix",
            $"{S(d, "challan_no")} · {copyKey}", legacy ? 0 : 4);
        // A zero legacy height leaves the legacy challan panel at its natural height, with a 10 mm
        // gap before the footer.
        return Column(doc, stack, bottom, legacyHeightMm: 0, legacyGapMm: 10);
    }

    /// A layout's `show.urdu_labels` set to false turns the copy bar's
    /// Urdu label off; absent or anything else, it shows.
    static bool UrduLabels(FrozenDocument doc) =>
        !doc.Layout.TryGetProperty("show", out var show)
        || show.ValueKind != JsonValueKind.Object
        || !show.TryGetProperty("urdu_labels", out var v)
        || v.ValueKind != JsonValueKind.False;

    static FrameworkElement CopyBar(string label, string ur)
    {
        var grid = new Grid
        {
            Background = Navy,
            Margin = new Thickness(0, 0, 0, 2 * Dip)
        };
        grid.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(), Foreground = Brushes.White,
            FontWeight = FontWeights.Bold, FontSize = 8 * 1.333,
            Margin = new Thickness(3 * Dip, 1.2 * Dip, 3 * Dip, 1.2 * Dip),
            FontFamily = Sans
        });
        // With an empty Urdu string no second text block is added, so the bar holds only the
        // English label.
        if (ur.Length > 0)
            grid.Children.Add(new TextBlock
            {
                Text = ur, Foreground = Brushes.White, FontFamily = Urdu,
                FontSize = 9 * 1.333, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 3 * Dip, 0),
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            });
        // The Urdu text sits in the same grid cell as the English label, right-aligned, so the two
        // share one bar.
        return new Border { CornerRadius = new CornerRadius(3), ClipToBounds = true, Child = grid };
    }
}
