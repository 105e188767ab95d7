namespace DraraRix.Core.Licensing;

// A bound fingerprint matches either exactly or, when it is 20 hex chars long, as a prefix of the
// full fingerprint. Comparison ignores case.
public static class LicenceBinding
{
    public const int PrefixLength = 20;

    /// <summary>
    /// A null or empty value on either side never matches. A bound value of any length other than
    /// 20 must match the whole fingerprint.
    /// </summary>
    public static bool Matches(string bound, string fingerprint)
    {
        if (string.IsNullOrEmpty(bound) || string.IsNullOrEmpty(fingerprint))
        {
            return false;
        }
        // Both sides are lowered before the ordinal prefix test, so case never affects the result.
        bound = bound.ToLowerInvariant();
        fingerprint = fingerprint.ToLowerInvariant();
        return bound == fingerprint
            || (bound.Length == PrefixLength && fingerprint.StartsWith(bound, StringComparison.Ordinal));
    }
}
