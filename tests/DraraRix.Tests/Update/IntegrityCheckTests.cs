/*
 * A single test walks one temporary install through each outcome of IntegrityChecker.Check: an
 * unsigned manifest, a manifest signed with the test's seed, the same signature checked against
 * the compiled keys, a changed file, and a deleted manifest. Outcome reduces each result to its
 * status and reason code. The finally block removes the folder whatever the result.
 */
using DraraRix.Update.Integrity;
using DraraRix.Update.Signing;
using Xunit;

namespace DraraRix.Tests.Update;

public class IntegrityCheckTests
{
    [Fact]
    public void The_install_is_ok_only_against_a_trusted_signed_list_of_unchanged_files()
    {
        string dir = Directory.CreateTempSubdirectory("drararix-integrity-").FullName;
        try
        {
            // This one timestamp is used both to build the manifest and for every check.
            var now = DateTimeOffset.UtcNow;
            Directory.CreateDirectory(Path.Combine(dir, "server"));
            File.WriteAllText(Path.Combine(dir, "server", "DraraRix.Server.dll"), "one");
            byte[] seed = ReleaseSigner.NewSeed();
            var keys = ReleaseKeys.From(Convert.ToBase64String(ReleaseSigner.PublicKeyOf(seed)));
            // The manifest covers the server folder while the dll still holds "one".
            var manifest = IntegrityManifest.Build(dir, "1.4.0", now, ["server"]);
            string list = Path.Combine(dir, IntegrityManifest.FileName);

            File.WriteAllText(list, manifest.ToJson());
            Assert.Equal(("locked", "unsigned"), Outcome(IntegrityChecker.Check(dir, keys, true, now)));

            // Signing overwrites the manifest file, so every check after this reads the signed
            // version.
            File.WriteAllText(list, manifest.SignWith(seed).ToJson());
            var ok = IntegrityChecker.Check(dir, keys, true, now);
            Assert.Equal(("ok", "1.4.0"), (ok.Status, ok.Version));
            // The build's own keys do not trust the test's signature: the lock stays.
            Assert.Equal(("locked", "untrusted"), Outcome(IntegrityChecker.Check(dir, ReleaseKeys.Compiled, true, now)));

            // The content changes after signing, so the signed hash no longer matches.
            File.WriteAllText(Path.Combine(dir, "server", "DraraRix.Server.dll"), "two");
            var changed = IntegrityChecker.Check(dir, keys, true, now);
            Assert.Equal(("locked", "files_changed"), Outcome(changed));
            // Changed names the file by a path relative to the install, with forward slashes.
            Assert.Equal(["changed: server/DraraRix.Server.dll"], changed.Changed);

            File.Delete(list);
            Assert.Equal(("locked", "no_manifest"), Outcome(IntegrityChecker.Check(dir, keys, true, now)));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    private static (string, string) Outcome(IntegrityResult r) => (r.Status, r.ReasonCode);
}
