/*
 * Builds the WPF visuals for a printable route sheet, and the layout rules for a payment slip,
 * from JSON values. For the route sheet, a caller calls Header once, Stop for each stop element
 * and Footer once. Stop calls Table for a fresh grid and Row for each rider. All three share width
 * and cols, which must be set before any of them runs. PaymentSlip holds flags that decide which
 * of four caller-built sections appear and how each amount label is worded.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;

namespace DraraRix.Desktop.Services;

public static partial class DocumentPages
{
    // ---------- Route sheet ----------
    private sealed class RouteSheet
    {
        public JsonElement b;
        public JsonElement d;
        /// <summary>
        /// Page width; Table and Row both subtract the same 68.03 from it, so the weighted column
        /// widths and the dotted rules match.
        /// </summary>
        public double width;
        /// <summary>
        /// Relative weights for the first five columns. Only the count of later entries matters,
        /// since each of them gets a fixed 34.02 width; seven entries match the seven headers and
        /// the tick columns 5 and 6 used by Row.
        /// </summary>
        public double[] cols = Array.Empty<double>();

        internal FrameworkElement Header()
        {
            var root = new Grid { Margin = new Thickness(0, 0, 0, 18.897637795275593) };
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            left.Children.Add(Tx(S(b, "school_name"), 14, FontWeights.Bold));
            // The phone and its " · " separator are added only when the phone value is non-empty,
            // so a null or empty phone leaves just the campus name.
            left.Children.Add(Tx($"{S(b, "campus_name")}{(string.IsNullOrEmpty(S(b, "campus_phone")) ? "" : " · " + S(b, "campus_phone"))}", 8.5, color: Muted));
            root.Children.Add(left);

            var right = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(22.67716535433071, 0, 0, 0) };
            right.Children.Add(Tx(S(d, "route"), 12, FontWeights.Bold, align: TextAlignment.Right));
            right.Children.Add(Tx(S(d, "subtitle"), 8.5, color: Muted, align: TextAlignment.Right));
            right.Children.Add(Tx(S(d, "driver_line"), 8.5, color: Muted, align: TextAlignment.Right));
            // Column 1 is Auto-sized, so the right block takes its text width and the left block
            // fills the rest.
            Grid.SetColumn(right, 1);
            root.Children.Add(right);

            return new Border { BorderBrush = Navy, BorderThickness = new Thickness(0, 0, 0, 2), Padding = new Thickness(0, 0, 0, 11.338582677165356), Margin = new Thickness(0, 0, 0, 18.897637795275593), Child = root };
        }

        internal Grid Table()
        {
            var t = new Grid();
            // Example: width 800 and cols {3,1,2,2,2,1,1} give totalW 731.97 and fixedSum 10.
            // Column 0 is then 219.59 and columns 1 to 4 are 73.20 or 146.39, so the five weighted
            // columns sum to totalW, and the two fixed columns add 68.03 on top.
            var totalW = width - 68.03149606299213;
            var fixedSum = cols.Take(5).Sum();
            for (int c = 0; c < cols.Length; c++)
                t.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c < 5 ? totalW * cols[c] / fixedSum : 34.01574803149607) });
            // Row 0 holds the headers; Row appends each later row below it.
            t.RowDefinitions.Add(new RowDefinition());
            var heads = new[] { "Student", "Class", "Parent", "Mobile", "Trips", "AM", "PM" };
            for (int c = 0; c < heads.Length; c++)
            {
                var label = Tx(heads[c].ToUpperInvariant(), 7.5, FontWeights.Bold, Muted);
                // NoWrap keeps short labels such as AM on one line in the narrow fixed columns.
                label.TextWrapping = TextWrapping.NoWrap;
                var h = new Border { Padding = new Thickness(5.669291338582678), BorderBrush = TrRule, BorderThickness = new Thickness(0, 0, 0, 1), Child = label };
                Grid.SetColumn(h, c); t.Children.Add(h);
            }
            return t;
        }

        internal void Row(Grid t, IReadOnlyList<string> cells, bool firstRow, bool empty)
        {
            // The new row's index is the count before adding, so each call appends below the
            // previous one.
            var row = t.RowDefinitions.Count;
            t.RowDefinitions.Add(new RowDefinition());
            if (empty)
            {
                // Placeholder for a stop with no riders: a single dash spanning every column in
                // place of the cells and tick boxes.
                var e = new Border { Padding = new Thickness(5.669291338582678, 4.913385826771655, 5.669291338582678, 4.913385826771655), Child = Tx("—", 8.5, color: Muted) };
                Grid.SetRow(e, row);
                Grid.SetColumnSpan(e, cols.Length);
                t.Children.Add(e);
            }
            else
            {
                // Needs at least five entries in cells; only the first cell is bold.
                for (int c = 0; c < 5; c++)
                {
                    var cell = new Border { Padding = new Thickness(5.669291338582678, 4.913385826771655, 5.669291338582678, 4.913385826771655), Child = Tx(cells[c], 9, c == 0 ? FontWeights.Bold : FontWeights.Normal) };
                    Grid.SetRow(cell, row); Grid.SetColumn(cell, c); t.Children.Add(cell);
                }
                for (int c = 5; c < 7; c++)
                {
                    // Every box has left and bottom borders, but a top border only on the first
                    // row and a right border only in column 6. Adjoining boxes therefore draw each
                    // shared edge once and form one grid of squares.
                    var tick = new Border { BorderBrush = TrTick, BorderThickness = new Thickness(1, firstRow ? 1 : 0, c == 6 ? 1 : 0, 1) };
                    Grid.SetRow(tick, row); Grid.SetColumn(tick, c); t.Children.Add(tick);
                }
            }
            // The dotted rule covers only the five text columns and is bottom-aligned to underline
            // the row; the placeholder row gets one too.
            var rule = new Line { X1 = 0, X2 = width - 68.03149606299213, Stroke = TrDots, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 1, 2 }, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetRow(rule, row); Grid.SetColumnSpan(rule, 5); t.Children.Add(rule);
        }

        internal FrameworkElement Stop(JsonElement s)
        {
            var section = new StackPanel { Margin = new Thickness(0, 0, 0, 18.897637795275593) };
            var bandInner = new DockPanel { Background = Navy, Margin = new Thickness(0, 0, 0, 5.669291338582678) };
            var bandRight = Tx($"pick-up {S(s, "pickup")} · drop {S(s, "drop")}", 10.5, FontWeights.Bold, WpfBrushes.White);
            // Docked right before the name is added, because the last child of a DockPanel fills
            // the remaining space.
            DockPanel.SetDock(bandRight, Dock.Right);
            bandInner.Children.Add(bandRight);
            bandInner.Children.Add(Tx($"{S(s, "sequence")}. {S(s, "name")}", 10.5, FontWeights.Bold, WpfBrushes.White));
            var band = new Border
            {
                Background = Navy,
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(9.448818897637796, 4.535433070866142, 9.448818897637796, 4.535433070866142),
                Child = bandInner,
                Margin = new Thickness(0, 0, 0, 5.669291338582678),
            };
            section.Children.Add(band);
            bandInner.Margin = new Thickness(0);

            var head_table = Table();
            var riders = Arr(s, "riders").ToList();
            // The placeholder counts as the first row; with empty set, Row never reads the cells
            // array.
            if (riders.Count == 0)
                Row(head_table, Array.Empty<string>(), true, true);
            for (int i = 0; i < riders.Count; i++)
            {
                var r = riders[i];
                // Order must match the header order; i == 0 gives only the first rider the top
                // tick borders.
                Row(head_table, new[] { S(r, "full_name"), S(r, "section"), S(r, "guardian_name"), S(r, "guardian_phone"), S(r, "trip_label") }, i == 0, false);
            }
            section.Children.Add(head_table);
            return section;
        }

        internal FrameworkElement Footer()
        {
            var foot = new StackPanel();
            foot.Children.Add(Tx(S(d, "instructions"), 8.5, color: Muted));
            var signs = new Grid { Margin = new Thickness(0, 60.472440944881896, 0, 0) };
            // Null strings become empty, so a null entry still reserves a signature column.
            var names = Arr(d, "signatures").Select(x => x.GetString() ?? "").ToList();
            for (int h = 0; h < names.Count; h++)
            {
                signs.ColumnDefinitions.Add(new ColumnDefinition());
                var line = new Border { Width = 170.07874015748033, BorderBrush = TrRule, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, Dip, 0, 0) };
                // The first line aligns left, the last right and any others centered; a single
                // name counts as first and aligns left.
                line.HorizontalAlignment = h == 0 ? HorizontalAlignment.Left : h == names.Count - 1 ? HorizontalAlignment.Right : HorizontalAlignment.Center;
                line.Child = Tx(names[h], 8.5, color: Muted, align: TextAlignment.Center);
                Grid.SetColumn(line, h);
                signs.Children.Add(line);
            }
            foot.Children.Add(signs);
            return foot;
        }
    }

    // ---------- Finance payment slip ----------
    private sealed class PaymentSlip
    {
        public bool rows;
        public bool showBalance;
        public bool legacy;
        public bool refund;
        public JsonElement d;

        internal FrameworkElement[] Sections(FrameworkElement who, FrameworkElement parts, FrameworkElement amounts, FrameworkElement bal)
        {
            // Order is fixed: who, then parts only when rows is set, then amounts, then bal only
            // when showBalance is set; unused arguments are dropped.
            var list = new List<FrameworkElement> { who };
            if (rows)
                list.Add(parts);
            list.Add(amounts);
            if (showBalance)
                list.Add(bal);
            return list.ToArray();
        }

        internal string AmountLine(string l, int i)
        {
            // Example: l "Paid by", i 0, not legacy, payer name "N" gives "Paid by: N". With
            // legacy and refund, index 0 becomes "Received by" with no suffix, because by needs
            // !legacy. Index 1 gets the cashier suffix, and other indexes return l alone.
            var prefix = (legacy && i == 0) && refund ? "Received by" : l;
            var by = i == 0 && !legacy && !string.IsNullOrEmpty(S(d, "payer_name")) ? $": {S(d, "payer_name")}" : "";
            var cash = i == 1 && !string.IsNullOrEmpty(S(d, "cashier")) ? $": {S(d, "cashier")}" : "";
            return $"{prefix}{by}{cash}";
        }
    }
}
