namespace DraraRix.Core;

/// <summary>
/// Amounts and dates in English words, as challans, receipts, vouchers and certificates print them
/// beside the figures. Amounts use the local grouping (thousand, lakh, crore).
/// </summary>
public static class NumberWords
{
    private static readonly string[] Ones =
    {
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve",
        "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
    };
    private static readonly string[] Tens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
    private static readonly string[] Ordinals =
    {
        "", "First", "Second", "Third", "Fourth", "Fifth", "Sixth", "Seventh", "Eighth", "Ninth", "Tenth", "Eleventh", "Twelfth",
        "Thirteenth", "Fourteenth", "Fifteenth", "Sixteenth", "Seventeenth", "Eighteenth", "Nineteenth", "Twentieth",
    };

    /// <summary>"Rupees One Thousand Two Hundred Fifty and Paisa Fifty Only"; paisa are left out when there are none.</summary>
    public static string Rupees(decimal amount)
    {
        var a = Money.Round(Math.Abs(amount));
        var rupees = (long)decimal.Truncate(a);
        var paisa = (int)((a - rupees) * 100);
        return (amount < 0 ? "Minus " : "") + "Rupees " + Words(rupees) + (paisa > 0 ? " and Paisa " + Words(paisa) : "") + " Only";
    }

    /// <summary>"Fifteenth March Two Thousand Ten".</summary>
    public static string Date(DateOnly d) =>
        $"{Ordinal(d.Day)} {System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(d.Month)} {Words(d.Year)}";

    /// <summary>A whole number in words, grouped in crore, lakh, thousand and hundred.</summary>
    public static string Words(long n)
    {
        if (n < 20) return Ones[n];
        var parts = new List<string>();
        foreach (var (size, name) in new[] { (10_000_000L, "Crore"), (100_000L, "Lakh"), (1_000L, "Thousand"), (100L, "Hundred") })
        {
            if (n < size) continue;
            parts.Add(Words(n / size) + " " + name);
            n %= size;
        }
        if (n >= 20) { parts.Add(Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "")); }
        else if (n > 0) parts.Add(Ones[n]);
        return string.Join(" ", parts);
    }

    private static string Ordinal(int day) => day <= 20 ? Ordinals[day]
        : day % 10 == 0 ? "Thirtieth"
        : Tens[day / 10] + " " + Ordinals[day % 10];
}
