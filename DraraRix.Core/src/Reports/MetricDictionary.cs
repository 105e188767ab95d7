/*
 * Holds a fixed catalogue of report metrics, each with a display name and written definition,
 * formula, date basis, denominator, exclusions and source tables. The catalogue is built once into
 * All when the class is first used. Pick returns the subset matching the given keys; keys not in
 * the catalogue are dropped, and a repeated key yields one entry. The formula strings are text for
 * readers, and nothing here evaluates them or checks them against report queries.
 */
namespace DraraRix.Core.Reports;

/// <summary>
/// What each number on a report MEANS: which dates it uses, what it excludes,
/// and — for percentages — which denominator, so "61.4%" is explicable rather than arguable.
/// The wording here is the contract: a report and its dictionary entry must not disagree, and
/// the dictionary is what an auditor reads when a figure is questioned.
/// </summary>
public static class MetricDictionary
{
    /// <summary>
    /// Every field is display text. Denominator is null for the money totals and filled for the
    /// three percentages and the collection rate. Source names the tables a figure is drawn from.
    /// DateBasis says which date places an entry inside a period, for example due date for fees_due
    /// but posting date for collections.
    /// </summary>
    public sealed record Metric(string Name, string Definition, string Formula, string DateBasis,
        string? Denominator, string Exclusions, string Source);

    /// <summary>The metrics a report uses, in the order to show them.</summary>
    public static IReadOnlyDictionary<string, Metric> Pick(params string[] keys)
        => All.Where(p => keys.AsSpan().Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);

    /// <summary>
    /// Keys are the identifiers that reports pass to Pick. Worked examples follow. Net collection:
    /// gross 100,000 less refunds 5,000 and reversals 2,000 gives 93,000. Collection rate: period
    /// dues of 200,000 with 150,000 allocated to them by period end gives 75%. A 10,000 arrear paid
    /// today raises gross collection but not that rate. Marks: a student with 40/50 (80%) and
    /// another with 90/100 (90%) give a mean of 85% but a combined 130/150 of about 86.7%.
    /// </summary>
    static Dictionary<string, Metric> Build() => new()
    {
        ["gross_collection"] = new Metric("Gross collection",
            "Money received in the period, before refunds and reversals.",
            "SUM(payments.amount) WHERE kind = payment",
            "Payment posting date (campus business date, Asia/Karachi). Bank challans use the bank deposit date entered at confirmation.",
            null, "Challans issued but not confirmed. Receipt prints and reprints (no financial effect).", "payments"),

        ["refunds"] = new Metric("Refunds",
            "Money handed back in the period, each linked to the receipt it returns.",
            "SUM(payments.amount) WHERE kind = refund",
            "Refund posting date (not the date of the original receipt).", null, "—", "payments (related_payment_id → original)"),

        ["reversals"] = new Metric("Approved reversals",
            "Postings cancelled because they should not have been made (e.g. wrong student), with approval and reason.",
            "SUM(payments.amount) WHERE kind = reversal",
            "Reversal posting date.", null, "—", "payments"),

        ["net_collection"] = new Metric("Net collection",
            "Gross collection less refunds and reversals posted in the same period.",
            "gross_collection − refunds − reversals",
            "Posting date of each entry.", null,
            "Refundable deposits are included in cash received but reported separately as a liability, not income.",
            "payments"),

        ["fees_due"] = new Metric("Fees due in period",
            "Assessed dues whose due date falls in the period, after concessions.",
            "SUM(fee_charges.amount − fee_charges.concession_amount) WHERE status = active AND due_on IN period",
            "Fee due date (not posting date, not issue date).", null, "Cancelled dues.", "fee_charges"),

        ["concessions"] = new Metric("Concessions",
            "Discounts, scholarships and sibling concessions applied to dues falling due in the period.",
            "SUM(fee_charges.concession_amount) WHERE due_on IN period",
            "Fee due date.", null, "Cancelled dues.", "fee_charges"),

        ["outstanding"] = new Metric("Outstanding (arrears) at a date",
            "Dues falling due on or before the date, less everything allocated to them by entries posted on or before the date.",
            "SUM(net due WHERE due_on ≤ d) − SUM(allocations to those dues WHERE posting_date ≤ d)",
            "Due date for dues; posting date for allocations. Opening arrears = outstanding at the day before the period; closing = at its last day.",
            null, "Unapplied advances are shown separately, not netted.", "fee_charges, payment_allocations, payments"),

        ["advances"] = new Metric("Advances held",
            "Money received beyond dues and not yet applied to a due.",
            "SUM(payment_allocations.amount) WHERE fee_charge_id IS NULL",
            "Posting date.", null, "—", "payment_allocations"),

        ["collection_rate"] = new Metric("Collection rate (period dues)",
            "Share of the period's dues that has been paid so far, whenever it was paid. Paying an old arrear today counts in today's collection but NOT in this period's collection rate.",
            "SUM(allocations to dues with due_on IN period, posted ≤ period end) ÷ fees_due",
            "Due date of the dues; allocations posted up to the end of the period.",
            "fees_due for the same period (shown with the rate). Not shown when fees_due is zero.",
            "Advances; cancelled dues.", "fee_charges, payment_allocations"),

        ["mean_student_percentage"] = new Metric("Average of student percentages",
            "Each student's percentage (obtained ÷ maximum), averaged with equal weight per student.",
            "AVG(obtained_i ÷ max_i × 100) over students with marks entered",
            "Exam.", "Students with marks entered (count shown). Absent, exempt, withheld and not-entered are listed separately, never counted as zero.",
            "Absent, exempt, withheld, not entered.", "marks"),

        ["combined_percentage"] = new Metric("Combined marks percentage (weighted aggregate)",
            "Total marks obtained ÷ total maximum marks. Papers with larger maximums weigh more.",
            "SUM(obtained) ÷ SUM(max) × 100 over marks entered",
            "Exam.", "SUM(max) of entered marks (shown).",
            "Absent, exempt, withheld, not entered.", "marks"),

        ["attendance_percentage"] = new Metric("Attendance percentage",
            "Present (and late, if the school counts late as present) ÷ marked school days for enrolled students.",
            "(present + late) ÷ (present + late + absent + leave) × 100",
            "Register date.", "Marked days. Holidays, days before enrolment / after withdrawal, cancelled periods and unmarked registers are excluded (unmarked registers reported separately).",
            "Holidays, non-enrolled days, unmarked, cancelled.", "attendance_marks"),
    };

    /// <summary>
    /// Initialised once when the class is first used and never rebuilt. Pick filters this
    /// dictionary by ordinal key match and returns a new dictionary, so callers cannot change the
    /// shared catalogue through it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Metric> All = Build();
}
