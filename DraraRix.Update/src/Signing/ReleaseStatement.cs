using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DraraRix.Update.Signing;

/// <summary>
/// A statement about one release: which product, which version, how big and how to
/// tell the package apart. The update check reads this next to the files and comes empty-handed
/// when it cannot verify them.
/// </summary>
public sealed partial record ReleaseStatement(
    string Product,
    string Version,
    string Channel,
    string FileName,
    long Size,
    string Sha256,
    string MinSupported = "")
{
    /// <summary>
    /// Part of the signed bytes, so changing this string invalidates every existing signature.
    /// </summary>
    public const string Format = "drararix-release/1";
    public const string CampusProduct = "drararix-campus";
    public const string Stable = "stable";
    public const string Beta = "beta";

    /// <summary>The setup file name of a version.</summary>
    public static string SetupFileName(string version) => $"DraraRix-Campus-Setup-{version}.exe";

    /// <summary>
    /// The exact bytes that are signed: the format line and seven fields, as UTF-8, joined
    /// by newlines, with no trailing newline. The receiving end rebuilds these bytes from the parsed
    /// fields, so the text of two files may vary while these cannot.
    /// </summary>
    public byte[] ToSignedBytes()
    {
        // No byte-order mark, so the signed bytes start with the format line itself.
        var utf = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        // Field order and the newline separators are fixed; reordering or adding a trailing
        // newline breaks verification. An empty min_supported still leaves "min_supported=" in the
        // text.
        return utf.GetBytes(Format + "\nproduct=" + Product + "\nversion=" + Version + "\nchannel=" + Channel
            + "\nfile=" + FileName + "\nsize=" + Size.ToString(CultureInfo.InvariantCulture)
            + "\nsha256=" + Sha256 + "\nmin_supported=" + MinSupported);
    }

    /// <summary>
    /// Three numeric segments, e.g. 2.1.0 or 10.20.1234; prerelease or build suffixes never match.
    /// </summary>
    [GeneratedRegex(@"^\d{1,3}\.\d{1,3}\.\d{1,4}$")]
    private static partial Regex VersionPattern();

    /// <summary>
    /// Lowercase only, matching the Convert.ToHexStringLower output of ForFile.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-f]{64}$")]
    private static partial Regex Sha256Pattern();

    /// <summary>The version check, as a building block for the rest.</summary>
    public static bool IsVersion(string version) => version is not null && VersionPattern().IsMatch(version);

    /// <summary>Compares dotted versions numerically: segment for segment, missing segments count as 0.</summary>
    public static int Compare(string a, string b)
    {
        var x = a.Split('.');
        var y = b.Split('.');
        for (var i = 0; i < 3; i++)
        {
            // NumberStyles.None refuses signs and whitespace; an unparsable or overflowing segment
            // counts as 0.
            long p = i < x.Length && long.TryParse(x[i], NumberStyles.None, CultureInfo.InvariantCulture, out var ax) ? ax : 0;
            long q = i < y.Length && long.TryParse(y[i], NumberStyles.None, CultureInfo.InvariantCulture, out var bx) ? bx : 0;
            if (p != q)
                return p.CompareTo(q);
        }
        return 0;
    }

    /// <summary>
    /// Strips the prerelease and build suffix from a product version: "2.0.2-dev.213+abc"
    /// counts as 2.0.2. Null when too little remains for a reading at all.
    /// </summary>
    public static string? Plain(string? productVersion)
    {
        if (string.IsNullOrWhiteSpace(productVersion))
            return null;
        var text = productVersion.Trim();
        // cut > 0 keeps a leading '-' or '+', so "-1.0.0" fails IsVersion and returns null.
        var cut = text.IndexOfAny(new[] { '+', '-', ' ' });
        if (cut > 0)
            text = text[..cut];
        var segments = text.Split('.');
        if (segments.Length > 3)
            text = string.Join('.', segments[..3]);
        return IsVersion(text) ? text : null;
    }

    /// <summary>Builds the statement for a file that already exists.</summary>
    public static ReleaseStatement ForFile(string path, string version, string channel = Stable, string minSupported = "")
    {
        // The size and the hash come from the same open stream, so they describe the same bytes.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new ReleaseStatement(CampusProduct, version, channel, Path.GetFileName(path),
            stream.Length, Convert.ToHexStringLower(SHA256.HashData(stream)), minSupported);
    }

    /// <summary>
    /// What is wrong with the statement, or null when it is plain. Version numbers of the form 2.1.0
    /// (three segments, same as the product), a file name as in the design, a positive size and a
    /// SHA-256 of 64 lowercase hex digits. A min_supported, when there is one, is itself a version
    /// and is no greater than the version it guards.
    /// </summary>
    public string? Problem()
    {
        if (Product != CampusProduct)
            return $"the product is '{Product}', not '{CampusProduct}'";
        if (!IsVersion(Version))
            return $"the version '{Version}' is not of the form 2.1.0";
        if (Channel is not (Stable or Beta))
            return $"the channel '{Channel}' is not stable or beta";
        // The file name must follow the version, so a valid statement cannot name another
        // release's setup.
        if (FileName != SetupFileName(Version))
            return $"the file name '{FileName}' is not {SetupFileName(Version)}";
        if (Size <= 0)
            return "the size is not positive";
        if (!Sha256Pattern().IsMatch(Sha256))
            return "the SHA-256 is not 64 lowercase hex digits";
        // An empty min_supported means no floor; otherwise 2.2.0 guarding 2.1.0 is rejected while
        // 2.1.0 guarding 2.1.0 passes.
        if (MinSupported.Length > 0 && (!IsVersion(MinSupported) || Compare(MinSupported, Version) > 0))
            return $"min_supported '{MinSupported}' is not a version at or below {Version}";
        return null;
    }
}
