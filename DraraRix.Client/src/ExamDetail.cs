using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>The exam detail view-model.</summary>
public sealed record ExamDetail(
    Exam Exam,
    string ScaleName,
    IReadOnlyList<PaperProgress> Papers,
    bool CanPublish,
    IReadOnlyList<GradeScale> Scales,
    IReadOnlyList<RemarkSection> RemarkSections,
    IReadOnlyList<ExamPart> Parts,
    IReadOnlyList<ResultPublication> Publications);
