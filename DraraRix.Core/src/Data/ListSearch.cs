using System.Text.RegularExpressions;
using Dapper;

namespace DraraRix.Core.Data;

/// <summary>
/// The list quick filter. Multi-word: `q="sara 02"` finds Sara
/// whose code matches "02". OR within a word, AND between words; text fields match by
/// substring, EXCEPT a short numeric word also EXACT-matches numeric codes, folded
/// (leading zeros stripped) — otherwise "0102" would also find 221024 or 220102.
/// </summary>
public sealed class ListSearch
{
    // ی/ي → ی, ک/ك → ک, digits → Latin, with diacritics and tatweel/ZWNJ/RTL marks dropped.
    internal const string FoldFrom = "ÀÁÂÃÄÅàáâãäåÇçÈÉÊËèéêëÌÍÎÏìíîïÑñÒÓÔÕÖØòóôõöøÙÚÛÜùúûüÝýÿيىكهۀةأإآٱ۰۱۲۳۴۵۶۷۸۹٠١٢٣٤٥٦٧٨٩ًٌٍَُِّْٰٕٔـ\u200C\u200D\u200F\u200E";
    /// <summary>
    /// Position i in FoldTo is the image of position i in FoldFrom. FoldFrom entries past FoldTo's
    /// length are dropped, which is how marks are stripped.
    /// </summary>
    internal const string FoldTo = "AAAAAAaaaaaaCcEEEEeeeeIIIIiiiiNnOOOOOOooooooUUUUuuuuYyyییکہہہاااا01234567890123456789";

    public IReadOnlyList<string> Words { get; }
    public bool IsEmpty => Words.Count == 0;

    private ListSearch(IReadOnlyList<string> words) => Words = words;

    /// <summary>
    /// Words are folded before splitting, cut to 64 characters, de-duplicated, and capped at 8. For
    /// example, "Sara, 002" gives ["sara", "002"].
    /// </summary>
    public static ListSearch Parse(string? q) => new(
        Fold(q ?? "").Split([' ', '\t', '\n', '\r', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Length > 64 ? w[..64] : w)
            .Distinct().Take(8).ToList());

    /// <summary>
    /// Only ASCII digits count, which works because Fold has already turned the other digit forms
    /// into Latin.
    /// </summary>
    public static bool IsNumeric(string word) => word.Length > 0 && word.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// The SQL <c>WHERE</c> predicate (parenthesized, no <c>WHERE</c> keyword). Parameters land
    /// on <paramref name="p"/>; names are prefixed <c>eb_*</c> — the caller must not reuse them.
    /// <paramref name="text"/>: substring-matched; <paramref name="exact"/>: code-exact plus
    /// substring; <paramref name="digits"/>: digit-only match, ≥4-digit words only.
    /// </summary>
    /// <param name="p">Dapper parameters to append to.</param>
    /// <param name="text">Columns matched by substring.</param>
    /// <param name="exact">Columns matched exactly (and by substring).</param>
    /// <param name="digits">Columns matched digit-only, for ≥4-digit words.</param>
    public string Sql(DynamicParameters p,
        IEnumerable<string>? text = null, IEnumerable<string>? exact = null, IEnumerable<string>? digits = null)
    {
        // An empty query filters nothing.
        if (IsEmpty) return "TRUE";
        var textCols = (text ?? []).ToArray();
        var exactCols = (exact ?? []).ToArray();
        var digitCols = (digits ?? []).ToArray();

        var wordClauses = new List<string>();
        for (int i = 0; i < Words.Count; i++)
        {
            var w = Words[i];
            bool num = IsNumeric(w);
            // Parameter names carry the word index so the words never collide.
            p.Add($"eb_q{i}", w);
            p.Add($"eb_l{i}", "%" + EscapeLike(w) + "%");
            var cols = new List<string>();
            // "0102" becomes "102". An all-zero word like "000" becomes empty and skips the folded
            // code comparison.
            var wn = num ? w.TrimStart('0') : "";
            if (wn.Length > 0) p.Add($"eb_n{i}", wn);
            foreach (var c in exactCols)
            {
                cols.Add($"eb_fold({c}) = @eb_q{i}");
                if (wn.Length > 0)
                    cols.Add($"ltrim(regexp_replace(coalesce({c}, ''), '\\D', '', 'g'), '0') = @eb_n{i}");
            }
            if (!num)
            {
                foreach (var c in textCols.Concat(exactCols)) cols.Add($"eb_fold({c}) LIKE @eb_l{i}");
            }
            else
            {
                // The word holds only digits, so it brings no regex metacharacters. "02" matches
                // "room 02" but not "1023".
                p.Add($"eb_r{i}", @"(^|[^0-9])" + w + @"([^0-9]|$)");
                foreach (var c in textCols) cols.Add($"eb_fold({c}) ~ @eb_r{i}");
                // Words shorter than 4 digits would substring-match too many digit strings.
                if (w.Length >= 4)
                    foreach (var c in digitCols) cols.Add($"regexp_replace(coalesce({c}, ''), '\\D', '', 'g') LIKE @eb_l{i}");
            }
            // A word with no usable column yields FALSE, which makes the whole AND false.
            wordClauses.Add(cols.Count == 0 ? "FALSE" : "(" + string.Join(" OR ", cols) + ")");
        }
        return "(" + string.Join(" AND ", wordClauses) + ")";
    }

    /// <summary>
    /// The same predicate, in memory — for filtering data already loaded before paginating.
    /// </summary>
    /// <param name="text">Columns matched by substring.</param>
    /// <param name="exact">Columns matched exactly (and by substring).</param>
    /// <param name="digits">Columns matched digit-only, for ≥4-digit words.</param>
    public bool Matches(IEnumerable<string?>? text = null, IEnumerable<string?>? exact = null, IEnumerable<string?>? digits = null)
    {
        if (IsEmpty) return true;
        // Empty values are skipped, and the rest are folded exactly as the query words were.
        var t = (text ?? []).Where(v => !string.IsNullOrEmpty(v)).Select(v => Fold(v!)).ToArray();
        var e = (exact ?? []).Where(v => !string.IsNullOrEmpty(v)).Select(v => Fold(v!)).ToArray();
        var d = (digits ?? []).Where(v => !string.IsNullOrEmpty(v))
            .Select(v => new string(v!.Where(char.IsAsciiDigit).ToArray())).ToArray();
        foreach (var w in Words)
        {
            bool num = IsNumeric(w);
            var wn = num ? w.TrimStart('0') : "";
            bool ok = false;
            foreach (var c in e)
            {
                // This is the in-memory twin of the code-exact and leading-zero comparison in Sql.
                if (c == w || (wn.Length > 0 && new string(c.Where(char.IsAsciiDigit).ToArray()).TrimStart('0') == wn)) { ok = true; break; }
            }
            if (!ok && !num) foreach (var c in t) if (c.Contains(w, StringComparison.Ordinal)) { ok = true; break; }
            if (!ok && num) foreach (var c in t) if (Regex.IsMatch(c, @"(^|[^0-9])" + w + @"([^0-9]|$)")) { ok = true; break; }
            if (!ok && !num) foreach (var c in e) if (c.Contains(w, StringComparison.Ordinal)) { ok = true; break; }
            // The 4-digit floor matches Sql.
            if (!ok && num && w.Length >= 4) foreach (var c in d) if (c.Contains(w, StringComparison.Ordinal)) { ok = true; break; }
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// Lowercase, Persian/Arabic → canonical, Arabic-Indic digits → Latin,
    /// diacritics/kashida/ZWNJ/bidi-mark stripped. Must agree with the SQL fold character for
    /// character.
    /// </summary>
    public static string Fold(string value)
    {
        // Null and empty input both fold to "".
        if (string.IsNullOrEmpty(value)) return "";
        var folded = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Mirror the SQL fold's translate(): fold-map members map to their canonical form
            // (or are dropped), everything else is left alone.
            var i = FoldFrom.IndexOf(ch);
            if (i >= 0) { if (i < FoldTo.Length) folded.Append(FoldTo[i]); }
            else folded.Append(ch);
        }
        // Lowercasing happens after mapping, so uppercase Latin output from the map ends up
        // lowercase too.
        return folded.ToString().ToLowerInvariant().Trim();
    }
    /// <summary>
    /// The backslash is escaped first so the escapes added for % and _ are not doubled.
    /// </summary>
    public static string EscapeLike(string v) => v.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
