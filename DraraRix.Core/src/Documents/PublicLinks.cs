using System.Security.Cryptography;

namespace DraraRix.Core.Documents;

/// <summary>
/// The public verify links printed on certificates and ID cards (as QR codes). They point at the
/// cloud's verify pages; the random code is the link's second factor, so an id alone verifies nothing.
/// </summary>
public static class PublicLinks
{
    /// <summary>Set once at start from the server's CloudUrl.</summary>
    public static string CloudUrl { get; set; } = "https://drararix.example";

    public static string Certificate(Guid id, string code) => $"{CloudUrl.TrimEnd('/')}/verify/certificate/{id}/{Uri.EscapeDataString(code)}";

    public static string Card(Guid id, string code) => $"{CloudUrl.TrimEnd('/')}/verify/card/{id}/{Uri.EscapeDataString(code)}";

    // No 0/O or 1/I/L, so a code read off paper is typed back right.
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public static string RandomCode(int length) => RandomNumberGenerator.GetString(Alphabet, length);
}
