namespace DraraRix.Client;

/// <summary>
/// One exam's per-subject/component summary row: roster counts, the mean student percentage, the
/// combined percentage, the Highest/Lowest and the pass rate.
/// </summary>
public sealed record ExamSummaryRow(
    string Id,
    string Section,
    string Subject,
    string Component,
    string Teacher,
    string Status,
    int Roster,
    int Entered,
    int Absent,
    int Exempt,
    int Withheld,
    int Missing,
    decimal MaxMarks,
    int Eligible,
    int Appeared,
    int NotEntered,
    double? MeanStudentPercentage,
    int MeanDenominator,
    double? CombinedPercentage,
    decimal CombinedObtained,
    decimal CombinedMax,
    double? Highest,
    double? Lowest,
    bool ComparableScale,
    int Passed,
    double? PassRate);
