using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

// Display formatting for examination records. Marks are trimmed of trailing
// zeros (43 not 43.00); dates stay ISO on the wire and pretty in the interface.
public static class ExamFormat {
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Null gives an empty string; up to two decimals are kept, so 42.50 shows as 42.5.
    /// </summary>
    public static string Num(decimal? d) => d is { } v ? v.ToString("0.##", Inv) : "";

    /// <summary>
    /// Text that is not a yyyy-MM-dd date is shown as it came, and null as empty.
    /// </summary>
    public static string Date(string? ymd) =>
        ymd is not null && DateOnly.TryParseExact(ymd, "yyyy-MM-dd", Inv,
            DateTimeStyles.None, out var d)
            ? d.ToString("dd MMM yyyy", L.Instance.Culture)
            : ymd ?? "";

    // "general_ge10" -> "General ge10" for kind and sort code labels.
    public static string Kind(string kind) =>
        L.Instance.Get(kind.Length == 0
            ? ""
            : char.ToUpperInvariant(kind[0]) + kind[1..].Replace('_', ' '));

    /// <summary>
    /// Null shows an em dash; the value is already a percentage, so 12.34 shows as 12.3%.
    /// </summary>
    public static string Pct(double? p) => p is { } v ? v.ToString("0.0", Inv) + "%" : "—";

    public static string Count(int n) => n.ToString("#,0", Inv);

    // Em dash for an empty count, for the denser grids.
    public static string Dash(int n) => n == 0 ? "—" : Count(n);

    /// <summary>
    /// Throws if the key is missing from the application resources.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// Any result not listed falls back to the neutral ink brush.
    /// </summary>
    public static Brush ResultTone(string result) => Brush(result switch {
        "pass" => "Teal700Brush",
        "fail" => "Red700Brush",
        "incomplete" or "not_entered" => "Amber700Brush",
        _ => "Ink500Brush"
    });

    public static string ResultText(string result) => Kind(result);
}
