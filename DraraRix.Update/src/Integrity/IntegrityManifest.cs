using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraraRix.Update.Signing;

namespace DraraRix.Update.Integrity;

/// <summary>
/// A promise about an DraraRix install's files: which ones are expected, what each must hash to, and a
/// signature over all of it.
///
/// <para>
/// The signature, not the hashes, is the point. Someone with disk access who can edit a file can edit
/// its hash in the same breath. What they cannot do is sign it, and without a trusted key a replacement
/// manifest does not check out.
/// </para>
///
/// <para>
/// Only DraraRix-built code is named, under the roots the manifest lists.
/// </para>
/// </summary>
public sealed record IntegrityManifest
{
    /// <summary>
    /// Problem rejects any manifest whose format differs. Changing this string orphans every
    /// manifest already shipped.
    /// </summary>
    public const string FormatName = "drararix-integrity/1";
    public const string FileName = "integrity.json";

    /// <summary>The promise about the update waiting to be applied, signed like this one.</summary>
    public const string NextFileName = "integrity.next.json";

    /// <summary>Where DraraRix code lives.</summary>
    public static readonly IReadOnlyList<string> DefaultRoots =
        ["server", "desktop", "update", "pgsql/bin"];

    /// <summary>
    /// Trees an update may replace and a rollback restores: the updater under update/ and the
    /// embedded PostgreSQL binaries.
    /// </summary>
    public static readonly IReadOnlyList<string> KeptAcrossRollback =
        ["update", "pgsql/bin"];

    /// <summary>
    /// Roots whose files are promised only where they are executables, rather than every file
    /// found there.
    /// </summary>
    public static readonly IReadOnlyList<string> ExecutablesOnly =
        ["pgsql/bin"];

    /// <summary>
    /// Every property except Built is part of what ToSignedBytes covers, apart from key_id and
    /// signature themselves.
    /// </summary>
    [JsonPropertyName("format")]    public string Format { get; init; } = FormatName;
    [JsonPropertyName("product")]   public string Product { get; init; } = "drararix-campus";
    [JsonPropertyName("version")]   public string Version { get; init; } = "";
    /// <summary>
    /// Built is not signed, so it can be changed without invalidating the signature.
    /// </summary>
    [JsonPropertyName("built")]     public DateTimeOffset? Built { get; init; }
    [JsonPropertyName("roots")]     public IReadOnlyList<string> Roots { get; init; } = DefaultRoots;
    [JsonPropertyName("files")]     public IReadOnlyDictionary<string, string> Files { get; init; } = new Dictionary<string, string>();
    [JsonPropertyName("key_id")]    public string? KeyId { get; init; }
    [JsonPropertyName("signature")] public string? Signature { get; init; }

    /// <summary>
    /// An empty signature counts as unsigned, the same as a null one.
    /// </summary>
    [JsonIgnore] public bool IsSigned => !string.IsNullOrEmpty(Signature);

    /// <summary>
    /// The bytes that are signed and verified: the header, then every file in a FIXED order.
    ///
    /// <para>
    /// Files are sorted by their lower-cased path and then by the path itself, both ordinally, so the
    /// same manifest produces the same bytes on every machine.
    /// </para>
    /// </summary>
    public byte[] ToSignedBytes()
    {
        // Lines are joined with '\n' and have no trailing newline. Any change in layout
        // invalidates every existing signature.
        var sb = new StringBuilder();
        sb.Append(Format).Append('\n').Append("product=").Append(Product)
          .Append('\n').Append("version=").Append(Version)
          .Append('\n').Append("roots=").Append(string.Join(',', Roots));

        // Sorting by the lower-cased path first keeps the order stable whichever comparer the
        // dictionary uses. The second sort breaks ties between paths that differ only in case.
        foreach (var (path, hash) in Files
                     .OrderBy(f => f.Key.ToLowerInvariant(), StringComparer.Ordinal)
                     .ThenBy(f => f.Key, StringComparer.Ordinal))
            sb.Append('\n').Append(hash).Append(' ').Append(path);

        // Paths are encoded as UTF-8, so a non-ASCII name signs the same way on every machine.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>Why this is not a well-formed manifest, or null when it is.</summary>
    public string? Problem()
    {
        // The checks run cheapest first, and only the first problem found is returned.
        if (Format != FormatName) return "not an DraraRix integrity manifest";
        if (Product != "drararix-campus") return "made for another product";
        if (!ReleaseStatement.IsVersion(Version)) return "no version";
        // An empty list of roots is rejected. FromJson turns a missing list into an empty one, so
        // an omitted roots field fails here.
        if (Roots.Count == 0 || Roots.Any(r => !SafePath(r) || r.Contains(','))) return "the folders it covers are not valid";
        if (Files.Count == 0) return "it lists no files";

        foreach (var (path, hash) in Files)
        {
            // Newlines in a path are refused because a path ending in "\nabc" could forge an extra
            // line in the signed bytes.
            if (!SafePath(path)) return "a path is not valid: " + path;
            // A hash must be exactly 64 lower-case hex characters, the length of a SHA-256 digest.
            // Upper-case hex is rejected.
            if (hash.Length != 64 || !hash.All(c => c is (>= 'a' and <= 'f') or (>= '0' and <= '9')))
                return "a hash is not valid: " + path;
        }

        // Null means well-formed only. The signature is judged separately by Check.
        return null;
    }

    /// <summary>A relative, forward-slashed path that cannot climb out of the install.</summary>
    private static bool SafePath(string p) =>
        p.Length is > 0 and < 400
        && !p.Contains('\\') && !p.Contains('\n') && !p.Contains('\r')
        && !p.StartsWith('/') && !p.Contains(':')
        && p.Split('/').All(s => s.Length > 0 && s != "." && s != "..");

    // ---------------------------------------------------------------- building and signing

    /// <summary>
    /// Describes an install as it should be now. Run by the maintainer on their own tree.
    /// </summary>
    /// <param name="roots">Defaults to the whole managed tree. A build's own trees override it.</param>
    public static IntegrityManifest Build(string installDir, string version, DateTimeOffset built,
                                          IReadOnlyList<string>? roots = null)
    {
        // Paths are sorted ordinally, so the JSON written out is byte-stable between builds.
        roots ??= DefaultRoots;
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);

        foreach (var root in roots)
        {
            var dir = Path.Combine(installDir, root.Replace('/', Path.DirectorySeparatorChar));
            // A root absent from the tree is skipped but still recorded in Roots.
            if (!Directory.Exists(dir)) continue;

            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Relative paths are forward-slashed here to match SafePath and the checker.
                var rel = Relative(installDir, file);

                // A tree promised as executables only is filtered, not walked whole.
                if (ExecutablesOnly.Contains(root) && !IsExecutable(rel)) continue;

                // Duplicate keys cannot occur unless roots overlap. If they do, the last hash
                // written wins.
                files[rel] = HashFile(file);
            }
        }

        // Roots is copied, so a later change to the caller's list cannot alter what gets signed.
        return new IntegrityManifest { Version = version, Built = built, Roots = roots.ToList(), Files = files };
    }

    /// <summary>Signs with the release seed. The seed never lands on the customer's machine.</summary>
    public IntegrityManifest SignWith(byte[] seed)
    {
        // Any previous key id or signature is stripped first, so they are never part of what gets
        // checked.
        var unsigned = this with { KeyId = null, Signature = null };

        // Sign only what the client will check: a manifest that could never exist on the wire must
        // not be producible. ToSignedBytes has no path/hash validation of its own.
        var problem = unsigned.Problem();
        if (problem != null)
            throw new InvalidOperationException("Cannot sign the integrity manifest: " + problem + ".");

        // The key id is derived from the seed, so it always matches the key that made the
        // signature.
        var publicKey = ReleaseSigner.PublicKeyOf(seed);
        return unsigned with
        {
            KeyId     = TrustedKey.IdOf(publicKey),
            Signature = Convert.ToBase64String(ReleaseSigner.Sign(seed, unsigned.ToSignedBytes())),
        };
    }

    /// <summary>Whether the signature fits a trusted key — never whether the file "looks" like one it has.</summary>
    public SignatureCheck Check(ReleaseKeys keys)
    {
        // Malformed is judged before keys are looked up, so a bad manifest reports the same result
        // whatever keys are present.
        if (!IsSigned) return SignatureCheck.Missing;
        if (Problem() != null) return SignatureCheck.Malformed;
        if (keys.IsEmpty) return SignatureCheck.NoTrustedKey;

        var key = keys.Find(KeyId);
        if (key == null) return SignatureCheck.UnknownKey;

        byte[] signature;
        // Invalid base64 counts as a bad signature rather than throwing.
        try { signature = Convert.FromBase64String(Signature!); }
        catch (FormatException) { return SignatureCheck.Invalid; }

        // The bytes are rebuilt from the parsed fields, so formatting changes in the JSON never
        // affect verification.
        return ReleaseSigner.Verify(key.PublicKey, ToSignedBytes(), signature)
            ? SignatureCheck.Valid
            : SignatureCheck.Invalid;
    }

    // ------------------------------------------------------------------ I/O

    public string ToJson() => JsonSerializer.Serialize(this, UpdateJson.Indented);

    /// <summary>Null when the file is not a manifest this code recognises; the caller decides what that means.</summary>
    public static IntegrityManifest? FromJson(string json)
    {
        try
        {
            // Options must accept the snake-case names. A JSON "null" gives a null result without
            // throwing.
            var manifest = JsonSerializer.Deserialize<IntegrityManifest>(json, UpdateJson.Options);
            // Case-insensitive like the other hash tables, and never null for one that omitted them.
            return manifest is null ? null : manifest with
            {
                Files = new Dictionary<string, string>(manifest.Files ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
                Roots = manifest.Roots ?? Array.Empty<string>(),
            };
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { return null; }
    }

    /// <summary>Null when the file is absent or unreadable — "this install has no promise", which is truthful.</summary>
    public static IntegrityManifest? Load(string path)
    {
        // If the file vanishes between the existence check and the read, the IOException also
        // gives null.
        try { return File.Exists(path) ? FromJson(File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// This assumes the file lies under installDir. Otherwise the relative path starts with "..".
    /// </summary>
    public static string Relative(string installDir, string file) =>
        Path.GetRelativePath(installDir, file).Replace('\\', '/');

    public static bool IsExecutable(string path) =>
        path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);

    /// <summary>SHA-256, lower-case hex, streamed.</summary>
    public static string HashFile(string file)
    {
        // Writers and deleters are allowed to share the file, so a file held open by the running
        // product can still be hashed.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
