using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DraraRix.Update.Signing;

namespace DraraRix.Update.Integrity;

/// <summary>How the install compares with what was promised.</summary>
public static class IntegrityChecker
{
    /// <summary>
    /// How many changed files the screen names. A pile of them is not more understandable than a
    /// count.
    /// </summary>
    public const int MaxListed = 20;

    /// <summary>
    /// Checks the install against its signed <c>integrity.json</c>. When a signature is required, a
    /// missing, unreadable, malformed, unsigned or untrusted manifest locks the install (a build
    /// with no keys trusts none). <c>integrity.next.json</c> counts only when it is validly signed.
    /// Any difference locks the install as <c>files_changed</c>, naming the first
    /// <see cref="MaxListed"/>; otherwise the result is <c>ok</c> with the manifest's version.
    /// </summary>
    public static IntegrityResult Check(string installDir, ReleaseKeys keys, bool requireSignature, DateTimeOffset now)
    {
        var manifest = IntegrityManifest.Load(Path.Combine(installDir, IntegrityManifest.FileName));
        var check = manifest?.Check(keys) ?? SignatureCheck.Missing;
        if (manifest is null || check != SignatureCheck.Valid && (requireSignature || manifest.Problem() != null))
        {
            var (code, reason) = manifest is null ? ("no_manifest", "The list of its program files is missing or unreadable.")
                : check == SignatureCheck.Missing ? ("unsigned", "The list of its program files is not signed.")
                : check == SignatureCheck.Malformed ? ("malformed", "The list of its program files is malformed.")
                : ("untrusted", "The list of its program files is not signed by a key this build trusts.");
            return requireSignature
                ? IntegrityResult.Lock(code, reason, now, manifest?.Version)
                : new IntegrityResult("unchecked", null, 0, Array.Empty<string>(), 0, code, reason, now);
        }

        var next = IntegrityManifest.Load(Path.Combine(installDir, IntegrityManifest.NextFileName));
        if (next != null && next.Check(keys) != SignatureCheck.Valid) next = null;

        var found = Compare(installDir, manifest, next);
        if (found.Count > 0)
            return IntegrityResult.Lock("files_changed",
                $"{found.Count} of its program files differ from the signed list.", now,
                manifest.Version, manifest.Files.Count, found.Take(MaxListed).ToList(), found.Count);
        return new IntegrityResult("ok", manifest.Version, manifest.Files.Count, Array.Empty<string>(), 0,
            "ok", "The program files match the signed list.", now);
    }

    // ----------------------------------------------------------- classifying

    /// <summary>
    /// What changed, as readable lines ("missing: ", "changed: ", "added: " followed by the path),
    /// sorted ordinally so two checks of the same install come out identically.
    /// </summary>
    /// <param name="next">
    /// The update waiting to be applied, if any. In the trees an update manages, a file it retires
    /// may be missing, and a file may already hold the bytes it promises; neither is reported.
    /// </param>
    public static System.Collections.Generic.List<string> Compare(string installDir,
                                                                  IntegrityManifest manifest,
                                                                  IntegrityManifest? next = null)
    {
        // Workers add to these from several threads at once, so both must be concurrent
        // collections.
        var found = new ConcurrentBag<string>();
        // Keys are compared ignoring case, matching the table FromJson builds for the manifest.
        var actual = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The checks are independent, so the files are hashed in parallel.
        Parallel.ForEach(manifest.Files,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4) },
            entry =>
            {
                // Manifest paths are forward-slashed. They are turned into the local separator
                // before touching the disk.
                var path = Path.Combine(installDir, entry.Key.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                {
                    // Excused only when the newer release retires it from a tree the update manages.
                    if (next == null || !Excused(entry.Key) || next.Files.ContainsKey(entry.Key))
                        found.Add($"missing: {entry.Key}");
                    // A missing file is never hashed. Without this return, HashFile would throw on
                    // it.
                    return;
                }

                // A file that cannot be opened throws here, and the exception leaves
                // Parallel.ForEach as an AggregateException.
                var hash = IntegrityManifest.HashFile(path);
                actual[entry.Key] = hash; // no two entries share a path, so each worker writes its own key
                // The hash is compared ordinally. Both sides are lower-case hex, as HashFile and
                // Problem require.
                if (string.Equals(hash, entry.Value, StringComparison.Ordinal)) return;

                // A file in a tree the update manages may already hold the newer release's bytes.
                if (next != null && Excused(entry.Key) && next.Files.TryGetValue(entry.Key, out var promised)
                    && promised == hash) return;

                // Each changed file is listed once, because manifest paths are unique keys.
                found.Add($"changed: {entry.Key}");
            });

        // added — executables the manifest never described. Scanning the raw tree, not `actual`, because
        // a hash the manifest doesn't list is exactly what we're looking for and wasn't computed above.
        foreach (var root in manifest.Roots)
        {
            // A root absent from disk adds nothing. Its listed files are already reported as
            // missing above.
            var dir = Path.Combine(installDir, root.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // The path is made forward-slashed so it can be looked up in manifest and next.
                var rel = IntegrityManifest.Relative(installDir, file);
                // Only .exe and .dll files count as added. Any other stray file, under any root,
                // is never reported.
                if (!IntegrityManifest.IsExecutable(rel) || manifest.Files.ContainsKey(rel)) continue;
                // Excused when the release about to be applied promises exactly these bytes.
                if (next != null && Excused(rel) && next.Files.TryGetValue(rel, out var promised)
                    && promised == IntegrityManifest.HashFile(file)) continue;

                // An added file is hashed only when an update could excuse it. Otherwise it is
                // reported unhashed.
                found.Add($"added: {rel}");
            }
        }

        // Ordered ordinally, so two walks of the same install come out identically.
        return found.OrderBy(f => f, StringComparer.Ordinal)
                    .ToList();
    }

    /// <summary>
    /// Whether the update that is about to be applied is allowed to have changed or removed this
    /// file underneath the check. Everything else is promised continuously, so a difference
    /// against it is always reported.
    /// </summary>
    internal static bool Excused(string path) =>
        IntegrityManifest.KeptAcrossRollback.Any(r => path.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase));
}
