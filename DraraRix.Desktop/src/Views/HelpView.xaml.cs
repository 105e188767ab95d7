/*
 * Keeps the help page's navigation panel in view while the surrounding page scrolls. On load it
 * finds the nearest ancestor ScrollViewer other than NavScroll and listens to that viewer's scroll
 * and size changes. On each change it recomputes Nav's maximum height and NavShift's vertical
 * offset. Unloading removes those handlers, and link clicks in Body are forwarded to the view
 * model's Follow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class HelpView : UserControl
{
    private ScrollViewer? _page;

    public HelpView()
    {
        InitializeComponent();
        Body.LinkClicked += url => (DataContext as HelpViewModel)?.Follow(url);
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        SizeChanged += (_, _) => Keep();
    }

    private void Attach()
    {
        // Clearing any earlier subscription first stops a repeated Loaded from attaching the
        // handlers twice.
        Detach();
        for (DependencyObject? node = this; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is ScrollViewer viewer && viewer != NavScroll)
            {
                _page = viewer;
                break;
            }
        }

        // With no scrolling ancestor nothing is subscribed, so Keep returns without doing
        // anything.
        if (_page is null)
        {
            return;
        }

        _page.ScrollChanged += OnPageScroll;
        _page.SizeChanged += OnPageSize;
        Keep();
    }

    private void Detach()
    {
        if (_page is null)
        {
            return;
        }

        _page.ScrollChanged -= OnPageScroll;
        _page.SizeChanged -= OnPageSize;
        _page = null;
    }

    private void OnPageScroll(object sender, ScrollChangedEventArgs e) => Keep();
    private void OnPageSize(object sender, SizeChangedEventArgs e) => Keep();

    private void Keep()
    {
        if (_page is null)
        {
            return;
        }

        // pageTop is this control's top in the page's scrolled content coordinates, so it stays
        // the same as the page scrolls.
        double pageTop = TranslatePoint(new Point(0, 0), _page).Y + _page.VerticalOffset;
        // The limit is the viewport height less 24 and any visible gap above the control, but
        // never below 240. For example, viewport 800, pageTop 100 and offset 300 give 776.
        Nav.MaxHeight = Math.Max(240, _page.ViewportHeight - 24 - Math.Max(0, pageTop - _page.VerticalOffset));
        double travel = Math.Max(0, ActualHeight - Nav.ActualHeight);
        // Nav follows the scroll 16 below the viewport top, clamped to the space below it. For
        // example, offset 300 and pageTop 100 give 216.
        NavShift.Y = Math.Clamp(_page.VerticalOffset - pageTop + 16, 0, travel);
    }
}
