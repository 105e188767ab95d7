/*
 * Verifies and issues compact Ed25519 JWTs for licences. Verify checks a memo kept per key-list
 * instance. On a miss, VerifyNow splits the token into three unpadded base64url segments, requires
 * an "EdDSA" header and a 64-byte signature, and tries each key over the ASCII "header.body" text
 * before handing the body to Parse. Peek runs the same Parse with no signature check. Parse turns
 * missing or wrong-typed claims into nulls and rejects the payload only when status, device_fp,
 * iat or offline_valid_until is absent.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DraraRix.Core.Licensing;

// Verify and issue the same Ed25519 JWT.
public static class LicenceToken
{
    // Verification is pure in (token, keys), so results are memoised per key list instance.
    private static readonly ConditionalWeakTable<IReadOnlyList<byte[]>, ConcurrentDictionary<string, LicencePayload?>> Verified = new();

    public static LicencePayload? Verify(string? token, IReadOnlyList<byte[]> keys)
    {
        if (string.IsNullOrWhiteSpace(token) || keys.Count == 0)
        {
            return null;
        }
        // The memo is keyed by list reference, so an equal list in a new instance starts an empty
        // memo, and the table lets the memo go once the list is collected.
        var memo = Verified.GetOrCreateValue(keys);
        // Failed tokens are memoised as null too, so a rejected token is not verified again.
        if (memo.TryGetValue(token, out var known))
        {
            return known;
        }
        var payload = VerifyNow(token, keys);
        // A bounded memo: a hot token fits; the odd trial or rotated key is simply recomputed.
        if (memo.Count > 64)
        {
            // Every entry is dropped at once, not just the oldest.
            memo.Clear();
        }
        memo[token] = payload;
        return payload;
    }

    private static LicencePayload? VerifyNow(string token, IReadOnlyList<byte[]> keys)
    {
        // A token with a missing segment, or one extra dot, gives the wrong count and fails here;
        // an empty segment fails later, in Unb64.
        var parts = token.Trim().Split('.');
        if (parts.Length != 3)
        {
            return null;
        }
        var header = Unb64(parts[0]);
        var body = Unb64(parts[1]);
        var sig = Unb64(parts[2]);
        // Ed25519 signatures are exactly 64 bytes, so any other length is rejected before a key is
        // tried.
        if (header is null || body is null || sig is null || sig.Length != 64)
        {
            return null;
        }
        try
        {
            // GetValue throws InvalidOperationException when alg is not a string or the header is
            // not an object; the catch below turns that into null.
            if (JsonNode.Parse(header)?["alg"]?.GetValue<string>() != "EdDSA")
            {
                return null;
            }
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }

        // The signature covers the base64url text as sent, not the decoded bytes.
        var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        var trusted = false;
        // Keys are tried in list order and the first one that verifies ends the loop; the header's
        // kid is never consulted.
        foreach (var pub in keys)
        {
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(pub, 0));
            v.BlockUpdate(signed, 0, signed.Length);
            if (v.VerifySignature(sig))
            {
                trusted = true;
                break;
            }
        }
        // A correctly signed token whose body lacks a required claim still yields null.
        return trusted ? Parse(body) : null;
    }

    // body only, without checking the signature
    public static LicencePayload? Peek(string? token)
    {
        var parts = (token ?? "").Trim().Split('.');
        var body = parts.Length == 3 ? Unb64(parts[1]) : null;
        return body is null ? null : Parse(body);
    }

    public static string Sign(JsonObject payload, byte[] privateKey32)
    {
        var priv = new Ed25519PrivateKeyParameters(privateKey32, 0);
        // kid is the first 16 hex characters of SHA-256 over the 32-byte public key.
        var kid = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(priv.GeneratePublicKey().GetEncoded())).Substring(0, 16);
        var header = B64(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["alg"] = "EdDSA",
            ["typ"] = "JWT",
            ["kid"] = kid,
        }.ToJsonString()));
        var body = B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var signer = new Ed25519Signer();
        signer.Init(true, priv);
        var signed = Encoding.ASCII.GetBytes(header + "." + body);
        signer.BlockUpdate(signed, 0, signed.Length);
        return header + "." + body + "." + B64(signer.GenerateSignature());
    }

    public static (byte[] PrivateKey32, byte[] PublicKey32) NewKeyPair()
    {
        var p = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        return (p.GetEncoded(), p.GeneratePublicKey().GetEncoded());
    }

    private static LicencePayload? Parse(byte[] body)
    {
        JsonObject? j;
        try
        {
            j = JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException) { return null; }
        // Valid JSON that is not an object, such as an array or a number, is rejected.
        if (j is null)
        {
            return null;
        }
        var status = Str(j, "status");
        var fp = Str(j, "device_fp");
        var iat = Time(j, "iat");
        var validUntil = Time(j, "offline_valid_until");
        if (status is null || fp is null || iat is null || validUntil is null)
        {
            return null;
        }
        // When limits is absent or not an object, all three limits come out null.
        var lim = j["limits"] as JsonObject;
        return new LicencePayload(
            Lic: Str(j, "lic"),
            Account: Guid.TryParse(Str(j, "account"), out var acct) ? acct : null,
            School: Str(j, "school"),
            Campus: Str(j, "campus"),
            Status: status,
            Edition: Str(j, "edition"),
            Plan: Str(j, "plan"),
            Features: Strings(j["features"]),
            LimitStudents: Int(lim, "students"),
            LimitCampuses: Int(lim, "campuses"),
            LimitDevices: Int(lim, "devices"),
            DeviceFp: fp.ToLowerInvariant(),
            Hw: Str(j, "hw"),
            ActivationId: Str(j, "activation_id"),
            Counters: Strings(j["counters"]).Select(c => c.ToLowerInvariant()).ToList(),
            PeriodEnd: Time(j, "period_end"),
            GraceEnd: Time(j, "grace_end"),
            TrialEndsAt: Time(j, "trial_ends_at"),
            Notice: Str(j, "notice"),
            Iat: iat.Value,
            RefreshAfter: Time(j, "refresh_after"),
            OfflineValidUntil: validUntil.Value,
            Jti: Str(j, "jti"));
    }

    /// <summary>
    /// Empty strings count as missing, and numbers are not converted to text.
    /// </summary>
    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    /// <summary>
    /// Values beyond int are clamped, so 5000000000 becomes 2147483647.
    /// </summary>
    private static int? Int(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<long>(out var n)
            ? (int)Math.Clamp(n, int.MinValue, int.MaxValue)
            : null;

    /// <summary>
    /// Items may be strings or objects carrying fingerprint or device_fingerprint; other items and
    /// empty strings are dropped, and a non-array gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonNode? n) =>
        n is JsonArray arr
            ? arr.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s
                    : x is JsonObject jo ? (Str(jo, "fingerprint") ?? Str(jo, "device_fingerprint"))
                    : null)
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => s!)
                .ToList()
            : new List<string>();

    /// <summary>
    /// Accepts whole Unix seconds, fractional seconds truncated toward zero (1.9 gives 1), or a
    /// date string read as UTC when it carries no offset.
    /// </summary>
    private static DateTimeOffset? Time(JsonObject o, string key)
    {
        if (o[key] is not JsonValue v)
        {
            return null;
        }
        if (v.TryGetValue<long>(out var seconds))
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        if (v.TryGetValue<double>(out var fractional))
        {
            return DateTimeOffset.FromUnixTimeSeconds((long)fractional);
        }
        return v.TryGetValue<string>(out var iso) && DateTimeOffset.TryParse(
            iso,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Two bytes encode to "AAA=", which becomes "AAA"; this is the form Unb64 reads back.
    /// </summary>
    public static string B64(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[]? Unb64(string s)
    {
        // '+', '/' and '=' are refused, so standard or padded base64 input fails.
        if (s.Length == 0 || s.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
        {
            return null;
        }
        var b = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: length 10 gains two '=' and length 8 gains none. Length 9
        // pads to 12 but is invalid base64, so the decode throws and the catch returns null.
        b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
        try
        {
            return Convert.FromBase64String(b);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
