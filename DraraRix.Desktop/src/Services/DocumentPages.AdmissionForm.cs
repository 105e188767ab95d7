/*
 * Builds one printable copy of a school admission form as a WPF element tree, reading values from
 * the frozen document's JSON data and layout. A top panel stacks the copy bar, heading, title with
 * identity grid and optional photo box, then the student fields, guardians, fees, checklist,
 * blanks and declaration; each optional block appears only when AdmissionShows approves its key.
 * Signatures, the office box and footers go in a separate panel. Both panels are placed in a
 * two-row body that is measured at the copy's inner width and then either stretched to the body
 * height or shrunk uniformly to fit it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraraRix.Client;
using DraraRix.Documents;

namespace DraraRix.Desktop.Services;

public static partial class DocumentPages
{
    /// <summary>
    /// Returns the whole copy: label and ur feed the copy bar, copyKey appears only in the footer
    /// note, and width and height are the copy's outer size, from which the padding added at the
    /// end is subtracted.
    /// </summary>
    private static FrameworkElement AdmissionCopy(FrozenDocument doc, string label, string ur,
        string copyKey, double width, double height)
    {
        // Parses with the invariant culture and prints day, abbreviated month and four-digit year;
        // empty or unparseable input gives a dash rather than throwing.
        string Date(string iso) => DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "—";
        // Turns an empty value into a dash so no blank cell is printed.
        string Or(string s) => s.Length > 0 ? s : "—";
        // Reads a string array from the layout; null elements become empty strings and are
        // dropped, and a missing or non-array property yields an empty list, which later hides the
        // matching section.
        IReadOnlyList<string> Items(System.Text.Json.JsonElement layout, string key) =>
            layout.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Array
                ? v.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : Array.Empty<string>();

        var data = doc.Data;
        // The Urdu flag controls the Urdu copy-bar label, the Urdu title and the photo caption;
        // section captions are passed in both languages regardless.
        bool urdu = UrduLabels(doc);
        var school = SchoolColour(doc.Branding);
        var layer = doc.Layout;

        var page = new StackPanel();
        page.Children.Add(CopyBar(label, urdu ? ur : ""));
        page.Children.Add(Head(doc, false));

        // Title and number box
        var top = new Grid();
        // The star column holds the titles and identity grid, and the auto column is sized to the
        // photo box, which is the only element placed in column 1.
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titles = new StackPanel();
        var titleRow = new WrapPanel();
        titleRow.Children.Add(T("ADMISSION FORM", 17, FontWeights.ExtraBold, school));
        if (urdu)
            titleRow.Children.Add(new TextBlock { Text = "داخلہ فارم", FontFamily = Urdu, FontSize = 16, Foreground = Ink, Margin = new Thickness(4 * Dip, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.RightToLeft });
        titles.Children.Add(titleRow);
        // CreatedAt is shifted to a fixed +05:00 offset before formatting, so the printed issue
        // day does not depend on the machine's time zone.
        titles.Children.Add(T("Issued " + doc.CreatedAt.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture), 8.0, FontWeights.Normal, Muted));

        // Identity block
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 2 * Dip, 0, 0) };
        // Six cells in a three-column UniformGrid give two rows of three. Admission number is not
        // passed through Or, so an empty one prints blank, and it alone is set monospace. Class
        // and section are joined and trimmed, so a class with no section prints just the class,
        // and both empty fall through to a dash.
        foreach (var (lh, value, mono) in new[] {
            ("ADMISSION NO", S(data, "admission_no"), true),
            ("DATE OF ADMISSION", Date(S(data, "admitted_on")), false),
            ("CLASS & SECTION", Or((S(data, "class") + " " + S(data, "section")).Trim()), false),
            ("ROLL NO", Or(S(data, "roll_no")), false),
            ("SESSION", Or(S(data, "session")), false),
            ("FAMILY CODE", Or(S(data, "family_code")), false),
        })
        {
            var cell = new StackPanel();
            cell.Children.Add(T(lh, 6.4, FontWeights.SemiBold, Muted));
            var v = T(value, 9.0, FontWeights.Bold, Ink);
            // A comma-separated family list lets WPF fall back to the second font if the first is
            // not installed.
            if (mono) v.FontFamily = new FontFamily("Cascadia Code, Consolas");
            cell.Children.Add(v);
            // Each cell carries its own half-point border, while the enclosing border added next
            // supplies the rounded outer frame.
            grid.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0.5), Padding = new Thickness(2 * Dip, 1.2 * Dip, 2 * Dip, 1.2 * Dip), Child = cell });
        }
        titles.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0.5), CornerRadius = new CornerRadius(3), Child = grid });
        top.Children.Add(titles);

        // The photo area is a 27 by 33 Dip dashed placeholder with a centred hint, top-aligned
        // beside the identity block.
        if (AdmissionShows(doc, "photo"))
        {
            var photo = new Grid { Width = 27 * Dip, Height = 33 * Dip, Margin = new Thickness(5 * Dip, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            photo.Children.Add(new System.Windows.Shapes.Rectangle { Stroke = Muted, StrokeThickness = 0.8, StrokeDashArray = new DoubleCollection { 4, 3 }, RadiusX = 6, RadiusY = 6 });
            var ph = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var hint = T("Paste a recent photograph here", 7, FontWeights.Normal, Muted);
            hint.TextAlignment = TextAlignment.Center;
            hint.Width = 22 * Dip;
            ph.Children.Add(hint);
            if (urdu) ph.Children.Add(new TextBlock { Text = "تصویر", FontFamily = Urdu, FontSize = 10.666666666666666, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center });
            photo.Children.Add(ph);
            Grid.SetColumn(photo, 1);
            top.Children.Add(photo);
        }
        page.Children.Add(new Border { Margin = new Thickness(0, Dip, 0, 0), Child = top });

        // The student form
        var student = new Grid();
        student.ColumnDefinitions.Add(new ColumnDefinition());
        // The fixed gutter column means paired fields use columns 0 and 2, never 1.
        student.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6 * Dip) /* gutter */ });
        student.ColumnDefinitions.Add(new ColumnDefinition());
        // Full name spans the sheet; data moves in pairs from there.
        var nameCell = AdmissionField("Name", "نام", S(data, "name"), true);
        // The Urdu name is attached by reaching into AdmissionField's result: it must be a Border
        // whose child is a Grid whose second child is a TextBlock; if that shape does not match,
        // or the Urdu name is empty, nothing is appended.
        if (AdmissionShows(doc, "urdu_names") && S(data, "name_ur") is { Length: > 0 } nu && nameCell is Border { Child: Grid cg3 } && cg3.Children[1] is TextBlock nameBlock3)
            nameBlock3.Inlines.Add(new System.Windows.Documents.Run("   " + nu) { FontFamily = Urdu, FontWeight = FontWeights.Normal });
        // Row 0 is the name, spanning both field columns and the gutter.
        student.RowDefinitions.Add(new RowDefinition());
        Grid.SetColumnSpan(nameCell, 3);
        student.Children.Add(nameCell);

        var pairs = new[] {
            AdmissionField("Father’s name", "والد کا نام", Or(S(data, "father_name")), false),
            AdmissionField("Gender", "جنس", S(data, "gender") switch { "M" => "Male", "F" => "Female", _ => "—" }, false),
            AdmissionField("Date of birth", "تاریخ پیدائش", Date(S(data, "dob")), false),
            AdmissionField("B-Form no", "ب فارم نمبر", Or(S(data, "b_form")), false),
            AdmissionField("Previous school", "سابقہ اسکول", Or(S(data, "previous_school")), false),
            AdmissionField("Campus", "کیمپس", S(data, "campus"), false),
        };
        // Even indices open a new row; the row is 1 + i / 2 and the column alternates between 0
        // and 2. For example, index 3 (B-Form) lands in row 2, column 2, so the six fields fill
        // rows 1 to 3.
        for (int i = 0; i < pairs.Length; i++)
        {
            if (i % 2 == 0) student.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(pairs[i], 1 + i / 2);
            Grid.SetColumn(pairs[i], i % 2 == 0 ? 0 : 2);
            student.Children.Add(pairs[i]);
        }
        page.Children.Add(Section("Student", "طالب علم", student));

        // Parents and guardians
        if (AdmissionShows(doc, "guardians"))
        {
            // The rights column is added here and its cell is added further down under the same
            // flag, keeping the header and each row at the same number of columns.
            bool showRights = AdmissionShows(doc, "rights");
            var cols = new List<(string, bool, GridLength)> {
                ("Name", false, new GridLength(2.2, GridUnitType.Star)), ("Relation", false, new GridLength(0.9, GridUnitType.Star)),
                ("CNIC", false, new GridLength(1.4, GridUnitType.Star)), ("Mobile", false, new GridLength(1.2, GridUnitType.Star)),
            };
            if (showRights) cols.Add(("Sees online", false, new GridLength(2.4, GridUnitType.Star)));
            var g = TableHeader(cols);
            // Maps rights codes to printed labels; a code not listed here is printed as it stands.
            var names = new Dictionary<string, string>
            {
                ["attendance"] = "Attendance", ["fees"] = "Fees", ["results"] = "Results", ["pay"] = "Pay online", ["leave"] = "Leave",
            };
            // Body rows are numbered from 1; if n is still 1 after the loop, no guardian was
            // listed and a placeholder row is added instead.
            int n = 1;
            if (data.TryGetProperty("guardians", out var gs) && gs.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var gp in gs.EnumerateArray())
                {
                    // The primary marker is shown only when the JSON value is literally true, not
                    // a string or number.
                    var nm = T(S(gp, "name") + (gp.TryGetProperty("primary", out var pr) && pr.ValueKind == System.Text.Json.JsonValueKind.True ? " · primary" : ""), 8.0, FontWeights.SemiBold, Ink);
                    if (AdmissionShows(doc, "urdu_names") && S(gp, "name_ur") is { Length: > 0 } gu) nm.Inlines.Add(new System.Windows.Documents.Run("  " + gu) { FontFamily = Urdu, FontWeight = FontWeights.Normal });
                    var cells = new List<FrameworkElement> {
                        nm, T(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(S(gp, "relation")), 8.0, FontWeights.Normal, Ink),
                        T(Or(S(gp, "cnic")), 8.0, FontWeights.Normal, Ink), T(Or(S(gp, "phone")), 8.0, FontWeights.Normal, Ink),
                    };
                    if (showRights)
                    {
                        // Each right is translated through the label map; a missing or non-array
                        // rights value, or an empty array, prints Nothing yet.
                        var rs = gp.TryGetProperty("rights", out var rr) && rr.ValueKind == System.Text.Json.JsonValueKind.Array
                            ? rr.EnumerateArray().Select(x => names.GetValueOrDefault(x.GetString() ?? "", x.GetString() ?? "")).ToList() : new List<string>();
                        cells.Add(T(rs.Count > 0 ? string.Join(", ", rs) : "Nothing yet", 8.0, FontWeights.Normal, Ink));
                    }
                    AddRow(g, n++, cells.ToArray(), true);
                }
            if (n == 1) AddRow(g, n, new[] { T("No guardian linked yet.", 8.0, FontWeights.Normal, Muted) }, false);
            page.Children.Add(Section("Parents / guardians", "والدین / سرپرست", g));
        }

        // Fee assessments carried at this admission
        if (AdmissionShows(doc, "fees") && data.TryGetProperty("fees", out var fees))
        {
            var fg = TableHeader(new List<(string, bool, GridLength)> { ("Fee", false, new GridLength(3, GridUnitType.Star)), ("Due", false, new GridLength(1.4, GridUnitType.Star)), ("Rs", true, new GridLength(1, GridUnitType.Star)) });
            int n = 1;
            if (fees.TryGetProperty("rows", out var rows) && rows.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var r in rows.EnumerateArray())
                {
                    // A year-month value gets -01 appended so it parses as the first of that
                    // month, and is shown after a middle dot as abbreviated month and year; an
                    // unparseable month is dropped silently.
                    string month = S(r, "month") is { Length: > 0 } m && DateTime.TryParse(m + "-01", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var mo)
                        ? " · " + mo.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "";
                    AddRow(fg, n++, new[] { T(S(r, "head") + month, 8.0, FontWeights.Normal, Ink), T(Date(S(r, "due_on")), 8.0, FontWeights.Normal, Ink), T(Rs(S(r, "amount")), 8.0, FontWeights.Normal, Ink, true) }, true);
                }
            // With no rows an explanatory line is shown; otherwise the total row prints the
            // payable field as given in the data, not a sum of the rows above.
            if (n == 1) AddRow(fg, n, new[] { T("No fee assessed — the class has no fee plan for this period.", 8.0, FontWeights.Normal, Muted) }, false);
            else AddRow(fg, n, new[] { T("Payable now", 9.0, FontWeights.Bold, Ink), new TextBlock(), T(Rs(S(fees, "payable")), 9.5, FontWeights.Bold, Ink, true) }, false);
            page.Children.Add(Section("Fees assessed on admission", "داخلے پر عائد فیس", fg));
        }

        // Documents brought and blanks to fill
        {
            // Both lists come from the layout, not the student data, and each is emptied when its
            // toggle is off, so the whole block disappears when both are empty.
            IReadOnlyList<string> checklist = AdmissionShows(doc, "checklist") ? Items(layer, "checklist") : Array.Empty<string>();
            IReadOnlyList<string> blanks = AdmissionShows(doc, "fields") ? Items(layer, "fields") : Array.Empty<string>();
            if (checklist.Count > 0 || blanks.Count > 0)
            {
                var second = new Grid();
                second.ColumnDefinitions.Add(new ColumnDefinition());
                // The gutter and second column exist only when both sections are present; a single
                // section takes the one full-width column.
                if (checklist.Count > 0 && blanks.Count > 0)
                {
                    second.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6 * Dip) /* gutter */ });
                    second.ColumnDefinitions.Add(new ColumnDefinition());
                }
                // box is the column for the next section: 0 at first, then 2 once the checklist
                // has taken column 0.
                int box = 0;
                if (checklist.Count > 0)
                {
                    var col = new StackPanel();
                    foreach (var it in checklist)
                    {
                        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0.5 * Dip, 0, 0.5 * Dip) };
                        row.Children.Add(new System.Windows.Shapes.Rectangle { Width = 3 * Dip, Height = 3 * Dip, Stroke = Muted, StrokeThickness = 0.8, Margin = new Thickness(0, 0, 2 * Dip, 0), VerticalAlignment = VerticalAlignment.Center });
                        row.Children.Add(T(it, 8.0, FontWeights.Normal, Ink));
                        col.Children.Add(row);
                    }
                    var s = Section("Documents to bring", "ساتھ لانے والی دستاویزات", col);
                    Grid.SetColumn(s, box);
                    second.Children.Add(s);
                    box = 2;
                }
                if (blanks.Count > 0)
                {
                    var col = new StackPanel();
                    foreach (var it in blanks) col.Children.Add(FillLine(it));
                    var s = Section("To be filled in by hand", "ہاتھ سے پُر کریں", col);
                    Grid.SetColumn(s, checklist.Count > 0 ? box : 0);
                    second.Children.Add(s);
                }
                page.Children.Add(second);
            }
        }

        // Declaration
        if (AdmissionShows(doc, "declaration"))
        {
            // The declaration text is taken from the layout's instructions; if that text is empty
            // the section is skipped even with the toggle on.
            string text = S(doc.Layout, "instructions");
            if (!string.IsNullOrEmpty(text))
                page.Children.Add(Section("Declaration", "اقرار نامہ",
                    new Border
                    {
                        BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(3 * Dip, 1.8 * Dip, 3 * Dip, 1.8 * Dip), Background = new SolidColorBrush(Color.FromRgb(250, 251, 252)),
                        Child = T(text, 8.0, FontWeights.Normal, Ink),
                    }));
        }

        // Signatures and office block
        var sig = new StackPanel { Margin = new Thickness(0, 6.5 * Dip, 0, 0) };
        // Signature labels come from the layout for this document kind, and the row appears only
        // when the layout's own signatures toggle, checked through PageLayout.Shows rather than
        // AdmissionShows, is on and at least one label exists.
        var signatures = PageLayout.Signatures("admission_form", doc.Layout);
        if (PageLayout.Shows(doc.Layout, "signatures") && signatures.Count > 0)
        {
            // One UniformGrid column per signature keeps all sign lines the same width.
            var line = new System.Windows.Controls.Primitives.UniformGrid { Columns = signatures.Count };
            foreach (var s in signatures)
                line.Children.Add(SignLine(s));
            sig.Children.Add(line);
        }
        if (AdmissionShows(doc, "office_box"))
        {
            var office = new StackPanel();
            office.Children.Add(BiRow("FOR OFFICE USE", "دفتری استعمال کے لیے", 8.0, Muted, FontWeights.Bold));
            var left = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            // Four fill lines in two columns form a two-by-two office grid.
            foreach (var it in new[] { "Form checked by", "Admission fee receipt no", "Entered in the admission register", "Date" })
                left.Children.Add(FillLine(it));
            office.Children.Add(left);
            var boxed = new Grid { Margin = new Thickness(0, 2 * Dip, 0, 0) };
            // The dashed rectangle and the padded border share one Grid cell, so the rectangle
            // stretches behind the content as its frame.
            boxed.Children.Add(new System.Windows.Shapes.Rectangle { Stroke = Muted, StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 4, 3 }, RadiusX = 5, RadiusY = 5 });
            boxed.Children.Add(new Border { Padding = new Thickness(3 * Dip, 1.6 * Dip, 3 * Dip, 2.2 * Dip), Child = office });
            sig.Children.Add(boxed);
        }

        var footer = PageLayout.FooterText(doc.Layout);
        if (!string.IsNullOrEmpty(footer))
            sig.Children.Add(new TextBlock { Text = footer, FontSize = 9.866666666666667, Foreground = Ink, FontFamily = Sans, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2 * Dip, 0, 0) });
        if (PageLayout.Shows(doc.Layout, "footer_note"))
            sig.Children.Add(Footer("DraraRix · admission form", $"{S(data, "admission_no")} · {copyKey}"));

        // The form, fitted to the copy's body.
        double innerW = width - 10 * Dip;
        var body = new Grid { Width = innerW, Tag = "admission-form" };
        // The star row takes any spare height once the body is given a fixed height, pushing the
        // signature panel in the auto row to the bottom.
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.Children.Add(page);
        Grid.SetRow(sig, 1);
        body.Children.Add(sig);
        double copyBody = height - 8 * Dip;
        // Measuring with unbounded height gives the form's natural height at the fixed width.
        body.Measure(new Size(innerW, double.PositiveInfinity));
        // If the form fits, its height is set to the full body height, so signatures sit at the
        // bottom, and the tuple just returns body after that assignment. Otherwise a DownOnly
        // uniform Viewbox shrinks it: a form 1.25 times too tall is scaled to 0.8 in both
        // directions, leaving it narrower than innerW and pinned to the top.
        FrameworkElement fitted = body.DesiredSize.Height <= copyBody ? (body.Height = copyBody, body).body : new Viewbox
        {
            Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            Width = innerW, Height = copyBody, VerticalAlignment = VerticalAlignment.Top, Child = body, Tag = "fitted",
        };
        // A white background is set explicitly so the copy prints on white whatever its container
        // draws behind it.
        return new Border { Padding = new Thickness(5 * Dip, 4 * Dip, 5 * Dip, 4 * Dip), Background = Brushes.White, Child = fitted };
    }
}
