/*
 * Shows a workflow status as a styled badge with an icon and a translated label. Setting Status,
 * or any PropertyChanged from L.Instance, reruns Refresh. Refresh sets the style resource, the
 * icon kind and the label text together.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Views;

/// <summary>Draft / submitted / approved badge.</summary>
public sealed class ExamStatusBadge : Border
{
    /// <summary>Bound workflow status: draft, submitted or approved.</summary>
    public string Status
    {
        get => (string)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    /// <summary>
    /// The change callback keeps the badge in step with bindings. The null default raises no
    /// change, so the constructor calls Refresh itself.
    /// </summary>
    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
        nameof(Status),
        typeof(string),
        typeof(ExamStatusBadge),
        new PropertyMetadata(null, (d, _) => ((ExamStatusBadge)d).Refresh()));

    private readonly DraraRix.Desktop.Controls.Icon _icon = new() { FontSize = 12, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Controls.TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center };

    public ExamStatusBadge()
    {
        Child = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal }.Also(p =>
        {
            p.Children.Add(_icon);
            p.Children.Add(_text);
        });
        L.Instance.PropertyChanged += (_, _) => Refresh();
        Refresh();
    }

    private void Refresh()
    {
        // Only the exact lowercase values match; null, unknown or differently cased status shows
        // as Draft.
        var (style, icon, label) = Status switch
        {
            "approved" => ("Badge.Success", "seal-check", "Approved"),
            "submitted" => ("Badge.Info", "paper-plane-tilt", "Submitted"),
            _ => ("Badge.Warning", "pencil-simple", "Draft"),
        };
        Style = (Style)Application.Current.FindResource(style);
        _icon.Kind = icon;
        _text.Text = L.Instance.Get(label);
    }
}
