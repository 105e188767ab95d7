/*
 * Describes paper sizes and page setups, writes them into a WPF print ticket, and shrinks document
 * pages to fit the paper. A PageSetup names a paper key, which PaperSizes resolves to a Paper
 * record; unknown keys fall back to A4. PageSetups.Apply fills the ticket from that setup, while
 * FitPaginator wraps another paginator and reuses the same setup to size each page it hands out.
 * Roll papers have no fixed height, so their length comes from the content: the first page for the
 * ticket, each page's own height in the paginator. PrinterHint decides whether a one-time printer
 * hint should be shown, and PrintProblemException carries printer errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Services.Printing;

public sealed record PageSetup(
    string         Paper,
    bool           Landscape,
    int?           PerSheet  = null)
{
    /// <summary>
    /// Resolves through PaperSizes.Get, so aliases are normalised and an unknown or null key yields
    /// A4.
    /// </summary>
    public Paper         Size    => PaperSizes.Get(Paper);
    public bool          IsRoll  => Size.IsRoll;
    /// <summary>
    /// Compares the raw key, so an alias such as "card" resolves Size to the card while this stays
    /// false.
    /// </summary>
    public bool          IsCard  => Paper == PaperSizes.Cr80;
    public bool          Duplex  { get; init; }

    /// <summary>
    /// Roll paper ignores Landscape and takes the given length, at least 1 DIP. A4 in landscape
    /// gives about 1122.5 by 793.7 DIP.
    /// </summary>
    public Size Oriented(double rollLengthDip = 0)
    {
        var p = Size;
        if (p.IsRoll) return new Size(p.WidthDip, Math.Max(rollLengthDip, 1));
        return Landscape ? new Size(p.HeightDip, p.WidthDip) : new Size(p.WidthDip, p.HeightDip);
    }
}

public static class PageSetups
{
    public static void Apply(PrintTicket ticket, PageSetup setup, FixedDocument pages)
    {
        // The first page's height sets the roll length; with no pages it is 0, and MediaSize then
        // raises it to 40 mm.
        var page = pages.Pages.FirstOrDefault()?.Child;
        if (setup.IsRoll)
        {
            ticket.PageMediaSize   = setup.Size.MediaSize(page?.Height ?? 0);
            // Rolls are always portrait, and the early return also skips duplex.
            ticket.PageOrientation = PageOrientation.Portrait;
            return;
        }
        ticket.PageMediaSize   = setup.Size.MediaSize();
        ticket.PageOrientation = setup.Landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
        if (setup.Duplex) ticket.Duplexing = Duplexing.TwoSidedLongEdge;
    }
}

public sealed class FitPaginator : DocumentPaginator
{
    private readonly DocumentPaginator m_inner;
    private readonly PageSetup         m_setup;
    private readonly Rect?             m_imageable;
    private readonly bool              m_fit;

    public FitPaginator(DocumentPaginator inner, PageSetup setup, Rect? imageable, bool fit)
    {
        m_inner = inner; m_setup = setup; m_imageable = imageable; m_fit = fit;
    }

    public override bool        IsPageCountValid => m_inner.IsPageCountValid;
    public override int         PageCount        => m_inner.PageCount;
    public override Size        PageSize
    {
        get => m_inner.PageSize;
        set => m_inner.PageSize = value;
    }
    public override IDocumentPaginatorSource Source => m_inner.Source;

    public override DocumentPage GetPage(int pageNumber)
    {
        var page  = m_inner.GetPage(pageNumber);
        var found = page.Size;
        // For rolls the page's own height becomes the paper length, so a roll page never overflows
        // vertically.
        var paper = m_setup.Oriented(found.Height);
        var area  = Area(paper);

        // Half a DIP of slack absorbs rounding: an 794 DIP wide page on A4 portrait (793.7) does
        // not count as escaping.
        bool escapes = found.Width > paper.Width + 0.5 || found.Height > paper.Height + 0.5;
        // Without fitting, a page that already fits is passed through unchanged; an oversized page
        // is still shrunk.
        if (!m_fit && !escapes) return page;

        var scale = Place(found, area);
        var inner = new System.Windows.Media.ContainerVisual { Transform = scale };
        inner.Children.Add(page.Visual);

        var wrap = new System.Windows.Media.ContainerVisual();
        wrap.Children.Add(inner);

        // It is the scaled object, not the page, that is placed on the paper.
        return new DocumentPage(wrap, paper, new Rect(paper), area);
    }

    // The imageable area is kept within the paper, and a size we could
    // not read degrades to the whole paper rather than to nothing at all.
    private Rect Area(Size paper)
    {
        // The printer's imageable area only matters when fitting; a missing or zero-sized one
        // means the whole paper.
        if (!m_fit || m_imageable is not { Width: > 0, Height: > 0 }) return new Rect(paper);
        var given = m_imageable.Value;
        if (m_setup.IsRoll)
            return new Rect(given.X, 0, Math.Min(given.Width, paper.Width), paper.Height);
        var area = Rect.Intersect(new Rect(paper), given);
        return area.IsEmpty ? new Rect(paper) : area;
    }

    public static System.Windows.Media.MatrixTransform Place(Size page, Rect area)
    {
        // The scale only shrinks, never enlarges, and the page is centred horizontally and pinned
        // to the area's top. A 1000 by 800 page in an 800 by 1000 area at (20, 20) gets s = 0.8
        // and x = 20.
        var s = Math.Min(1.0, Math.Min(area.Width / page.Width, area.Height / page.Height));
        var x = area.X + (area.Width - page.Width * s) / 2;
        return new System.Windows.Media.MatrixTransform(s, 0, 0, s, x, area.Y);
    }
}

public sealed record Paper(
    string  Key,
    string  Label,
    double  WidthMm,
    double  HeightMm,
    double  PrintableWidthMm,
    PageMediaSizeName? WindowsName)
{
    /// <summary>
    /// 96 DIP per inch divided by 25.4 mm per inch, about 3.78 DIP per mm.
    /// </summary>
    public const double DipPerMm = 96.0 / 25.4;

    /// <summary>
    /// A height of zero or less is how roll papers are marked.
    /// </summary>
    public bool   IsRoll    => HeightMm <= 0;
    public double WidthDip  => WidthMm  * DipPerMm;
    public double HeightDip => HeightMm * DipPerMm;

    public PageMediaSize MediaSize(double rollLengthDip = 0)
    {
        if (!IsRoll)
            return WindowsName is { } name
                ? new PageMediaSize(name, WidthDip, HeightDip)
                : new PageMediaSize(WidthDip, HeightDip);
        return new PageMediaSize(WidthDip,
            Math.Max(rollLengthDip, 40 * DipPerMm));
    }
}

public static class PaperSizes
{
    public const string Auto   = "auto";
    public const string A4     = "a4";
    public const string A5     = "a5";
    public const string Letter = "letter";
    public const string Legal  = "legal";
    public const string Roll80 = "roll80";
    public const string Roll58 = "roll58";
    public const string Cr80   = "cr80";

    public static string Label(string key)
        => key == Auto ? "Automatic (from the document)"
         : Known.TryGetValue(key, out var p) ? p.Label : key;

    public static bool IsKnown(string key)
        => key != null && (key == Auto || Known.ContainsKey(key));

    public static bool IsRoll(string key)
        => Known.TryGetValue(key, out var p) && p.IsRoll;

    public static Paper Get(string key)
        => key != null && Known.TryGetValue(Normalise(key), out var p) ? p : Known[A4];

    /// <summary>
    /// Returns the canonical key or null. "Auto" gives null, since it is not in Known.
    /// </summary>
    public static string FromLayout(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var key = Normalise(value);
        return Known.ContainsKey(key) ? key : null;
    }

    private static string Normalise(string value)
    {
        // Spaces, underscores and hyphens are removed before matching, so "US-Letter" becomes
        // "usletter" and maps to Letter.
        var key = value.Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
        return key switch
        {
            "80mm" or "80" or "roll80mm" or "receipt80" => Roll80,
            "58mm" or "58" or "roll58mm" or "receipt58" => Roll58,
            "card" or Cr80 or "idcard" or "creditcard"  => Cr80,
            "usletter"                                  => Letter,
            "uslegal"                                   => Legal,
            _                                           => key,
        };
    }

    /// <summary>
    /// Lookups ignore case. The fifth value is the printable width in mm.
    /// </summary>
    private static readonly Dictionary<string, Paper> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["a4"]  = new(A4,     "A4",                        210, 297, 200, PageMediaSizeName.ISOA4),
        ["a5"]  = new(A5,     "A5",                        148, 210, 138, PageMediaSizeName.ISOA5),
        ["letter"] = new(Letter, "Letter",                 215.9, 279.4, 205.9, PageMediaSizeName.NorthAmericaLetter),
        ["legal"]  = new(Legal,  "Legal",                  215.9, 355.6, 205.9, PageMediaSizeName.NorthAmericaLegal),
        ["roll80"] = new(Roll80, "80 mm receipt roll",     80, 0, 72, null),
        ["roll58"] = new(Roll58, "58 mm receipt roll",     58, 0, 48, null),
        ["cr80"]   = new(Cr80,   "CR80 card",              53.98, 85.6, 53.98, PageMediaSizeName.CreditCard),
    };
}

public static class PrinterHint
{
    public static bool TakeOnce(LocalStore store, IPrinterService printers)
    {
        // A fake printer service never shows the hint.
        if (printers.IsFake) return false;
        try
        {
            var setup = store.LoadPrinters();
            if (setup.IsSetUp || setup.HintSeen) return false;
            // The flag is saved before true is returned, so the hint appears at most once. A read
            // or write failure below returns false.
            store.SavePrinters(setup with { HintSeen = true });
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

public sealed record InstalledPrinter(
    string  Name,
    PrinterState State,
    bool    IsDefault,
    string  Kind,
    string  Driver = "",
    string  Port   = "",
    string  Detail = "");

public sealed class PrintProblemException : Exception
{
    /// <summary>
    /// The message fills in the raw printer name, while Template and Printer are kept so that Text
    /// can build the wording again later.
    /// </summary>
    public PrintProblemException(string template, string printer) : base(template.Replace(":name", printer))
    {
        Template = template;
        Printer = printer;
    }

    public string Template { get; }
    public string Printer  { get; }
    public string Text     => L.T(Template, ("name", PrinterServices.Ltr(Printer)));
}
