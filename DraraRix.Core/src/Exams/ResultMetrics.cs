using System.Collections.Generic;
using System.Linq;

namespace DraraRix.Core.Exams;

/// <summary>
/// Summary metrics for a result sheet.
///
/// The unit of comparison is the student's PERCENTAGE, not the raw mark: a
/// sheet can carry papers of different maxima, so mean(obtained) would be
/// meaningless. The class mean is the mean of per-student percentages over
/// students whose mark is “entered”, and the combined percentage is
/// sum(obtained) / sum(max) over the same pool. When the sheet's entered
/// maxima are all equal, the two coincide.
///
/// Percentages are computed from decimal strings - never via double for the
/// mark arithmetic - and rounded to 2 dp for display, e.g. “55/58 = 94.83%”.
/// </summary>
public static class ResultMetrics
{
    public static readonly string[] Statuses = { "entered", "absent", "exempt", "withheld", "not_entered" };

    public sealed record Input(string status, string? obtained, string max);

    /// <param name="eligible">All students on the sheet, whatever their status.</param>
    /// <param name="appeared">Students with status “entered”.</param>
    /// <param name="mean_student_percentage">
    /// The "how did the class do" number: mean of per-student percentages
    /// over the entered students, rounded to 2 dp; null when there are none.
    /// </param>
    /// <param name="mean_denominator">
    /// Number of entered students the mean was taken over.
    /// </param>
    /// <param name="combined_percentage">sum(obtained)/sum(max); null when the summed maximum is not positive.</param>
    /// <param name="combined_obtained">exact sum(obtained) over the entered students (decimal string).</param>
    /// <param name="combined_max">exact sum(max) over the entered students (decimal string).</param>
    /// <param name="highest">Best PERCENTAGE (not the raw mark) over the entered students; null when there are none.</param>
    /// <param name="lowest">Lowest percentage over the entered students; null when there are none.</param>
    /// <param name="comparable_scale">
    /// False when the entered students span more than one distinct max.
    /// </param>
    public sealed record Stats(
        int eligible, int appeared, int absent, int exempt, int withheld, int not_entered,
        double? mean_student_percentage, int mean_denominator,
        double? combined_percentage, string combined_obtained, string combined_max,
        double? highest, double? lowest, bool comparable_scale);

    /// <summary>
    /// Throws ArgumentException on an unknown status or an entered row
    /// without obtained / with a non-positive max.
    ///
    /// Percentages are TRUNCATED, not rounded, to 6 dp before feeding any
    /// sum; the mean, highest and lowest are then rounded to 2 dp.
    /// </summary>
    public static Stats Summarise(IReadOnlyList<Input> marks)
    {
        // Seeding every status at zero does two jobs: the ContainsKey test below checks statuses
        // against this list, and the lookups in the result never miss.
        Dictionary<string, int> counts = Statuses.ToDictionary(s => s, _ => 0);
        List<double> percentages = [];
        string obtainedSum = "0";
        string maxSum = "0";
        HashSet<string> entered_maxima = [];

        foreach (Input m in marks)
        {
            // An unknown status throws at once, so no partial Stats is ever returned.
            if (!counts.ContainsKey(m.status))
                throw new System.ArgumentException("Unknown mark status " + m.status);
            counts[m.status]++;
            // Rows that are not entered only add to the counts, so their obtained value may be
            // null.
            if (m.status != "entered") continue;
            if (m.obtained is null || Bc.Cmp(m.max, "0") <= 0)
                throw new System.ArgumentException("Entered marks need obtained and a positive maximum.");
            // The mark is truncated to 2 dp as the server does, and the percentage is truncated,
            // not rounded, to 6 dp in decimal and only then turned into double. For example,
            // 55/58 gives 94.827586..., which becomes 94.827586 and displays as 94.83.
            percentages.Add((double)(decimal.Truncate(Bc.T2(Bc.D(m.obtained)) * 100m / Bc.D(m.max) * 1000000m) / 1000000m));
            obtainedSum = Bc.Add(obtainedSum, m.obtained);
            maxSum = Bc.Add(maxSum, m.max);
            // Maxima are grouped by their string form.
            entered_maxima.Add(m.max);
        }

        // Only entered rows reach percentages, so this count always equals counts["entered"], not
        // the Stats.eligible total.
        int eligible = percentages.Count;
        // With no entered rows, the mean, highest and lowest are null, the mean denominator is 0,
        // and comparable_scale is true because the set of maxima is empty.
        return new Stats(
            marks.Count, counts["entered"], counts["absent"], counts["exempt"], counts["withheld"], counts["not_entered"],
            eligible == 0 ? null : Bc.Round(percentages.Sum() / eligible, 2), eligible,
            Bc.Cmp(maxSum, "0") > 0 ? Bc.Pct(obtainedSum, maxSum) : null, Bc.Add(obtainedSum, "0"), Bc.Add(maxSum, "0"),
            eligible == 0 ? null : Bc.Round(percentages.Max(), 2),
            eligible == 0 ? null : Bc.Round(percentages.Min(), 2),
            entered_maxima.Count <= 1);
    }

}
