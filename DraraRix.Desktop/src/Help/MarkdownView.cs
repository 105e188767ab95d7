using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Help;

/// <summary>
/// Renders a <see cref="HelpArticle"/> with the app's own type: headings, paragraphs, lists, tables, screenshots
/// and inline links. Links are emitted as Hyperlinks that raise <see cref="LinkClicked"/>.
/// </summary>
/// <remarks>
/// Words are looked up through the string table before they are laid out. The renderer itself knows nothing
/// about the body: it only flows the parser's blocks.
/// </remarks>
public sealed class MarkdownView : ContentControl
{
    /// <summary>
    /// Setting a different article rebuilds the whole view; setting null clears the content.
    /// </summary>
    public static readonly DependencyProperty ArticleProperty =
        DependencyProperty.Register(nameof(Article), typeof(HelpArticle), typeof(MarkdownView),
            new PropertyMetadata(null, (d, _) => ((MarkdownView)d).Build()));

    // Rebuild when the shared images arrive. A binding on Article cannot do this: Article is the same article
    // instance either way, and WPF ignores a same-value set.
    public static readonly DependencyProperty VersionProperty =
        DependencyProperty.Register(nameof(Version), typeof(int), typeof(MarkdownView),
            new PropertyMetadata(0, (d, _) => ((MarkdownView)d).Build()));

    public HelpArticle? Article
    {
        get => (HelpArticle?)GetValue(ArticleProperty);
        set => SetValue(ArticleProperty, value);
    }

    public int Version
    {
        get => (int)GetValue(VersionProperty);
        set => SetValue(VersionProperty, value);
    }

    public event Action<string>? LinkClicked;

    private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// Resolve the authored English against the string table, then fill its placeholders.
    /// </summary>
    private static string Text(string english) => HelpMarkdown.Fill(L.Instance.Get(english));

    /// <summary>
    /// Rebuilds from scratch on every call, discarding the previous panel, so handlers on old
    /// hyperlinks go with it.
    /// </summary>
    private void Build()
    {
        var article = Article;
        if (article is null) { Content = null; return; }

        var panel = new StackPanel();
        // Only the first rendered block counts as leading: blocks that render nothing are skipped
        // before the flag clears, so a heading after a missing screenshot still loses its top
        // margin.
        var lead = true;
        foreach (var block in article.Blocks)
        {
            var element = Element(block);
            if (element is null) continue;
            if (lead)
            {
                // A leading heading drops its top margin.
                if (element is FrameworkElement fe && block is MdHeading)
                    fe.Margin = new Thickness(0, 0, 0, fe.Margin.Bottom);
            }
            panel.Children.Add(element);
            lead = false;
        }
        Content = panel;
    }

    /// <summary>
    /// Unknown block types map to null and are skipped by the caller, so a new parser block renders
    /// nothing until it gets a case here.
    /// </summary>
    private UIElement? Element(MdBlock block) => block switch
    {
        MdHeading h    => Heading(h),
        MdParagraph p  => Para(p.Text, new Thickness(0, 0, 0, 14)),
        MdList { Ordered: true } l  => Steps(l),
        MdList l                    => Bullets(l),
        MdTable t      => Table(t),
        MdShot s       => Shot(s.Key),
        _              => null
    };

    // ---------------------------------------------------------------- blocks

    private TextBlock Heading(MdHeading h)
    {
        var t = Line(Text(h.Text));
        t.FontFamily = (FontFamily)Application.Current.FindResource(
            L.Instance.IsUrdu ? "FontUrdu" : "FontDisplay");
        t.FontWeight = FontWeights.SemiBold;
        // Level 2 is the larger size; every other level, including 1, gets the smaller one.
        t.FontSize = h.Level == 2 ? 18.5 : 15.5;
        t.Foreground = Res("Navy900Brush");
        t.Margin = new Thickness(0, 32, 0, 12);
        return t;
    }

    private TextBlock Para(string md, Thickness margin)
    {
        var t = Line(Text(md));
        t.Margin = margin;
        return t;
    }

    /// <summary>
    /// One paragraph of inlines → one TextBlock. Bold/italic/code are typed; a link is a Hyperlink that fires
    /// the callback, so the click goes through the app.
    /// </summary>
    private TextBlock Line(string md)
    {
        // Urdu script needs the taller line height.
        var t = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14.5,
            LineHeight = L.Instance.IsUrdu ? 31 : 24,
            Foreground = Res("Ink700Brush")
        };

        // Each inline part is wrapped innermost first, so a bold italic link becomes
        // Hyperlink(Italic(Bold(Run))).
        foreach (var part in HelpMarkdown.Inlines(md))
        {
            // Build the inner run first and wrap it (run → Bold → Italic → Link).
            Inline node = new Run(part.Text);

            // A code part replaces the plain run rather than wrapping it, so its mono font and
            // left-to-right flow sit on the innermost element.
            if (part.Code)
            {
                node = new Run(part.Text)
                {
                    FontFamily = (FontFamily)Application.Current.FindResource("FontMono"),
                    FontSize = 12.5,
                    Background = Res("Ink100Brush"),
                    Foreground = Res("Navy900Brush"),
                    // Code stays left-to-right even inside Urdu prose.
                    FlowDirection = FlowDirection.LeftToRight
                };
            }
            if (part.Bold)
                node = new Bold(node) { Foreground = Res("Navy900Brush") };
            if (part.Italic)
                node = new Italic(node);

            // The URL is captured per part, so each hyperlink reports its own target even though
            // they share one handler shape.
            if (part.Url is { } url)
            {
                var link = new Hyperlink(node)
                {
                    Foreground = Res("Brand700Brush"),
                    TextDecorations = null,
                    Cursor = Cursors.Hand,
                    ToolTip = url
                };
                link.Click += (_, _) => LinkClicked?.Invoke(url);
                node = link;
            }
            t.Inlines.Add(node);
        }
        return t;
    }

    /// <summary>
    /// How-to as steps: a numbered column on a soft surface.
    /// </summary>
    private UIElement Steps(MdList l)
    {
        // Rows carry no margin; spacing comes from each row's top padding, which is 0 on the first
        // row and 14 on the others, so the band's own padding sets the outer gap.
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 0) };
        for (var i = 0; i < l.Items.Count; i++)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            // The 44-wide column holds the 28-wide number badge plus a 16 gap before the text.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            // The top margin of -1 nudges the badge to sit level with the first text line.
            var num = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = Res("Brand600Brush"),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, -1, 0, 0),
                Child = new TextBlock
                {
                    // Invariant culture keeps the digits Latin.
                    Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            var text = Line(Text(l.Items[i]));
            Grid.SetColumn(text, 1);
            row.Children.Add(num);
            row.Children.Add(text);

            stack.Children.Add(new Border { Child = row, Padding = new Thickness(0, i == 0 ? 0 : 14, 0, 0) });
        }

        // The band materialises once, after the rows — not per iteration.
        return new Border
        {
            Child = stack,
            Background = Res("TintSoftBrush"), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(20, 18, 20, 18), Margin = new Thickness(0, 4, 0, 20)
        };
    }

    private UIElement Bullets(MdList l)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        foreach (var item in l.Items)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new Border
            {
                Width = 5, Height = 5, CornerRadius = new CornerRadius(2.5), Background = Res("Brand600Brush"),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4, L.Instance.IsUrdu ? 13 : 9, 0, 0)
            });
            var text = Line(Text(item));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            panel.Children.Add(row);
        }
        return panel;
    }

    /// <summary>
    /// With more than one column, the first column keeps its natural width (Auto) and the others share the
    /// remainder.
    /// </summary>
    private UIElement Table(MdTable t)
    {
        var grid = new Grid();
        // The column count is the widest of the header and all rows, e.g. a 2-cell header over a
        // 3-cell row gives 3 columns; with no rows it is the header count.
        var cols = Math.Max(t.Header.Count, t.Rows.Count == 0 ? 0 : t.Rows.Max(r => r.Count));
        for (var c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = c == 0 && cols > 1 ? new GridLength(1, GridUnitType.Auto) : new GridLength(1, GridUnitType.Star)
            });

        // The header is row 0 and is styled apart below; short rows are padded with empty cells so
        // every grid slot gets a border.
        var all = new List<IReadOnlyList<string>> { t.Header };
        all.AddRange(t.Rows);

        for (var r = 0; r < all.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var c = 0; c < cols; c++)
            {
                var cell = c < all[r].Count ? all[r][c] : "";
                var tb = Line(Text(cell));
                if (r == 0)
                {
                    tb.FontSize = 11.5;
                    tb.Foreground = Res("Ink500Brush");
                    tb.FontWeight = FontWeights.SemiBold;
                }
                var border = new Border
                {
                    Child = tb, Padding = new Thickness(16, 10, 16, 10),
                    BorderBrush = Res("LineSoftBrush"),
                    BorderThickness = new Thickness(0, r == 0 ? 0 : 1, 0, 0),
                    Background = r == 0 ? Res("TintSoftBrush") : Brushes.White
                };
                Grid.SetRow(border, r);
                Grid.SetColumn(border, c);
                grid.Children.Add(border);
            }
        }

        return new Border
        {
            Child = grid,
            BorderBrush = Res("LineSoftBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), ClipToBounds = true,
            Margin = new Thickness(0, 4, 0, 20)
        };
    }

    /// <summary>
    /// A screenshot stays left-to-right because it shows the app, not the reader's text. Its frame is clipped to
    /// rounded corners when loaded and again on every size change.
    /// </summary>
    private static UIElement? Shot(string key)
    {
        // No file is a normal install, not a fault: render nothing rather than an empty frame.
        if (!HelpLibrary.HasShot(key)) return null;

        var img = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(HelpLibrary.ShotUri(key)),
            Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

        var frame = new Border
        {
            Child = img,
            BorderBrush = Res("LineSoftBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(0), FlowDirection = FlowDirection.LeftToRight,
            Background = Res("Ink50Brush")
        };
        frame.Clip = null;
        img.Clip = null;

        void Clip()
        {
            frame.Clip = new RectangleGeometry(new Rect(0, 0, frame.ActualWidth, frame.ActualHeight), 12, 12);
        }
        frame.Loaded += (_, _) => Clip();
        // SizeChanged uses the new size from the event because ActualWidth and ActualHeight may
        // not be updated yet at this point.
        frame.SizeChanged += (_, e) => frame.Clip = new RectangleGeometry(new Rect(e.NewSize), 12, 12);

        var clip = new Border { Child = frame, CornerRadius = new CornerRadius(12) };

        return new Border
        {
            Child = clip, Margin = new Thickness(0, 8, 0, 24),
            HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 880,
            FlowDirection = FlowDirection.LeftToRight,
            Effect = (System.Windows.Media.Effects.Effect)Application.Current.FindResource("ShadowSoft"),
            CornerRadius = new CornerRadius(12), Background = Brushes.White
        };
    }
}
