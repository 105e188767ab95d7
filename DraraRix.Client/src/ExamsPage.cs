namespace DraraRix.Client;

public sealed record ExamSubject(string Id, string Code, string Name, string NameUr);
/// <summary>
/// Min is the lower bound of the band's marks, kept as decimal so fractional marks compare exactly.
/// </summary>
public sealed record GradeBand(decimal Min, string Grade, string Remark);
/// <summary>
/// Exams is a count, not a list of exams, held alongside the scale's grade bands.
/// </summary>
public sealed record GradeScale(
    string Id, string Name, IReadOnlyList<GradeBand> Bands, int Exams);

/// <summary>Setup data for a new exam: the session, sections, subjects, grade scales and exam kinds.</summary>
public sealed record NewExamForm(
    SessionInfo Session,
    IReadOnlyList<SectionLabel> Sections,
    IReadOnlyList<ExamSubject> Subjects,
    IReadOnlyList<GradeScale> Scales,
    IReadOnlyDictionary<string, string> Kinds);

/// <summary>
/// One subject of the subject-picking step: whether it is included, with its max/pass marks
/// and whether it also carries a separate practical paper (with its own marks).
/// </summary>
public sealed record ExamSubjectChoice(
    bool On, decimal? Max = null, decimal? Pass = null,
    bool Practical = false, decimal? Pmax = null, decimal? Ppass = null);

/// <summary>
/// One page of exams and of the user's own papers, with the number still to complete,
/// the exams open for remarks and what the user may manage or publish.
/// </summary>
public sealed record ExamsPage(
    PagedList<Exam> List, PagedList<MyPaper> Papers, int ToComplete,
    IReadOnlyList<RemarkExam> RemarkExams, bool CanManage, bool CanPublish)
{
    /// <summary>
    /// Shortcut to the current page's exams; it reads List.Items each time, so it always reflects
    /// List and holds nothing of its own.
    /// </summary>
    public IReadOnlyList<Exam> Exams => List.Items;
    /// <summary>
    /// Shortcut to the current page of the user's own papers, read from Papers.Items.
    /// </summary>
    public IReadOnlyList<MyPaper> Mine => Papers.Items;
}
