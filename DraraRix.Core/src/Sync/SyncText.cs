using DraraRix.Core.Data;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DraraRix.Core.Sync;

/// <summary>
/// Wording for the cloud link's report: catalogue sentences with :name placeholders,
/// filled from parameters. <see cref="Line.Template"/> is the English sentence, carried
/// beside the message.
/// </summary>
public static class SyncText
{
    public const string Uploaded = "Whole school uploaded: :n records";
    public const string Sent = ":n changes sent in :batches batches";
    public const string Relayed = ":n messages relayed, :updated delivery updates";

    /// <param name="args">tokens keyed without the colon.</param>
    public static Line Of(string template, params (string Key, object Value)[] args)
    {
        // Values are rendered with the invariant culture, so numbers and dates read the same on
        // any computer.
        var map = args.ToDictionary(a => a.Key, a => Convert.ToString(a.Value,
            System.Globalization.CultureInfo.InvariantCulture) ?? "");
        return new(Text.Fill(template, map), template, map);
    }

    /// <summary>The sentences a failure may be reported in, with :name placeholders for
    /// their parameters.</summary>
    public static readonly IReadOnlyList<string> Problems =
    [
        "The cloud could not be reached: :error",
        "Another computer is registered as this campus.",
        "The cloud answered :status to the exchange.",
        "The cloud answered :status.",
        "The cloud refused the batch (:status): :error",
        "The cloud answered without an acknowledgement.",
        "The cloud could not be reached; plan, announcements and replies will update when it is back.",
        "The cloud could not be reached; messages wait on this campus.",
        "The cloud could not be reached; the upload continues next time.",
        "The cloud refused the :table upload (:status).",
        "The upload stopped on an error on this computer; it continues next time. :error",
        "The saved cloud key cannot be read with this computer's key. Connect again with the campus sync key.",
        "This credential was issued to another computer.",
    ];

    /// <summary>
    /// Longest literal text is tried first, so a sentence that is a prefix of a longer one cannot
    /// capture it: "The cloud answered :status." would otherwise match the text of the exchange
    /// sentence with status "200 to the exchange".
    /// </summary>
    static readonly (string Key, Regex Pattern, string[] Names)[] Patterns =
        Problems.OrderByDescending(t => Regex.Replace(t, ":[a-z_]+", "").Length).Select(t =>
        {
            var names = Regex.Matches(t, ":([a-z_]+)").Select(m => m.Groups[1].Value).ToArray();
            // Each placeholder becomes a lazy group anchored at both ends; Singleline lets an
            // :error value span newlines.
            var pattern = "^" + Regex.Replace(Regex.Escape(t), ":([a-z_]+)", "(.*?)") + "$";
            return (t, new Regex(pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant), names);
        }).ToArray();

    /// <summary>A report line: the message to display, the English sentence behind it,
    /// and its parameters.</summary>
    public sealed record Line(string Message, string Template,
        IReadOnlyDictionary<string, string> Args);

    /// <summary>Resolve a message to a catalogue sentence by matching it against
    /// the catalogue. A message that matches no entry is kept as it arrived.</summary>
    public static Line Explain(string message)
    {
        foreach (var (template, re, names) in Patterns)
        {
            var m = re.Match(message);
            if (!m.Success)
                continue;
            var args = new Dictionary<string, string>();
            for (var i = 0; i < names.Length; i++)
                args[names[i]] = m.Groups[i + 1].Value;
            return new(message, template, args);
        }
        // An unmatched message becomes its own template with no parameters, so the display still
        // shows it verbatim.
        return new(message, message, new Dictionary<string, string>());
    }

    /// <summary>Understood, or null.</summary>
    public static Line? ExplainOrNull(string? message)
        => message is null ? null : Explain(message);

    /// <summary>A run's report: the whole-school upload, what was sent and relayed, and
    /// any failure.</summary>
    public static IReadOnlyList<Line> Lines(CampusSync.LinkRun run)
    {
        var lines = new List<Line>();

        if (run.Seeded is { } seeded)
        {
            // Tables whose entry lacks an "added" count contribute zero rather than failing the
            // total.
            var added = seeded.Sum(t => t.Value?["added"]?.GetValue<int>() ?? 0);
            lines.Add(Of(SyncText.Uploaded,
                ("n", added.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture))));
        }

        // Without a sync result only the run's own error can be reported; relay and exchange are
        // not looked at.
        if (run.Sync is null)
        {
            if (run.Error is { Length: > 0 } e)
                lines.Add(Explain(e));
            return lines;
        }
        // A sync error replaces the sent-count line instead of appearing beside it.
        lines.Add(run.Sync.Error is { Length: > 0 } se ? Explain(se)
            : Of(SyncText.Sent,
                ("n", run.Sync.Sent.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)),
                ("batches", run.Sync.Batches.ToString(System.Globalization.CultureInfo.InvariantCulture))));

        if (run.Relay is { } relay)
            lines.Add(relay.Error is { Length: > 0 } re ? Explain(re)
                : Of(SyncText.Relayed,
                    ("n", relay.Relayed.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)),
                    ("updated", relay.Updated.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture))));

        if (run.Exchange is { } exchange && exchange.Error is { Length: > 0 } xe)
            lines.Add(Explain(xe));
        return lines;
    }
}
