namespace DraraRix.Core.Exams;

using System.Text.Json.Serialization;

internal static class Bc
{
    /// <summary>
    /// Null, empty or blank text counts as 0. Other text is parsed with the invariant culture, so
    /// "26.50" reads the same on any machine, and text that doesn't parse throws instead of
    /// yielding 0.
    /// </summary>
    public static decimal D(string? s) => string.IsNullOrWhiteSpace(s) ? 0
        : decimal.Parse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);

    // Exported marks arrive as text ("26.00","25.50","26.999999"); SQL truncates
    // (floor) to 2dp before any arithmetic. Mirror it so a fetch-and-total can
    // never diverge from the server by an epsilon around a strict pass boundary.
    public static decimal T2(decimal v) => decimal.Truncate(v * 100) / 100;   // 26.999999→26.99 (half-even would say 27.00); negatives truncate toward zero, matching SQL
    /// <summary>
    /// This always gives exactly two decimals after truncation, e.g. 25.505 → "25.50" and 7 →
    /// "7.00".
    /// </summary>
    public static string S2(decimal v) => T2(v).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A null side adds as zero, and the sum is truncated afterwards: "25.50" + "0.499" = 25.999 →
    /// "25.99".
    /// </summary>
    public static string Add(string? a, string? b) => S2(D(a) + D(b));
    /// <summary>
    /// Both sides are truncated before comparing, so "26.999" and "26.99" compare equal, just as
    /// they do on the server.
    /// </summary>
    public static int Cmp(string? a, string? b) => T2(D(a)).CompareTo(T2(D(b)));

    /// <summary>
    /// The obtained and max marks are taken as given. A max of null or "0" divides by zero and
    /// throws. Example: 412 of 600 gives 68.6666666… → 68.666666 → 68.67.
    /// </summary>
    public static double Pct(string obtained, string max)
        // Truncate to 6dp FIRST (matching SQL), then round to 2dp away-from-zero.
        => (double)Math.Round(decimal.Truncate(D(obtained) * 100 / D(max) * 1_000_000) / 1_000_000, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Rounding goes through decimal so that a value like 2.675 rounds to 2.68 as written, not by
    /// its binary double form.
    /// </summary>
    public static double Round(double v, int places) => (double)Math.Round((decimal)v, places, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A null value shows a dash. Only text containing a dot is stripped, so "26.50" → "26.5" and
    /// "26.00" → "26", while "100" stays "100".
    /// </summary>
    public static string? Trim(string? v) => v is null ? "—" : v.Contains('.') ? v.TrimEnd('0').TrimEnd('.') : v;
}

public sealed class Band
{
    public string grade { get; set; } = "";
    public decimal min { get; set; }
    public string? remark { get; set; }
}

public sealed class ResultLine
{
    public string subject { get; set; } = "";
    public string component { get; set; } = "total";
    public string? subject_ur { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, double?>? parts { get; set; }   // per-paper breakdown; only for the virtual Paper-group total line
    public string? max { get; set; }
    public string? pass_marks { get; set; }
    public string status { get; set; } = "not_entered";
    public string? obtained { get; set; }
    public string result { get; set; } = "not_entered";   // pass|fail|not_entered
    public string? grade { get; set; }
}

public sealed class SubjectTotal
{
    public string subject { get; set; } = "";
    public string? subject_ur { get; set; }
    public List<string> components { get; set; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, double?>? parts { get; set; }   // component → marks
    public string obtained { get; set; } = "0";
    public string max { get; set; } = "0";
    public string pass_marks { get; set; } = "0";
    public string result { get; set; } = "";   // pass / fail / not_entered
    public string? grade { get; set; }
}

public sealed class StudentResult
{
    public Guid student_id { get; set; }
    public string name { get; set; } = "";
    public string? name_ur { get; set; }
    public string admission_no { get; set; } = "";
    public string? roll_no { get; set; }
    public List<ResultLine> lines { get; set; } = [];
    public List<SubjectTotal> subjects { get; set; } = [];   // what the report card shows (paper-group pseudo-subject + optionals)
    public string obtained { get; set; } = "0";
    public string max { get; set; } = "0";
    public double? percentage { get; set; }
    public string? grade { get; set; }
    public string result { get; set; } = "incomplete";   // pass | fail | incomplete
    public int? position { get; set; }   // 1-based within section; ties share
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Guid>? parts_sat { get; set; }                // part exam_ids this student actually sat (only in the TOTALED=part view)
}

// One part exam's identity and weight (TOTALED view only).
public sealed record PartInfo(Guid exam_id, string name, int weight, bool published);

public sealed record SectionResults(IReadOnlyList<SectionPaper> papers, IReadOnlyList<StudentResult> students, int ranked_out_of, IReadOnlyList<Band> bands, string pass_rule, IReadOnlyList<PartInfo>? parts = null);

public sealed class SectionPaper
{
    public Guid id { get; set; }
    public Guid exam_id { get; set; }
    public Guid section_id { get; set; }
    public Guid subject_id { get; set; }
    public string subject { get; set; } = "";
    public string? subject_ur { get; set; }
    public string component { get; set; } = "total";
    public string? group_key { get; set; }
    public string max_marks { get; set; } = "0";
    public string pass_marks { get; set; } = "0";
    public string status { get; set; } = "draft";
    public Guid? teacher_id { get; set; }
    public int lock_version { get; set; }
}
