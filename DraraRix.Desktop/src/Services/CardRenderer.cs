using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using QRCoder;

namespace DraraRix.Desktop.Services;

/// <summary>
/// Draws ID cards from a card layout: per side a background and elements (text with {field}
/// placeholders, rectangles, the photo, the school's mark, the verify QR), placed in millimetres on
/// a CR80 card (54 × 85.6 mm, or turned for landscape). Sheets are A4 pages of cards, fronts then
/// backs, or one card a page for a card printer.
/// </summary>
public static partial class CardRenderer
{
    /// <summary>One issued card: its layout, the holder's data, the school's branding and its verify link.</summary>
    public sealed record CardFace(JsonElement Layout, JsonElement Data, JsonElement Branding, string? VerifyUrl)
    {
        public string? Orientation => Str(Layout, "orientation");
    }

    /// <summary>
    /// This converts millimetres to device-independent units: 96 per inch over 25.4 mm per inch,
    /// about 3.78 per mm. So 54 mm is about 204.1 units.
    /// </summary>
    private const double Dip = 96 / 25.4;

    private static bool Landscape(JsonElement layout) => Str(layout, "orientation") == "landscape";

    private static (double W, double H) CardSize(JsonElement layout) => Landscape(layout) ? (85.6, 54) : (54, 85.6);

    /// <summary>Columns and rows of cards on an A4 sheet: 9 or 6 portrait, 10 or 8 landscape.</summary>
    public static (int Cols, int Rows) SheetGrid(string orientation, int? perSheet) => orientation == "landscape"
        ? (2, perSheet == 8 ? 4 : 5)
        : (3, perSheet == 6 ? 2 : 3);

    /// <summary>One side of a card, at its printed size.</summary>
    public static FrameworkElement Face(JsonElement layout, string side, JsonElement data, JsonElement branding, string? verifyUrl)
    {
        var (w, h) = CardSize(layout);
        var node = Obj(layout, side);
        var canvas = new Canvas
        {
            Width = w * Dip, Height = h * Dip, ClipToBounds = true,
            Background = Brush(Str(node, "background")) ?? Brushes.White,
        };
        if (node.ValueKind == JsonValueKind.Object && node.TryGetProperty("elements", out var elements) && elements.ValueKind == JsonValueKind.Array)
            foreach (var e in elements.EnumerateArray())
            {
                var el = Element(e, data, branding, verifyUrl);
                if (el is null) continue;
                // A missing or non-number w, h, x or y becomes 0, so an element without "w" has
                // zero width.
                el.Width = Num(e, "w") * Dip;
                el.Height = Num(e, "h") * Dip;
                Canvas.SetLeft(el, Num(e, "x") * Dip);
                Canvas.SetTop(el, Num(e, "y") * Dip);
                canvas.Children.Add(el);
            }
        return new Border { Child = canvas, CornerRadius = new CornerRadius(3 * Dip), ClipToBounds = true };
    }

    private static FrameworkElement? Element(JsonElement e, JsonElement data, JsonElement branding, string? verifyUrl)
    {
        var radius = new CornerRadius(Num(e, "radius") * Dip);
        switch (Str(e, "type"))
        {
            case "rect":
                return new Border { Background = Brush(Str(e, "fill")), CornerRadius = radius };
            case "photo":
                var photo = DecodedImages.FromDataUri(Str(data, "photo"));
                return new Border
                {
                    CornerRadius = radius, ClipToBounds = true, BorderThickness = new Thickness(Brush(Str(e, "border")) is null ? 0 : 1),
                    BorderBrush = Brush(Str(e, "border")), Background = Brushes.WhiteSmoke,
                    Child = photo is null ? null : new Image { Source = photo, Stretch = Stretch.UniformToFill },
                };
            case "logo":
                return new Viewbox { Child = SchoolMark.Element(branding, 48) };
            case "qr":
                // Without a verify link no QR element is placed at all.
                return string.IsNullOrEmpty(verifyUrl) ? null
                    : new System.Windows.Shapes.Path { Data = QrGeometry(verifyUrl), Fill = Brush(Str(e, "color")) ?? Brushes.Black, Stretch = Stretch.Uniform };
            case "text":
                // Only lowercase letters, digits and underscores form a placeholder, so "{Name}"
                // stays as literal text. An unknown field becomes empty. A number in the data is
                // inserted as its raw JSON text.
                var text = Placeholder().Replace(Str(e, "text") ?? "", m => Str(data, m.Groups[1].Value) ?? "");
                if (Bool(e, "upper")) text = text.ToUpperInvariant();
                var block = new TextBlock
                {
                    Text = text,
                    Foreground = Brush(Str(e, "color")) ?? Brushes.Black,
                    FontSize = (Num(e, "size") is > 0 and var pt ? pt : 8) * 96 / 72,
                    FontWeight = Str(e, "weight") == "bold" ? FontWeights.Bold : FontWeights.Normal,
                    TextAlignment = Str(e, "align") switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left },
                    TextWrapping = Bool(e, "wrap") ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // When there is no application, or the resource key isn't found, the block keeps
                // the default font family.
                if (Application.Current?.TryFindResource(Str(e, "font") switch { "urdu" => "FontUrdu", "display" => "FontDisplay", "mono" => "FontMono", _ => "FontSans" }) is FontFamily font)
                    block.FontFamily = font;
                // With "fit" set, the Viewbox only shrinks text that overflows its box and never
                // enlarges it.
                return Bool(e, "fit") ? new Viewbox { Child = block, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left } : block;
            default:
                return null;
        }
    }

    /// <summary>
    /// The cards laid out for printing: on A4, a page of fronts then a page of backs with the
    /// columns mirrored, so they meet when printed on both sides; on a card printer, front and back
    /// as one page each.
    /// </summary>
    public static FixedDocument Sheets(IReadOnlyList<CardFace> cards, bool cardPrinter)
    {
        var document = new FixedDocument();
        // An empty list gives a document with no pages.
        if (cards.Count == 0) return document;
        // The first card's layout sets the card size and the grid for the whole run. Each face is
        // still drawn from its own layout but placed in the first card's cells.
        var layout = cards[0].Layout;
        var (w, h) = CardSize(layout);
        if (cardPrinter)
        {
            // On a card printer each card makes two card-sized pages, front then back.
            foreach (var c in cards)
                foreach (var side in new[] { "front", "back" })
                    AddPage(document, w, h, [(Face(c.Layout, side, c.Data, c.Branding, c.VerifyUrl), 0, 0)]);
            return document;
        }
        // A per_sheet that is missing, not a number, or zero or less gives null and so the default
        // grid. A fraction is truncated, so 6.9 becomes 6.
        var (cols, rows) = SheetGrid(Str(layout, "orientation") ?? "portrait", Num(layout, "per_sheet") is > 0 and var n ? (int)n : null);
        const double pageW = 210, pageH = 297;
        // The grid is centred on A4. A 3 × 3 portrait grid of 54 × 85.6 mm cards gives left = (210
        // − 162) / 2 = 24 mm and top = (297 − 256.8) / 2 = 20.1 mm.
        double left = (pageW - cols * w) / 2, top = (pageH - rows * h) / 2;
        // Each batch fills one sheet and adds a front page and then a back page. For example, 20
        // cards on a 3 × 3 grid give 6 pages: F, B, F, B, F, B.
        for (var start = 0; start < cards.Count; start += cols * rows)
        {
            var batch = cards.Skip(start).Take(cols * rows).ToList();
            foreach (var side in new[] { "front", "back" })
                AddPage(document, pageW, pageH, batch.Select((c, i) =>
                {
                    // Back pages mirror the columns so each back lands behind its front when the
                    // sheet is turned over its long edge. With 3 columns, card 0 sits in column 0
                    // on the front and column 2 on the back. Rows stay the same.
                    var col = side == "front" ? i % cols : cols - 1 - i % cols;
                    return (Face(c.Layout, side, c.Data, c.Branding, c.VerifyUrl), left + col * w, top + i / cols * h);
                }).ToList());
        }
        return document;
    }

    private static void AddPage(FixedDocument document, double wMm, double hMm, IReadOnlyList<(FrameworkElement Face, double X, double Y)> faces)
    {
        var page = new FixedPage { Width = wMm * Dip, Height = hMm * Dip, Background = Brushes.White };
        foreach (var (face, x, y) in faces)
        {
            FixedPage.SetLeft(face, x * Dip);
            FixedPage.SetTop(face, y * Dip);
            page.Children.Add(face);
        }
        var content = new PageContent();
        ((System.Windows.Markup.IAddChild)content).AddChild(page);
        document.Pages.Add(content);
    }

    /// <summary>A QR code of the text as a geometry of dark modules, one unit a module (QRCoder, medium correction).</summary>
    public static Geometry QrGeometry(string text)
    {
        using var generator = new QRCodeGenerator();
        using var qr = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
            for (var y = 0; y < qr.ModuleMatrix.Count; y++)
                for (var x = 0; x < qr.ModuleMatrix[y].Length; x++)
                    if (qr.ModuleMatrix[y][x])
                    {
                        ctx.BeginFigure(new Point(x, y), true, true);
                        ctx.PolyLineTo([new Point(x + 1, y), new Point(x + 1, y + 1), new Point(x, y + 1)], false, false);
                    }
        // Freezing makes the geometry read-only and lets it be shared across threads.
        geometry.Freeze();
        return geometry;
    }

    [GeneratedRegex(@"\{([a-z0-9_]+)\}")]
    private static partial Regex Placeholder();

    private static JsonElement Obj(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    /// <summary>
    /// Numbers come back as their raw JSON text, for example 12 as "12". Any other kind gives null.
    /// </summary>
    private static string? Str(JsonElement e, string name) => Obj(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString()
        : Obj(e, name) is { ValueKind: JsonValueKind.Number } n ? n.GetRawText() : null;

    /// <summary>
    /// A numeric string such as "8" is not a number here and gives 0.
    /// </summary>
    private static double Num(JsonElement e, string name) => Obj(e, name) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : 0;

    private static bool Bool(JsonElement e, string name) => Obj(e, name).ValueKind == JsonValueKind.True;

    private static Brush? Brush(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        // Any colour string the BrushConverter accepts gives a frozen brush. Text it can't parse
        // gives null, so callers fall back to their defaults.
        try { var b = (Brush)new BrushConverter().ConvertFromString(hex)!; b.Freeze(); return b; }
        catch (FormatException) { return null; }
    }
}
