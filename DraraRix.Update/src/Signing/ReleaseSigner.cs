using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DraraRix.Update.Signing;

/// <summary>
/// Ed25519 signing and checking, through BouncyCastle.
/// </summary>
public static class ReleaseSigner
{
    /// <summary>
    /// These sizes are fixed by Ed25519: a 32-byte public key, a 32-byte private seed and a 64-byte
    /// signature.
    /// </summary>
    public const int PublicKeySize = 32;
    public const int SeedSize = 32;
    public const int SignatureSize = 64;

    /// <summary>True only for a valid signature over exactly these bytes by exactly this key.</summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // A wrong number of bytes is an attacker-supplied file, never a programming error - the library would throw on it.
        if (publicKey.Length != PublicKeySize || signature.Length != SignatureSize) return false;
        // A key of the right length can still be an invalid curve point; that is caught here and
        // treated as a failed check rather than a crash.
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(forSigning: false, new Ed25519PublicKeyParameters(publicKey, 0));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(signature);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static byte[] Sign(byte[] seed, byte[] message)
    {
        // A wrong seed length is the caller's mistake, so it throws instead of quietly returning
        // nothing.
        if (seed.Length != SeedSize) throw new ArgumentException("An Ed25519 seed is 32 bytes.", nameof(seed));
        var signer = new Ed25519Signer();
        signer.Init(forSigning: true, new Ed25519PrivateKeyParameters(seed, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Ed25519 gets the public key from the seed alone, so the seed is the only secret the signer
    /// needs.
    /// </summary>
    public static byte[] PublicKeyOf(byte[] seed) => new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded();

    /// <summary>32 random bytes.</summary>
    public static byte[] NewSeed() => RandomNumberGenerator.GetBytes(SeedSize);

    /// <summary>
    /// Signs a statement and names the key - one call so the build cannot record one key while signing with another.
    ///
    /// Refuses a statement that is not shippable: signing is the act that turns a list into something the product treats as authentic, so it must not be reachable by half.
    /// </summary>
    public static SignedRelease SignStatement(ReleaseStatement statement, byte[] seed)
    {
        // The statement is checked before anything is signed, so a statement that cannot ship
        // never gets a signature.
        var problem = statement.Problem();
        if (problem is not null) throw new InvalidOperationException($"Cannot sign: {problem}.");
        var publicKey = PublicKeyOf(seed);
        // The key ID comes from the same seed that signs, so the signature always names the key
        // that made it.
        return SignedRelease.Create(statement, TrustedKey.IdOf(publicKey), Sign(seed, statement.ToSignedBytes()));
    }
}
