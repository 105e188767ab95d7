/*
 * Builds a horizontal English/Urdu pair of link-styled buttons split by a grey dot, and clicking
 * one calls L.Instance.Use with its locale. While loaded it listens to L.Instance.PropertyChanged
 * and repaints, so the active language's button is dark and the other soft. Unloaded removes the
 * handler, so the shared L.Instance stops referencing this control.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Controls;

/// <summary>
/// Secondary "اردو / English" switch: the current language stays dark, the other reads as a low-tone link.
/// </summary>
public sealed class LanguageSwitch : StackPanel
{
    private readonly Button _en, _ur;

    public LanguageSwitch()
    {
        Orientation = Orientation.Horizontal;
        // Style and font are resource references, applied per button.
        _en = Make("EN", "en", "FontSans");
        _ur = Make("اردو", "ur", "FontUrdu");
        Children.Add(_en);
        Children.Add(new TextBlock { Text = "·", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 2, 0), Foreground = (Brush)new SolidColorBrush(Color.FromRgb(203, 210, 221)) });
        Children.Add(_ur);

        // Painting on Loaded as well as on change means the colours are right before any change is
        // raised.
        Loaded += (_, _) => { L.Instance.PropertyChanged += Changed; Paint(); };
        Unloaded += (_, _) => L.Instance.PropertyChanged -= Changed;
    }

    private Button Make(string text, string locale, string font)
    {
        var b = new Button
        {
            Content = text,
            Padding        = new Thickness(6, 2, 6, 2),
            FontSize       = 12,
            FontWeight     = FontWeights.SemiBold,
            Cursor         = Cursors.Hand
        };
        // Resource references are resolved from the application's resources rather than fixed
        // values set here.
        b.SetResourceReference(StyleProperty, "Btn.Link");
        b.SetResourceReference(Control.FontFamilyProperty, font);
        b.Click += (_, _) => L.Instance.Use(locale);
        return b;
    }

    private void Changed(object? sender, PropertyChangedEventArgs e) => Paint();

    /// <summary>
    /// Any raised property repaints, not only a language switch; with IsUrdu true, _ur gets the
    /// dark ink and _en the soft grey.
    /// </summary>
    private void Paint()
    {
        var ink = new SolidColorBrush(Color.FromRgb(13, 48, 73));
        var soft = new SolidColorBrush(Color.FromRgb(152, 162, 179));
        _en.Foreground = L.Instance.IsUrdu ? soft : ink;
        _ur.Foreground = L.Instance.IsUrdu ? ink : soft;
    }
}
