/*
 * Draws one calendar month as a title line plus a seven-column grid of day cells, rebuilding its
 * content each time Month or Days changes. Both dependency properties send their change callback
 * to Build, which clears the single StackPanel child and refills it, so nothing from an earlier
 * month lingers. Days maps a date to a kind string that picks the cell's fill and text colour, and
 * dates missing from the map or a null map give a clear cell. The control hosts that StackPanel as
 * its only visual and logical child and passes measure and arrange straight to it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Controls;

/// <summary>One month of day-coloured cells — the photographed register.</summary>
/// <remarks>Cells: coloured by attendance kind, unmarked hatched, days without an entry left clear.</remarks>
public sealed class MonthCalendar : Control
{
    public DateOnly Month
    {
        get => (DateOnly)GetValue(MonthProperty);
        set => SetValue(MonthProperty, value);
    }

    public System.Collections.Generic.IReadOnlyDictionary<DateOnly, string> Days
    {
        get => (System.Collections.Generic.IReadOnlyDictionary<DateOnly, string>)GetValue(DaysProperty);
        set => SetValue(DaysProperty, value);
    }

    /// <summary>
    /// A default DateOnly leaves the control empty; see Build.
    /// </summary>
    public static readonly DependencyProperty MonthProperty =
        DependencyProperty.Register(nameof(Month), typeof(DateOnly), typeof(MonthCalendar),
            new PropertyMetadata(default(DateOnly), (d, _) => ((MonthCalendar)d).Build()));

    public static readonly DependencyProperty DaysProperty =
        DependencyProperty.Register(nameof(Days), typeof(System.Collections.Generic.IReadOnlyDictionary<DateOnly, string>),
            typeof(MonthCalendar), new PropertyMetadata(null, (d, _) => ((MonthCalendar)d).Build()));

    /// <summary>
    /// Frozen so these shared static brushes are immutable and can be used by every instance
    /// without change tracking.
    /// </summary>
    private static readonly Brush Teal = Frozen("#0D9488"),
        Amber = Frozen("#F59E0B"), Sky = Frozen("#0EA5E9"), Red = Frozen("#EF4444"),
        Hatch = MakeHatch();

    private readonly StackPanel _root = new();

    public MonthCalendar()
    {
        // Registering _root as both visual and logical child is what lets it render and be found
        // by tree walks and layout.
        AddVisualChild(_root);
        AddLogicalChild(_root);
    }

    /// <summary>
    /// WPF is told there is exactly one visual, and _root is returned whatever index is asked for.
    /// </summary>
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _root;
    protected override Size MeasureOverride(Size constraint) { _root.Measure(constraint); return _root.DesiredSize; }
    protected override Size ArrangeOverride(Size arrangeBounds) { _root.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

    /// <summary>
    /// FindResource throws when the key is absent, so Build depends on these brushes being defined
    /// in application resources.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    private static Brush Frozen(string hex) { var b = (Brush)new BrushConverter().ConvertFromString(hex)!; b.Freeze(); return b; }

    /// <summary>
    /// Builds a 6x6 tile of a light square crossed by one diagonal stroke, tiled in absolute units
    /// so stripe spacing stays fixed whatever the cell size.
    /// </summary>
    private static Brush MakeHatch()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(Frozen("#EEF1F5"), null,
            new RectangleGeometry(new Rect(0, 0, 6, 6))));
        group.Children.Add(new GeometryDrawing(null, new Pen(Frozen("#D5DBE3"), 1),
            new LineGeometry(new Point(0, 6), new Point(6, 0))));
        var brush = new DrawingBrush(group) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 6, 6), ViewportUnits = BrushMappingMode.Absolute };
        brush.Freeze();
        return brush;
    }

    private void Build()
    {
        // Clearing before the default check means resetting Month empties the control instead of
        // leaving the old month showing.
        _root.Children.Clear();
        if (Month == default) return;
        // Normalised to day 1, so any date inside Month yields the same layout.
        var first = new DateOnly(Month.Year, Month.Month, 1);
        var culture = L.Instance.Culture;
        _root.Children.Add(new TextBlock
        {
            Text = first.ToString("MMMM yyyy", culture),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("Navy900Brush"),
            Margin = new Thickness(0, 0, 0, 8),
        });

        var grid = new UniformGrid { Columns = 7 };
        // Headers start on Monday, matching the padding below.
        foreach (var d in new[] { "M", "T", "W", "T", "F", "S", "S" })
            grid.Children.Add(new TextBlock
            {
                Text = d, FontSize = 10, Foreground = Res("Ink400Brush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
            });

        // Pad so day 1 lands under its weekday.
        var offset = ((int)first.DayOfWeek + 6) % 7;
        // DayOfWeek counts Sunday as 0, so adding 6 mod 7 makes Monday 0: a month starting on
        // Sunday gets 6 blank cells, one starting on Monday gets none.
        for (var p = 0; p < offset; p++) grid.Children.Add(new Border());

        // The loop stops once AddDays crosses into the next month, giving 28 to 31 cells without a
        // days-in-month lookup.
        for (var day = first; day.Month == first.Month; day = day.AddDays(1))
        {
            // Kinds match case-sensitively; an unknown string falls to the clear default cell, the
            // same as a missing date.
            string? kind = Days != null && Days.TryGetValue(day, out var k) ? k : null;
            var (fill, fore) = kind switch
            {
                "present" => (Teal, Brushes.White),
                "late" => (Amber, Brushes.White),
                "leave" => (Sky, Brushes.White),
                "absent" => (Red, Brushes.White),
                "unmarked" => (Hatch, Res("Ink500Brush")),
                _ => (Brushes.Transparent, Res("Ink400Brush")),
            };
            // The tooltip title-cases the kind with the current culture, so "late" is looked up as
            // "Late"; only the four recorded kinds get semi-bold day numbers.
            var cell = new Border
            {
                Background = fill,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(2),
                Height = 24,
                ToolTip = day.ToString("ddd dd MMM", culture) + (kind == null ? "" : " · " + L.Instance.Get(culture.TextInfo.ToTitleCase(kind))),
                Child = new TextBlock
                {
                    Text = day.Day.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = 10,
                    FontWeight = kind is "present" or "late" or "leave" or "absent" ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = fore,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            grid.Children.Add(cell);
        }
        _root.Children.Add(grid);
    }
}
