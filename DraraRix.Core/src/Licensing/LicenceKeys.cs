namespace DraraRix.Core.Licensing;

/// <summary>
/// The Ed25519 public keys a licence token may be signed with. The built-in list is the
/// publisher's to fill at release; this source holds none, so without keys handed in by the
/// host no token verifies and the install stays not activated.
/// </summary>
public static class LicenceKeys
{
    private static readonly string[] BuiltIn = [];

    /// <summary>The built-in keys plus <paramref name="extra"/> (Base64, 32 bytes each); blank or
    /// malformed entries are skipped.</summary>
    public static IReadOnlyList<byte[]> Trusted(IEnumerable<string>? extra = null)
    {
        var keys = new List<byte[]>();
        foreach (var k in BuiltIn.Concat(extra ?? []))
        {
            if (string.IsNullOrWhiteSpace(k)) continue;
            try { if (Convert.FromBase64String(k.Trim()) is { Length: 32 } b) keys.Add(b); }
            catch (FormatException) { }
        }
        return keys;
    }
}
