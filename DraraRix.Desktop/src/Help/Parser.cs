/*
 * Turns a help article file into records: Parse splits `---` front matter into key/value metadata,
 * fills defaults, and passes the body to Blocks, which yields a flat list of headings, paragraphs,
 * lists, tables and screenshot markers. Inlines later breaks one block's text into plain, bold,
 * italic, code and link runs, and Plain flattens those runs back to text. TranslatableTexts walks
 * a parsed article for its drawn strings, and Fill substitutes day counts. The generated regexes
 * at the bottom are shared by all of these steps.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DraraRix.Desktop.Help;

/// <summary>One parsed help article. Slug names the article file.</summary>
public sealed record HelpArticle(
    string Slug,                 // "first-school", "shift-data"
    string Title,
    string Description,
    string Section,              // used to group the contents
    int Order,
    IReadOnlyList<string> Screens,
    IReadOnlyList<MdBlock> Blocks)
{
    /// <summary>Item count of the first ordered list after a "Steps" heading,
    /// else of the first ordered list in the article.</summary>
    public int StepCount => (Blocks
        .SkipWhile(b => b is not MdHeading h || !h.Text.StartsWith("Steps", StringComparison.Ordinal))
        .OfType<MdList>().FirstOrDefault(l => l.Ordered)
        ?? Blocks.OfType<MdList>().FirstOrDefault(l => l.Ordered))?.Items.Count ?? 0;
}

/// <summary>The contents sections; the first is the default.</summary>
public static partial class HelpMarkdown
{
    /// <summary>
    /// An article whose front matter names no section is placed in Sections[0].
    /// </summary>
    public static readonly IReadOnlyList<string> Sections = new[]
    {
        "Getting started", "Computers & licence", "Daily work", "Data & sync", "Account"
    };

    /// <summary>`---` front matter then markdown. No library; the format is
    /// small and has to stay editable by anyone who can write a sentence.</summary>
    public static HelpArticle Parse(string slug, string raw)
    {
        // FrontMatter and every split below look for a bare \n, so a CRLF file would otherwise
        // never match its front matter.
        raw = raw.Replace("\r\n", "\n");
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);
        var body = raw;

        // The match needs the file to open with "---\n" and the closing --- to be followed by
        // "\n"; a file ending right after the closing --- has no match and is read entirely as
        // body.
        var fm = FrontMatter().Match(raw);
        if (fm.Success)
        {
            foreach (var line in fm.Groups[1].Value.Split('\n'))
            {
                // A line with no colon, or one starting with a colon, is skipped; splitting at the
                // first colon keeps later colons, so "title: Step 2: sync" gives the value "Step
                // 2: sync".
                var split = line.IndexOf(':');
                if (split <= 0) continue;
                var value = line[(split + 1)..].Trim();
                // Only a matching pair of quotes is removed: "Hi" in double quotes becomes Hi,
                // while a value opening with " and closing with ' is kept whole. A repeated key
                // overwrites the earlier value.
                if (value.Length >= 2 && (value[0] == '"' || value[0] == '\''))
                    if (value[^1] == value[0]) value = value[1..^1];
                meta[line[..split].Trim()] = value;
            }
            body = fm.Groups[2].Value;
        }

        // "a, b,,c" yields a, b and c; a missing key yields an empty list.
        var screens = (meta.GetValueOrDefault("screens") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Title falls back to the slug, and order falls back to 99 when it is missing or not an
        // integer, such as "2a".
        return new HelpArticle(
            slug,
            meta.GetValueOrDefault("title") ?? slug,
            meta.GetValueOrDefault("description") ?? "",
            meta.GetValueOrDefault("section") ?? Sections[0],
            int.TryParse(meta.GetValueOrDefault("order"), out var o) ? o : 99,
            screens,
            Blocks(body));
    }

    /// <summary>Headings, paragraphs, flat ordered/unordered lists, tables and
    /// the screenshot line. Nothing nests deeper than that in these files.</summary>
    public static List<MdBlock> Blocks(string body)
    {
        var blocks = new List<MdBlock>();
        var lines = body.Split('\n');
        var para = new List<string>();

        // Buffered lines are trimmed and joined with single spaces, so a paragraph wrapped over
        // several lines becomes one block; every other block kind flushes first so no paragraph
        // runs across it.
        void Flush()
        {
            if (para.Count > 0)
                blocks.Add(new MdParagraph(string.Join(' ', para.Select(q => q.Trim()))));
            para.Clear();
        }

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd();
            if (line.Trim().Length == 0) { Flush(); continue; }

            // Matched before headings and lists, and only when the whole line is the marker with a
            // lowercase letter, digit and hyphen id.
            var shot = Shot().Match(line);
            if (shot is { Success: true }) { Flush(); blocks.Add(new MdShot(shot.Groups[1].Value)); continue; }

            // Only two to four hashes followed by whitespace count; "# Title" or "##### x" falls
            // through to paragraph text.
            var head = Heading().Match(line);
            if (head is { Success: true })
            {
                Flush();
                blocks.Add(new MdHeading(head.Groups[1].Length, head.Groups[2].Value.Trim()));
                continue;
            }

            var li = ListItem().Match(line);
            if (li is { Success: true })
            {
                Flush();
                // The first item decides the list kind, and the loop takes only following items of
                // that kind, so "1." followed by "-" starts a second list; a blank line also ends
                // the list.
                var ordered = char.IsDigit(li.Groups[1].Value[0]);
                var items = new List<string>();
                while (i < lines.Length && ListItem().Match(lines[i].TrimEnd()) is { Success: true } m
                       && char.IsDigit(m.Groups[1].Value[0]) == ordered)
                {
                    items.Add(m.Groups[2].Value.Trim());
                    // a wrapped continuation line belongs to the item above it
                    while (i + 1 < lines.Length && lines[i + 1].StartsWith("  ", StringComparison.Ordinal)
                           && lines[i + 1].Trim().Length > 0 && !ListItem().IsMatch(lines[i + 1].Trim()))
                        items[^1] += " " + lines[++i].Trim();
                    // After the loop i sits on the first line that is not an item; the decrement
                    // below lets the outer loop's i++ land on it again instead of skipping it.
                    i++;
                }
                i--;
                blocks.Add(new MdList(ordered, items));
                continue;
            }

            // Every consecutive line starting with '|' belongs to one table.
            if (line.TrimStart().StartsWith('|'))
            {
                Flush();
                var rows = new List<IReadOnlyList<string>>();
                for (; i < lines.Length && lines[i].TrimStart().StartsWith('|'); i++)
                {
                    var cells = Cells(lines[i]);
                    // Divider rows are dropped wherever they occur; the first kept row becomes the
                    // header, so a one-row table has a header and no rows.
                    if (cells.All(c => TableRule().IsMatch(c))) continue; // |---|---| divider
                    rows.Add(cells);
                }
                i--;
                if (rows.Count > 0)
                    blocks.Add(new MdTable(rows[0], rows.Skip(1).ToList()));
                continue;
            }

            // Any other line joins the pending paragraph.
            para.Add(line);
        }
        Flush();
        return blocks;
    }

    /// <summary>
    /// Only one outer pipe is removed from each end: "| a | b |" gives ["a", "b"].
    /// </summary>
    private static List<string> Cells(string row)
    {
        var r = row.Trim();
        if (r.StartsWith('|')) r = r[1..];
        if (r.EndsWith('|')) r = r[..^1];
        return r.Split('|').Select(c => c.Trim()).ToList();
    }

    /// <summary>Every string the help window actually draws, so a future
    /// language gets the whole surface in one go. File names, screen ids and
    /// the screenshot-line shapes are not copy, and are left out.</summary>
    public static IEnumerable<string> TranslatableTexts(HelpArticle a)
    {
        // Strings come out in order of first appearance, once each, and only if they contain a
        // letter, so an empty description, "42" or a "---" cell is skipped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in Pieces())
            if (t.Length > 0 && Words().IsMatch(t) && seen.Add(t)) yield return t;

        // Strings are yielded raw with their inline markup; screenshot blocks have no case and
        // contribute nothing.
        IEnumerable<string> Pieces()
        {
            yield return a.Title;
            yield return a.Description;
            foreach (var b in a.Blocks)
                switch (b)
                {
                    case MdHeading h: yield return h.Text; break;
                    case MdParagraph p: yield return p.Text; break;
                    case MdList l: foreach (var it in l.Items) yield return it; break;
                    case MdTable t: foreach (var c in t.Header) yield return c; foreach (var r in t.Rows) foreach (var c in r) yield return c; break;
                }
        }
    }

    /// <summary>Inline code, bold, italic, and [label](url). Nothing else; a
    /// help sentence that needs more probably wants to be two sentences.</summary>
    public static List<MdInline> Inlines(string text)
    {
        var parts = new List<MdInline>();
        var plain = new StringBuilder();
        void Plain() { if (plain.Length > 0) parts.Add(new(plain.ToString())); plain.Clear(); }

        for (int i = 0; i < text.Length;)
        {
            var c = text[i];
            // IndexOf returns -1 when there is no closing backtick, so a lone backtick stays plain
            // text; code contents are kept verbatim and not parsed further.
            if (c == '`' && text.IndexOf('`', i + 1) is var cl && cl > 0)
            { Plain(); parts.Add(new(text[(i + 1)..cl], Code: true)); i = cl + 1; continue; }

            // The inner text is parsed again and each run is marked Bold, so "**Save** now" gives
            // a bold "Save" followed by a plain " now".
            if (c == '*' && i + 1 < text.Length && text[i + 1] == '*'
                && text.IndexOf("**", i + 2, StringComparison.Ordinal) is var bc && bc > 0)
            { Plain(); foreach (var p in Inlines(text[(i + 2)..bc])) parts.Add(p with { Bold = true }); i = bc + 2; continue; }

            // The opener must be followed by a non-space and not preceded by a letter or digit,
            // and the closer must not be followed by one, so "snake_case" stays plain; if these
            // checks fail, the character is taken as plain text.
            if ((c == '*' || c == '_') && i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1])
                && (i == 0 || !char.IsLetterOrDigit(text[i - 1]))
                && text.IndexOf(c, i + 1) is var ic && ic > 0
                && (ic + 1 >= text.Length || !char.IsLetterOrDigit(text[ic + 1])))
            { Plain(); foreach (var p in Inlines(text[(i + 1)..ic])) parts.Add(p with { Italic = true }); i = ic + 1; continue; }

            // Match(text, i) searches onward from i, so the Index check rejects a link found
            // later; '[' is then kept as plain text.
            if (c == '[' && Link().Match(text, i) is { Success: true, Index: var li } lm && li == i)
            { Plain(); parts.Add(new(lm.Groups[1].Value, Url: lm.Groups[2].Value)); i += lm.Length; continue; }

            plain.Append(c); i++;
        }
        Plain();
        return parts;
    }

    /// <summary>Strips the inline markup so a wrapping label can size itself.</summary>
    public static string Plain(string text) => string.Concat(Inlines(text).Select(p => p.Text));

    /// <summary>Replaces the {trial_days} and {grace_days} placeholders with
    /// their day counts.</summary>
    public static string Fill(string text) => text
        .Replace("{trial_days}", "7", StringComparison.Ordinal)
        .Replace("{grace_days}", "7", StringComparison.Ordinal);

    /// <summary>
    /// Singleline lets . cross newlines, and the lazy first group stops at the first closing ---
    /// line.
    /// </summary>
    [GeneratedRegex(@"^---\n(.*?)\n---\n(.*)$", RegexOptions.Singleline)] private static partial Regex FrontMatter();
    [GeneratedRegex(@"^!\[\]\(screenshot:([a-z0-9-]+)\)\s*$")] private static partial Regex Shot();
    [GeneratedRegex(@"^(#{2,4})\s+(.+)$")] private static partial Regex Heading();
    [GeneratedRegex(@"^\s*([-*]|\d+\.)\s+(.+)$")] private static partial Regex ListItem();
    [GeneratedRegex(@"^:?-{3,}:?$")] private static partial Regex TableRule();
    [GeneratedRegex(@"\[([^\]]+)\]\(([^)\s]+)\)")] private static partial Regex Link();
    /// <summary>
    /// \p{L} matches a letter in any script.
    /// </summary>
    [GeneratedRegex(@"\p{L}")] private static partial Regex Words();
}

/// <summary>
/// The flags are independent; `with` in Inlines can set Bold and Italic on the same run.
/// </summary>
public sealed record MdInline(string Text, bool Bold = false, bool Italic = false, bool Code = false, string? Url = null);
