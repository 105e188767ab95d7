using System;
using System.Collections.Generic;
using System.Linq;

namespace DraraRix.Desktop.Services.Printing;

/// <summary>
/// One printer setting per <see cref="PrintGroup"/>. Keyed by group rather
/// than by document kind: nobody wants to set up the same printer six times
/// for six kinds of paper in the same tray, and a group can grow new documents
/// without the setup having to change.
/// </summary>
public sealed record PrinterSetup
{
    /// <summary>
    /// Keyed by the PrintGroups constants; an empty map means nothing has been set up yet.
    /// </summary>
    public Dictionary<string, GroupPrintSettings> Groups { get; init; } = new();

    public bool HintSeen { get; init; }

    public DateTimeOffset? SavedAt { get; init; }

    /// <summary>
    /// A fresh instance on every read, so callers never share one dictionary.
    /// </summary>
    public static PrinterSetup Empty => new();

    public bool IsSetUp => Groups.Count > 0;

    public bool Has(string group) => Groups.ContainsKey(group);

    public GroupPrintSettings Resolve(string group, string? legacyPrinter)
    {
        // Saved settings are cleaned on every read as well as on write, so a setup kept from an
        // older build still prints.
        if (Groups.TryGetValue(group, out var s)) return Clean(group, s);

        // Any setting taken before the groups existed was the receipt printer,
        // and receipts is the first group. Starting empty would ask someone
        // everything they have already told DraraRix.
        return new GroupPrintSettings
        {
            Printer = string.IsNullOrWhiteSpace(legacyPrinter) ? null : legacyPrinter.Trim()
        };
    }

    /// <summary>
    /// Copies the dictionary rather than mutating it, so an earlier PrinterSetup value stays
    /// unchanged.
    /// </summary>
    public PrinterSetup With(string group, GroupPrintSettings settings) => this with
    {
        Groups = new Dictionary<string, GroupPrintSettings>(Groups) { [group] = Clean(group, settings) },
        SavedAt = DateTimeOffset.Now
    };

    public PrinterSetup Without(string group)
    {
        var rest = new Dictionary<string, GroupPrintSettings>(Groups);
        rest.Remove(group);
        return this with { Groups = rest, SavedAt = DateTimeOffset.Now };
    }

    /// <summary>
    /// Makes a saved setting safe to print with. A group's paper sizes change
    /// over time - a setup kept from an old build may name a size the group no
    /// longer offers - and a roll is always portrait, so its orientation is
    /// forced rather than trusted.
    /// </summary>
    public static GroupPrintSettings Clean(string group, GroupPrintSettings s)
    {
        var g = PrintGroups.Get(group);

        // Matched case-insensitively and stored lower case, so "A4" becomes "a4"; anything the
        // group no longer offers falls back to "auto".
        var paper = s.Paper is not null && g.Papers.Contains(s.Paper.ToLowerInvariant())
            ? s.Paper.ToLowerInvariant()
            : "auto";

        var orientation = s.Orientation?.ToLowerInvariant() is "portrait" or "landscape"
            ? s.Orientation.ToLowerInvariant()
            : "auto";

        return s with
        {
            Printer = string.IsNullOrWhiteSpace(s.Printer) ? null : s.Printer.Trim(),
            Paper = paper,
            Orientation = PaperSizes.IsRoll(paper) ? "portrait" : orientation,
            Copies = Math.Clamp(s.Copies, 1, 9)
        };
    }
}
