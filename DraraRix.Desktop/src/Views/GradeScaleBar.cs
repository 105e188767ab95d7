using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

/// <summary>
/// A read-only proportional stacked strip: each child is sized by the weight of
/// its segment. Segments that would fall below the minimum width are arranged
/// at that minimum and the remaining width is shared among the wider ones.
/// </summary>
public sealed class GradeScaleBar : Panel
{
    /// <summary>
    /// Width in device-independent units given to any segment whose proportional share would be
    /// narrower than this.
    /// </summary>
    private const double MinBlock = 28;

    /// <summary>
    /// Children without a GradeScaleSegment data context count as weight 1, so they still get a
    /// share.
    /// </summary>
    private static double Weight(UIElement child) =>
        (child as FrameworkElement)?.DataContext is GradeScaleSegment segment ? segment.Weight : 1;

    protected override Size MeasureOverride(Size available)
    {
        double height = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Children are measured with unbounded width because their width is decided in
            // arrange, not by what they ask for.
            child.Measure(new Size(double.PositiveInfinity, available.Height));
            height = Math.Max(height, child.DesiredSize.Height);
        }

        // Under unbounded width the bar asks for 60 per child, e.g. five segments request 300.
        return new Size(double.IsInfinity(available.Width) ? InternalChildren.Count * 60 : available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var children = InternalChildren.Cast<UIElement>().ToList();
        double total = children.Sum(Weight);
        // Rounded clip keeps the outer segments' corners inside the strip.
        Clip = new RectangleGeometry(new Rect(0, 0, final.Width, final.Height), 6, 6);
        // With no positive total weight, children are left unarranged rather than dividing by
        // zero.
        if (total <= 0)
        {
            return final;
        }

        double[] proportional = children.Select(c => final.Width * Weight(c) / total).ToArray();
        bool[] small = proportional.Select(w => w < MinBlock).ToArray();
        // Example: width 200, weights 1 and 9 give 20 and 180; the first is small, so 28 is
        // reserved.
        double reserved = small.Count(b => b) * MinBlock;
        double wideWeight = children.Where((_, i) => !small[i]).Sum(Weight);
        double x = 0;
        for (int i = 0; i < children.Count; i++)
        {
            // Wide segments split what remains after the reserve by their own weights; in the
            // example the second gets 172. If every segment is small, each gets the minimum and
            // the strip may overflow the clip.
            double width = small[i] ? MinBlock : wideWeight > 0 ? Math.Max(0, final.Width - reserved) * Weight(children[i]) / wideWeight : MinBlock;
            children[i].Arrange(new Rect(x, 0, width, final.Height));
            x += width;
        }

        return final;
    }
}
