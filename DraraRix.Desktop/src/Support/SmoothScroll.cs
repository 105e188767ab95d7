/*
 * Replaces a ScrollViewer's wheel scrolling with an eased glide. Setting Factor above zero
 * subscribes a wheel handler, which turns each tick into a clamped target offset and then moves
 * toward it on every rendered frame until it arrives.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DraraRix.Desktop.Support;

public static class SmoothScroll
{
    private sealed class Glide { public double Target; public bool Running; }
    /// <summary>
    /// Keys are held weakly, so a viewer's glide state goes away with the viewer.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, Glide> Glides = [];

    public static readonly DependencyProperty FactorProperty =
        DependencyProperty.RegisterAttached("Factor", typeof(double), typeof(SmoothScroll),
            new PropertyMetadata(0.0, OnFactorChanged));

    public static double GetFactor(DependencyObject o) => (double)o.GetValue(FactorProperty);
    public static void SetFactor(DependencyObject o, double value) => o.SetValue(FactorProperty, value);

    private static void OnFactorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;
        // Unsubscribing first keeps repeated changes from attaching the handler twice.
        sv.PreviewMouseWheel -= OnWheel;
        if ((double)e.NewValue > 0) sv.PreviewMouseWheel += OnWheel;
    }

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer sv || e.Handled || sv.ScrollableHeight <= 0) return;
        e.Handled = true;
        var glide = Glides.GetValue(sv, _ => new Glide());
        // Keep gliding toward the growing goal — consecutive wheel ticks add up
        // instead of first snapping to the position the glide has reached.
        var origin = glide.Running ? glide.Target : sv.VerticalOffset;
        // A positive Delta means wheel up, so it lowers the offset; Delta 120 with Factor 0.5
        // moves the target 60 up.
        glide.Target = Math.Clamp(origin - e.Delta * GetFactor(sv), 0, sv.ScrollableHeight);
        // A running glide reads the new target on its next frame, so only one Step is subscribed
        // at a time.
        if (glide.Running) return;
        glide.Running = true;
        CompositionTarget.Rendering += Step;

        void Step(object? s, EventArgs a)
        {
            var delta = glide.Target - sv.VerticalOffset;
            // Within half a unit, or once the viewer unloads, it stops and unsubscribes.
            if (Math.Abs(delta) < 0.5 || !sv.IsLoaded)
            {
                if (sv.IsLoaded) sv.ScrollToVerticalOffset(glide.Target);
                glide.Running = false;
                CompositionTarget.Rendering -= Step;
                return;
            }
            // Each frame covers 28% of the remaining distance, easing out: 100 left becomes 72,
            // then about 52.
            sv.ScrollToVerticalOffset(sv.VerticalOffset + delta * 0.28);
        }
    }
}
