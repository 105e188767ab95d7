using DraraRix.Core;
using Xunit;

namespace DraraRix.Tests.Core;

public class NumberWordsTests
{
    [Theory]
    [InlineData("0", "Rupees Zero Only")]
    [InlineData("1250.50", "Rupees One Thousand Two Hundred Fifty and Paisa Fifty Only")]
    [InlineData("1234567", "Rupees Twelve Lakh Thirty Four Thousand Five Hundred Sixty Seven Only")]
    [InlineData("250000000", "Rupees Twenty Five Crore Only")]
    [InlineData("-15", "Minus Rupees Fifteen Only")]
    public void Amounts_read_in_words(string amount, string words) =>
        Assert.Equal(words, NumberWords.Rupees(decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture)));

    [Theory]
    [InlineData(2010, 3, 15, "Fifteenth March Two Thousand Ten")]
    [InlineData(1999, 12, 31, "Thirty First December One Thousand Nine Hundred Ninety Nine")]
    [InlineData(2024, 2, 22, "Twenty Second February Two Thousand Twenty Four")]
    public void Dates_read_in_words(int y, int m, int d, string words) =>
        Assert.Equal(words, NumberWords.Date(new DateOnly(y, m, d)));
}
