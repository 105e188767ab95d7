using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace DraraRix.Update.Signing;

/// <summary>
/// The release key. The seed that signs updates is only ever written to disk sealed
/// with a passphrase: PBKDF2-SHA-256 turns the passphrase into an AES-256-GCM key, so a copied key
/// file on its own is of no use.
/// </summary>
public sealed record ReleaseKeyFile
{
    /// <summary>The file format.</summary>
    [JsonPropertyName("format")]
    public string Format { get; init; } = "drararix-release-key/1";

    /// <summary>The id of the public counterpart, to check the file is really this key.</summary>
    [JsonPropertyName("key_id")]
    public string KeyId { get; init; } = "";

    /// <summary>The public key, inside the file for the same reason.</summary>
    [JsonPropertyName("public_key")]
    public string PublicKey { get; init; } = "";

    /// <summary>The key derivation: PBKDF2 over SHA-256.</summary>
    [JsonPropertyName("kdf")]
    public string Kdf { get; init; } = "pbkdf2-sha256";

    /// <summary>The number of iterations.</summary>
    [JsonPropertyName("rounds")]
    public int Iterations { get; init; } = Rounds;

    /// <summary>The salt.</summary>
    [JsonPropertyName("salt")]
    public string Salt { get; init; } = "";

    /// <summary>The AES-GCM nonce.</summary>
    [JsonPropertyName("nonce")]
    public string Nonce { get; init; } = "";

    /// <summary>The enciphered seed.</summary>
    [JsonPropertyName("ciphertext")]
    public string Ciphertext { get; init; } = "";

    /// <summary>The AES-GCM tag.</summary>
    [JsonPropertyName("tag")]
    public string Tag { get; init; } = "";

    /// <summary>The date the key was made.</summary>
    [JsonPropertyName("created")]
    public DateTimeOffset Created { get; init; }

    /// <summary>The default number of PBKDF2 iterations.</summary>
    public const int Rounds = 600000;

    /// <summary>The shortest passphrase that is accepted.</summary>
    public const int MinPassphrase = 12;

    /// <summary>
    /// Writes the seed into a file, sealed with the passphrase.
    /// </summary>
    public static ReleaseKeyFile Encrypt(byte[] seed, string passphrase, DateTimeOffset now, int rounds = Rounds)
    {
        // The length is counted in UTF-16 code units, not bytes; the UTF-8 bytes fed to PBKDF2 can
        // be longer than this count.
        if (passphrase.Length < MinPassphrase)
            throw new ArgumentException($"The passphrase must have at least {MinPassphrase} characters.");
        // A fresh random salt per file means two files sealed with the same passphrase derive
        // different keys.
        var salt = RandomNumberGenerator.GetBytes(16);
        // MaxSize is 12 bytes, the standard GCM nonce; it is random per file and each derived key
        // seals only once.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        // 32 bytes gives the AES-256 key; Decrypt must use the same length, hash and iteration
        // count.
        var key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passphrase), salt, rounds, HashAlgorithmName.SHA256, 32);
        // GCM keeps the length, so the ciphertext is exactly as long as the seed.
        var ciphertext = new byte[seed.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        // A 16-byte tag; Decrypt builds AesGcm with the same size and rejects a tag of any other
        // length.
        using (var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
            aes.Encrypt(nonce, seed, ciphertext, tag);
        // The public key is stored beside the sealed seed so Decrypt can prove the opened seed is
        // the expected one.
        var publicKey = ReleaseSigner.PublicKeyOf(seed);
        return new ReleaseKeyFile
        {
            KeyId = TrustedKey.IdOf(publicKey),
            PublicKey = Convert.ToBase64String(publicKey),
            Iterations = rounds,
            Salt = Convert.ToBase64String(salt),
            Nonce = Convert.ToBase64String(nonce),
            Ciphertext = Convert.ToBase64String(ciphertext),
            Tag = Convert.ToBase64String(tag),
            Created = now,
        };
    }

    /// <summary>
    /// Opens the file with the passphrase and returns the seed. A wrong passphrase fails as
    /// a whole (the GCM tag does not verify) and, as the last step, so does a file whose derived
    /// public key is not the one written next to it.
    /// </summary>
    public byte[] Decrypt(string passphrase)
    {
        // Rejects other formats and any iteration count under 100,000, so a file cannot lower the
        // work needed per passphrase guess.
        if (Format != "drararix-release-key/1" || Kdf != "pbkdf2-sha256" || Iterations < 100_000)
            throw new CryptographicException("This is not an DraraRix release key file.");
        var key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passphrase), Convert.FromBase64String(Salt), Iterations,
            HashAlgorithmName.SHA256, 32);
        var ciphertext = Convert.FromBase64String(Ciphertext);
        var seed = new byte[ciphertext.Length];
        // A wrong passphrase or any altered salt, nonce, ciphertext or tag makes Decrypt throw
        // CryptographicException, and nothing is returned.
        using (var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
            aes.Decrypt(Convert.FromBase64String(Nonce), ciphertext, Convert.FromBase64String(Tag), seed);
        // Runs only after the tag verified: it catches a file whose public_key or key_id was
        // swapped for another pair.
        if (Convert.ToBase64String(ReleaseSigner.PublicKeyOf(seed)) != PublicKey)
            throw new CryptographicException("The key file does not match its public key.");
        return seed;
    }

    /// <summary>The file as it is written, indented.</summary>
    public string ToJson() =>
        System.Text.Json.JsonSerializer.Serialize(this, UpdateJson.Indented);

    /// <summary>
    /// The file back, or null when the text is not one: a replaced key pair is caught by the
    /// decrypt, not by the parse.
    /// </summary>
    public static ReleaseKeyFile? FromJson(string json)
    {
        // Only JsonException maps to null; bad base64 in a parsed file surfaces later, from
        // Decrypt, as a FormatException.
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<ReleaseKeyFile>(json, UpdateJson.Options);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
