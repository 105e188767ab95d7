using System.Text;

namespace DraraRix.Core.Licensing;

// The first 80 bits of a fingerprint (20 hex chars) as 16 base32 characters, then one more over
// their sum, so a transcription error fails on the device instead of travelling up as a wrong
// identifier.
public static class RequestCode
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Encode(string fingerprint)
    {
        // The fingerprint must be at least 20 hex chars, or this slice throws. A non-hex char
        // throws in the conversion below.
        var hex = fingerprint.ToLowerInvariant()[..20];
        var bits = new StringBuilder(80);
        foreach (var digit in hex)
        {
            bits.Append(Convert.ToString(Convert.ToInt32(digit.ToString(), 16), 2).PadLeft(4, '0'));
        }
        // 20 hex digits give 80 bits, exactly 16 groups of 5 bits, each 0 to 31.
        int[] v = Enumerable.Range(0, 16)
            .Select(i => Convert.ToInt32(bits.ToString(i * 5, 5), 2))
            .ToArray();
        // every five-bit group already lands inside the 32-character alphabet, so no reduction is
        // needed in either direction and the mapping is a straight bijection
        var body = new string(v.Select(v => Alphabet[v]).ToArray());
        // For example, values summing to 100 give the check character Alphabet[100 % 32], which is
        // Alphabet[4] = '4'.
        var check = Alphabet[v.Sum() % 32];
        return $"{body[..4]}-{body[4..8]}-{body[8..12]}-{body[12..16]}-{check}";
    }

    // Accepts the display grouping (dashes and spaces are not significant), so a code can be
    // retyped or read aloud; returns null rather than guessing when the check fails, which in
    // practice means a mis-transcribed character.
    public static string? Decode(string? code)
    {
        var s = new string((code ?? "").Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray())
            .ToUpperInvariant()
            .Replace('O', '0').Replace('I', '1').Replace('L', '1');
        if (s.Length != 17 || s.Any(ch => !Alphabet.Contains(ch)))
        {
            return null;
        }
        int[] v = s[..16].Select(ch => Alphabet.IndexOf(ch)).ToArray();
        // The sum check catches any single changed character, but not two characters swapped.
        if (Alphabet[v.Sum() % 32] != s[16])
        {
            return null;
        }
        var bits = string.Concat(v.Select(v => Convert.ToString(v, 2).PadLeft(5, '0')));
        // Returns the 20 lowercase hex chars that Encode started from, matching LicenceBinding's
        // prefix length.
        return string.Concat(Enumerable.Range(0, 20)
            .Select(i => Convert.ToInt32(bits.Substring(i * 4, 4), 2).ToString("x")));
    }
}
