using System;
using System.Collections.Generic;

namespace DraraRix.Update.Integrity;

/// <summary>
/// One check of an DraraRix install against what it is meant to contain: the answer behind the
/// "your install has been changed" screen.
///
/// <para>
/// It is an explanation, never a recommendation. It reports what it observed, meaning which files
/// differ and how many, and leaves the decision to the administrator.
/// </para>
/// </summary>
public sealed record IntegrityResult(
    string Status,
    string? Version,
    int    Files,                   // what was checked
    IReadOnlyList<string> Changed,  // a readable sample, never "all of them"
    int    ChangedCount,            // how many there really are
    string ReasonCode,
    string Reason,
    DateTimeOffset CheckedAt)
{
    /// <summary>Whether the check locked the install.</summary>
    public bool Locked => Status == "locked";

    /// <summary>
    /// Builds only a locked result. A missing sample becomes an empty list, and the count defaults
    /// to zero, so a caller passing a sample must pass its true total separately.
    /// </summary>
    public static IntegrityResult Lock(string code, string reason, DateTimeOffset at,
                                       string? version = null, int files = 0,
                                       IReadOnlyList<string>? changed = null, int count = 0) =>
        new("locked", version, files, changed ?? Array.Empty<string>(), count, code, reason, at);
}
