using System.Security.Cryptography;

namespace DraraRix.Update.Signing;

/// <summary>
/// One key the installation trusts.
///
/// The installation checks a signature <i>against a named key</i> rather than against whatever key a server hands it: the manifest travels with the thing it must not be fooled about, so it cannot be the thing that says who may sign it.
/// </summary>
public sealed record TrustedKey
{
    public TrustedKey(byte[] publicKey)
    {
        // The length is checked here so a bad key fails when the key list is built, not later when
        // a signature is checked.
        if (publicKey.Length != ReleaseSigner.PublicKeySize) throw new ArgumentException("An Ed25519 public key is 32 bytes.", nameof(publicKey));
        PublicKey = publicKey;
        // The ID is computed once from the key bytes, so it always matches what the signer records
        // for the same key.
        KeyId = IdOf(publicKey);
    }

    public byte[] PublicKey { get; }

    /// <summary>The first 64 bits of the key's SHA-256 - not a secret, only a handle from the signature to the key that can check it.</summary>
    public string KeyId { get; }

    /// <summary>
    /// Surrounding whitespace is trimmed so a key pasted with a trailing newline still decodes.
    /// </summary>
    public static TrustedKey FromBase64(string publicKey) => new(Convert.FromBase64String(publicKey.Trim()));

    /// <summary>Shared with the signer so a signature and the key it names cannot be made by hashing different things.</summary>
    public static string IdOf(byte[] publicKey) => Convert.ToHexStringLower(SHA256.HashData(publicKey))[..16];
}

/// <summary>
/// The keys a signature may be made by.
///
/// One key at a time is the simple answer and the wrong one: it means the day the build key is rotated is the day every copy in the field has to be repaired by hand, and a copy that is not repaired is a copy that can never again take an update.
/// </summary>
public sealed class ReleaseKeys(IEnumerable<TrustedKey> keys)
{
    /// <summary>
    /// The keys are copied into a list, so the set cannot change after the object is built.
    /// </summary>
    public IReadOnlyList<TrustedKey> Keys { get; } = keys.ToList();

    /// <summary>An empty list is a build with nothing to verify against, which is a refusal rather than a free pass.</summary>
    public bool IsEmpty => Keys.Count == 0;

    /// <summary>
    /// Key IDs are matched exactly and ordinally; an unknown ID gives null, which the caller has to
    /// treat as a refusal.
    /// </summary>
    public TrustedKey? Find(string keyId) => Keys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal));

    /// <summary>
    /// Blank entries are dropped so an empty configuration line does not become a key that fails to
    /// decode.
    /// </summary>
    public static ReleaseKeys From(params string[] publicKeysBase64) =>
        new(publicKeysBase64.Where(k => !string.IsNullOrWhiteSpace(k)).Select(TrustedKey.FromBase64));

    /// <summary>
    /// Built from the constants in <see cref="ProductionReleaseKeys"/>.
    /// </summary>
    public static ReleaseKeys Compiled { get; } = new(ProductionReleaseKeys.PublicKeysBase64.Select(TrustedKey.FromBase64));
}

/// <summary>
/// The only place the updater's trusted public keys are defined.
/// </summary>
public static class ProductionReleaseKeys
{
    /// <summary>
    /// The Ed25519 public key the test suite signs with.
    /// Not a secret, and not worth one.
    /// </summary>
    public const string TestPublicKeyBase64 = "s6kIaJb5bXi4I7ovl1vHjRKmzio+XquA28xYQoz8fSA=";

    /// <summary>
    /// The keys this build will accept a signature from, one Base64 line each.
    ///
    /// A list, so the first rotation does not have to change its shape: a build that can only ever name one key is a build whose key can never be retired without breaking every installation in the field.
    /// </summary>
    public static readonly IReadOnlyList<string> PublicKeysBase64 =
    [
        "m/oL7Ou6nxKqte/MYfb8bghbOjVmoMC78pKm8xTv7UI=",
    ];
}
