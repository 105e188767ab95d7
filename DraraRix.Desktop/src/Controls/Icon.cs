using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Controls;

/// <summary>
/// One mark from the Phosphor icon font, drawn in the current foreground.
/// </summary>
public sealed class Icon : TextBlock
{
    /// <summary>
    /// An unknown or null kind shows no glyph rather than failing.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Icon),
            new PropertyMetadata("", (d, e) =>
            {
                ((Icon)d).Text = PhosphorGlyphs.Map.TryGetValue((string?)e.NewValue ?? "", out var c)
                    ? c.ToString() : "";
            }));

    /// <summary>A directional mark (an arrow, a chevron) reverses in a right-to-left reading flow.</summary>
    public static readonly DependencyProperty FlipsInRtlProperty =
        DependencyProperty.Register(nameof(FlipsInRtl), typeof(bool), typeof(Icon),
            new PropertyMetadata(false, (d, _) => ((Icon)d).Mirror()));

    /// <summary>
    /// Centring the origin makes the mirror flip in place instead of shifting the glyph by its own
    /// width.
    /// </summary>
    public Icon()
    {
        RenderTransformOrigin = new Point(0.5, 0.5);
        // Subscribing on Loaded and dropping on Unloaded keeps the shared language object from
        // holding unloaded icons alive; Mirror runs again on each load to catch a language switch
        // made while unloaded.
        Loaded += (_, _) =>
        {
            L.Instance.PropertyChanged += LanguageChanged;
            Mirror();
        };
        Unloaded += (_, _) => L.Instance.PropertyChanged -= LanguageChanged;
    }

    private void LanguageChanged(object? sender, PropertyChangedEventArgs e) => Mirror();

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public bool FlipsInRtl { get => (bool)GetValue(FlipsInRtlProperty); set => SetValue(FlipsInRtlProperty, value); }

    /// <summary>
    /// Flipped by hand, not inherited from FlowDirection: the glyph itself stays left-to-right and only a
    /// directional mark is mirrored, about its own centre, while Urdu is in use.
    /// </summary>
    private void Mirror()
    {
        // The flow is forced left-to-right so an inherited right-to-left flow cannot mirror the
        // glyph a second time.
        FlowDirection = FlowDirection.LeftToRight;
        RenderTransform = FlipsInRtl && L.Instance.IsUrdu
            ? new ScaleTransform(-1, 1)
            : Transform.Identity;
    }
}
