namespace DraraRix.Core.Licensing;

// The key a school types in to activate.
public static class ActivationCode
{
    // Normalise a pasted, retyped or dictated activation code to EB-XXXX-XXXX-XXXX-XXXX, or null.
    // Only the shape is checked here.
    public static string? Normalise(string? code)
    {
        // Every separator and symbol is dropped, so dashes, spaces and punctuation are all
        // ignored.
        var s = new string((code ?? "").Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        // The prefix is stripped only when it leaves exactly 16 characters.
        if (s.Length == 18 && s.StartsWith("EB", StringComparison.Ordinal))
        {
            s = s[2..];
        }
        // Folding happens after prefix removal, so the letters of the prefix itself are never
        // altered.
        s = s.Replace('O', '0').Replace('I', '1').Replace('L', '1');
        if (s.Length != 16 || s.Any(ch => !RequestCode.Alphabet.Contains(ch)))
        {
            return null;
        }
        return $"EB-{s[..4]}-{s[4..8]}-{s[8..12]}-{s[12..16]}";
    }
}
