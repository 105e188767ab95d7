using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DraraRix.Core;

namespace DraraRix.Server.Api;

/// <summary>
/// The pairing codes a host shows so other computers can count against its licence — six digits, made on the host, used once, gone
/// in ten minutes or after five wrong tries, whichever comes first.
/// </summary>
/// <remarks>
/// They live in memory only, so a restart drops the code that was showing. One code at a time.
/// </remarks>
public sealed class PairingCodes
{
    public const int Tries = 5;
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly Lock _lock = new();
    private Current? _current;

    /// <summary>Make the next one, replacing any that was showing.</summary>
    public Made Make()
    {
        // Uniform over 0 to 999999, padded to six digits, so 42 shows as "000042" and leading
        // zeros count.
        var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("000000");
        lock (_lock)
            _current = new Current(code, Clock.UtcNow + Lifetime);
        // The expiry shown is recomputed from a second clock read, so it can sit a moment after
        // the stored one; it is only for display in Karachi time.
        return new Made(code, TimeZoneInfo.ConvertTime(Clock.UtcNow + Lifetime, Clock.Karachi));
    }

    /// <summary>The code just paired against — one pairing, one code.</summary>
    public void UsedUp() { lock (_lock) _current = null; }

    /// <summary>Check a typed code against the one showing; a wrong one uses up a try.</summary>
    public void Check(string typed)
    {
        // Spaces, dashes and other non-digits are dropped before comparing, so "123 456" matches
        // "123456"; null counts as empty.
        typed = new string((typed ?? "").Where(char.IsAsciiDigit).ToArray());
        lock (_lock)
        {
            var current = _current;
            // An expired or spent code is cleared here, so every later check also gets the 410
            // until a new one is made.
            if (current is null || Clock.UtcNow > current.Expires || current.Left <= 0)
            {
                _current = null;
                throw new DomainError("pairing.expired",
                    "There is no pairing code waiting (it lasts 10 minutes). Make a new one on the campus host: Settings → Licence → Pair a counter.",
                    410);
            }
            // Comparing in fixed time keeps the reply time from hinting how many leading digits
            // were right.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(typed), Encoding.ASCII.GetBytes(current.Code)))
            {
                current.Left--;
                // The fifth wrong try drops the code, so a sixth attempt gets "expired" rather
                // than "wrong".
                if (current.Left <= 0)
                    _current = null;
                throw DomainError.Of("pairing.wrong", "That pairing code is not right (:left tries left).", 422, ("left", System.Math.Max(0, current.Left)));
            }
        }
    }

    /// <summary>The code, and when it stops meaning anything.</summary>
    public sealed record Made(string Code, DateTimeOffset ExpiresAt);

    private sealed class Current
    {
        public Current(string code, DateTimeOffset expires) { Code = code; Expires = expires; Left = Tries; }
        public string Code { get; }
        public DateTimeOffset Expires { get; }
        public int Left { get; set; }
    }
}
