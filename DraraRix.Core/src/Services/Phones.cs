/*
 * Strips non-digits from phone and CNIC input, reduces phones to the 12-digit 923 form or null,
 * and formats both for display.
 */
using System.Text.RegularExpressions;

namespace DraraRix.Core.Services;

/// <summary>Pakistani phone normalization. Stored canonical form: "923XXXXXXXXX" (12 digits).</summary>
public static partial class Phones
{
    /// <summary>Accepts 03001234567, +923001234567, 00923001234567, with spaces/dashes.</summary>
    public static string? Normalize(string? raw)
    {
        var d = NonDigits().Replace(raw ?? "", "");
        // Removes the leading 00, so 00923001234567 becomes 923001234567.
        if (d.StartsWith("0092", StringComparison.Ordinal)) d = d[2..];
        // 03001234567 drops its 0 and gains 92, giving 923001234567.
        if (d.Length == 11 && d.StartsWith("03", StringComparison.Ordinal)) d = "92" + d[1..];
        return Mobile().IsMatch(d) ? d : null;
    }

    public static string? Display(string? raw)
    {
        var n = Normalize(raw);
        // 923001234567 shows as 0300-1234567, and input that fails to normalize is returned
        // unchanged.
        return n == null ? raw : "0" + n[2..5] + "-" + n[5..];
    }

    public static string Digits(string? raw) => NonDigits().Replace(raw ?? "", "");

    public static string? Cnic(string? raw)
    {
        var d = Digits(raw);
        // Splits 13 digits as 5-7-1, and any other length gives null.
        return d.Length == 13 ? d[..5] + "-" + d[5..12] + "-" + d[12..] : null;
    }

    [GeneratedRegex(@"\D")]     private static partial Regex NonDigits();
    [GeneratedRegex(@"^923\d{9}$")] private static partial Regex Mobile();
}
