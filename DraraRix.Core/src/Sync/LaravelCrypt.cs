using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraraRix.Core.Sync;

/// <summary>Laravel's encrypter: AES-256-CBC with an HMAC-SHA256 check, keyed by APP_KEY.
/// A payload written here can be read by any side that shares the same application key.</summary>
public sealed class LaravelCrypt
{
    private readonly byte[] _key;

    /// <summary>Laravel's APP_KEY — "base64:…" or 32 raw bytes.</summary>
    public string AppKey { get; }

    /// <summary>The campus host's instance, when one is configured.</summary>
    public static LaravelCrypt? Current { get; set; }

    public LaravelCrypt(string appKey)
    {
        AppKey = appKey.Trim();
        // A "base64:" key is decoded; any other text is taken as its UTF-8 bytes, so a raw key
        // must be exactly 32 bytes, e.g. 32 ASCII characters.
        _key = AppKey.StartsWith("base64:", StringComparison.Ordinal)
            ? Convert.FromBase64String(AppKey["base64:".Length..])
            : Encoding.UTF8.GetBytes(AppKey);

        if (_key.Length != 32)
            throw new ArgumentException("The application key must be 32 bytes (base64:… of 32 bytes, as Laravel's APP_KEY).");
    }

    /// <summary>A fresh 256-bit application key in Laravel's "base64:…" form.</summary>
    public static string NewKey() => "base64:" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>The campus host's encrypter, or a domain error when the server has no application
    /// key — there is then no safe way to store the cloud key.</summary>
    public static LaravelCrypt Require()
        => Current ?? throw new DomainError("no_app_key",
            "This campus server has no encryption key (DraraRix:AppKey), so it cannot keep the cloud key safely. "
            + "Reinstall or ask Fenrelia.", 500);

    public string EncryptString(string plain)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        // A fresh random IV per call means the same plaintext encrypts differently each time.
        aes.GenerateIV();

        byte[] encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV, PaddingMode.PKCS7);
        string iv = Convert.ToBase64String(aes.IV);
        string value = Convert.ToBase64String(encrypted);

        // Laravel's payload shape: iv, value, the MAC over iv + value, and an empty tag.
        string json = JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, string>
        {
            ["iv"] = iv, ["value"] = value, ["mac"] = Mac(iv, value), ["tag"] = "",
        });

        // The whole JSON payload is base64-encoded again, matching the shape DecryptString
        // expects.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    public string DecryptString(string payload)
    {
        System.Collections.Generic.Dictionary<string, string>? parsed;
        // Bad base64 or bad JSON surface as CryptographicException, the same type as a MAC
        // failure.
        try { parsed = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload))); }
        catch (Exception ex) when (ex is FormatException or JsonException) { throw new CryptographicException("The payload is invalid."); }

        // Missing iv, value or mac is rejected; tag is ignored when reading.
        if (parsed is null || parsed.GetValueOrDefault("iv") is not { } iv
            || parsed.GetValueOrDefault("value") is not { } value
            || parsed.GetValueOrDefault("mac") is not { } mac)
            throw new CryptographicException("The payload is invalid.");

        // The MAC is checked in fixed time and before decryption, so a tampered iv or value is
        // rejected without touching the cipher.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Mac(iv, value)), Encoding.ASCII.GetBytes(mac)))
            throw new CryptographicException("The MAC is invalid.");

        using var aes = Aes.Create();
        aes.Key = _key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(value), Convert.FromBase64String(iv), PaddingMode.PKCS7));
    }

    /// <summary>
    /// The MAC covers the base64 strings of iv and value concatenated, not the raw bytes, and is
    /// lowercase hex; both must stay this way for payloads to match the other side.
    /// </summary>
    private string Mac(string iv, string value)
        => Convert.ToHexStringLower(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(iv + value)));

    /// <summary>HMAC-SHA256 of the data keyed by the application key as written (Laravel's
    /// hash_hmac('sha256', $data, config('app.key'))).</summary>
    public string HmacWithAppKey(string data)
        => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(AppKey), Encoding.UTF8.GetBytes(data)));
}
