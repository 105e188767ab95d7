/*
 * A release statement for 1.4.0 is signed with a fresh seed and checked three ways: after a JSON
 * round trip with keys made from that seed, with one field altered, and against the compiled keys.
 */
using DraraRix.Update.Signing;
using Xunit;

namespace DraraRix.Tests.Update;

public class ReleaseSigningTests
{
    private static readonly ReleaseStatement Statement = new(
        ReleaseStatement.CampusProduct, "1.4.0", ReleaseStatement.Stable,
        ReleaseStatement.SetupFileName("1.4.0"), 1234, new string('a', 64));

    [Fact]
    public void A_signed_release_verifies_and_a_changed_byte_is_refused()
    {
        var seed = ReleaseSigner.NewSeed();
        var keys = ReleaseKeys.From(Convert.ToBase64String(ReleaseSigner.PublicKeyOf(seed)));
        var signed = ReleaseSigner.SignStatement(Statement, seed);

        Assert.Equal(SignatureCheck.Valid, ReleaseVerifier.Check(SignedRelease.FromJson(signed.ToJson()), keys));
        // The with-copy changes only Size, from 1234 to 1235, which is enough to make the
        // signature Invalid.
        Assert.Equal(SignatureCheck.Invalid, ReleaseVerifier.Check(signed with { Size = 1235 }, keys));
        // Against the compiled keys the result only has to be something other than Valid.
        Assert.NotEqual(SignatureCheck.Valid, ReleaseVerifier.Check(signed, ReleaseKeys.Compiled));
    }
}
