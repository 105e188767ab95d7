using System.Text.RegularExpressions;

namespace DraraRix.Core;

/// <summary>
/// Money is kept in rupees to two places (paisa). Every amount that enters
/// the system is truncated (never rounded up) to two places; <see cref="Round"/>
/// is the one place rounding is allowed to happen.
/// </summary>
public static class Money
{
    /// <summary>
    /// Truncates toward zero on both signs: 12.349 becomes 12.34 and -12.349 becomes -12.34.
    /// </summary>
    public static decimal Of(decimal value) => decimal.Truncate(value * 100) / 100;

    public static decimal Of(string? value)
    {
        // Blank or null input counts as zero, not as an error.
        if (string.IsNullOrWhiteSpace(value)) return 0;
        var s = value.Trim();
        // Only plain digits are accepted, with an optional leading "-" and fraction. Thousands
        // separators, "+", exponents, ".5" and "5." are all rejected.
        if (!Regex.IsMatch(s, @"^-?\d+(\.\d+)?$")) throw new ArgumentException("Not an amount: " + value);
        return Of(decimal.Parse(s, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Midpoints go away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Both inputs are truncated before multiplying. 1000.999 at 12.5% is 1000.99 × 12.5 / 100 =
    /// 125.12375, which rounds to 125.12.
    /// </summary>
    public static decimal PercentOf(decimal amount, decimal percent)
        => Round(Of(amount) * Of(percent) / 100);

    public static bool IsPositive(decimal v) => v > 0;
    public static bool IsZero(decimal v) => v == 0;

    /// <summary>"Rs 12,400" -- no paisa when there are none. Callers that need
    /// a bare figure pass withSymbol:false.</summary>
    public static string Format(decimal value, bool withSymbol = true)
    {
        var v = Of(value);
        var neg = v < 0;
        var abs = Math.Abs(v);
        var whole = decimal.Truncate(abs);
        // Comes from an already truncated value, so it is always 0..99. Format(1234.5) gives "Rs
        // 1,234.50" and Format(1234) gives "Rs 1,234".
        var paisa = (int)((abs - whole) * 100);
        var body = whole.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)
                   + (paisa == 0 ? "" : "." + paisa.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
        // The sign is U+2212 minus, not an ASCII hyphen, so the output does not parse back as a
        // number.
        return (neg ? "−" : "") + (withSymbol ? "Rs " : "") + body;
    }

    /// <summary>What the UI puts in a text box and what the API expects on the wire.</summary>
    public static string Text(decimal value) => Of(value).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
}
