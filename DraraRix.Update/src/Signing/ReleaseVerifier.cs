namespace DraraRix.Update.Signing;

/// <summary>Evaluates a release manifest's signature against a build's release keys.</summary>
public static class ReleaseVerifier
{
    /// <summary>
    /// Checks <paramref name="release"/>'s detached signature, selecting the trusted key by its
    /// <c>key_id</c>. A signed, well-formed release checked by a build with no release keys returns
    /// <see cref="SignatureCheck.NoTrustedKey"/>, so such a build never treats any signature as valid.
    /// </summary>
    public static SignatureCheck Check(SignedRelease? release, ReleaseKeys keys)
    {
        // A null description and a blank signature both count as unsigned, before any field is
        // inspected.
        if (release is null || string.IsNullOrWhiteSpace(release.Signature)) return SignatureCheck.Missing;
        // Shape is checked before keys, so a malformed description reports Malformed even on a
        // build with no keys.
        if (release.Format != "drararix-release/1" || release.Statement.Problem() != null)
            return SignatureCheck.Malformed;
        // With no release keys every signed, well-formed release stops here, so such a build never
        // reports Valid.
        if (keys.IsEmpty) return SignatureCheck.NoTrustedKey;

        // The key is chosen by the description's own key_id; an id the build does not hold is
        // UnknownKey, not Invalid.
        var key = keys.Find(release.KeyId);
        if (key is null) return SignatureCheck.UnknownKey;

        // Text that is not Base64 is reported as Invalid, the same as a signature that fails to
        // verify.
        byte[] signature;
        try { signature = Convert.FromBase64String(release.Signature); }
        catch (FormatException) { return SignatureCheck.Invalid; }

        // The bytes are rebuilt from the parsed fields, so changing any covered field breaks
        // verification.
        return ReleaseSigner.Verify(key.PublicKey, release.Statement.ToSignedBytes(), signature)
            ? SignatureCheck.Valid
            : SignatureCheck.Invalid;
    }

    /// <summary>A short, plain-language reason for <paramref name="check"/>, used in failure messages.</summary>
    public static string Describe(SignatureCheck check) => check switch
    {
        SignatureCheck.Valid => "the signature is valid",
        SignatureCheck.Missing => "the release is not signed",
        SignatureCheck.Malformed => "the release description is malformed",
        SignatureCheck.NoTrustedKey => "this build has no release key yet",
        SignatureCheck.UnknownKey => "the release is signed with a key this computer does not trust",
        _ => "the release signature does not verify"
    };
}
