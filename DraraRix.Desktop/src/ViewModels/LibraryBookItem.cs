using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One catalogue row — Urdu books are flagged for their own badge.</summary>
public sealed class LibraryBookItem(
    LibraryBook b, IReadOnlyDictionary<string, string> languages)
{
    public LibraryBook B => b;
    /// <summary>
    /// Only the exact code "ur" earns the badge; case or regional variants do not.
    /// </summary>
    public bool IsUrdu => b.Language == "ur";

    /// <summary>Author · publisher · ISBN in one muted line (publisher/ISBN omitted when blank).</summary>
    public string Meta =>
        b.Author + (string.IsNullOrEmpty(b.Publisher) ? "" : " · " + b.Publisher)
        + (string.IsNullOrEmpty(b.Isbn) ? "" : " · ISBN " + b.Isbn);

    /// <summary>Category label, or an em dash when the book has none — never blank in the cell.</summary>
    public string Category => b.Category ?? "—";

    /// <summary>Localised language name through L.Get on top of the code. Unknown codes fall
    /// back to the code itself so a bad/new value still reads sensibly.</summary>
    public string Language => L.Instance.Get(languages.GetValueOrDefault(b.Language, b.Language));

    /// <summary>Shelf number, or an em dash when the shelf was recorded as unknown.</summary>
    public string Shelf => b.Shelf ?? "—";

    /// <summary>"n–m" accession-number range, or just the single number when they're equal,
    /// or an em dash when there is no range.</summary>
    public string Range
    {
        get
        {
            // Only a range of exactly two numbers is shown; null or any other length reads as an
            // em dash.
            if (b.Range is not [var first, var last]) return "—";
            return first == last
                ? first.ToString(CultureInfo.InvariantCulture)
                : first + "–" + last;
        }
    }

    /// <summary>True when no copy is available — drives the inline "none left" tag.</summary>
    public bool NoneLeft => b.Available == 0;

    /// <summary>Price formatted through SvcText.N.</summary>
    public string Price => SvcText.N(b.Price);
}
