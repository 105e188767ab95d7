using System;
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>
/// One exam paper on a section's results sheet: its identity, its maximum and pass marks,
/// its status and lock version, and the subject names shown in its column header.
/// </summary>
public sealed record SectionPaper(
    string Id, string ExamId, string SectionId,
    string SubjectId, string? Component, string? GroupKey,
    string? TeacherId, decimal MaxMarks, decimal PassMarks,
    string Status, int LockVersion, string Subject, string? SubjectUr);

/// <summary>
/// One result part of an exam, named by the school ("Monthly", "Term-I", "Annual"),
/// with its weight and whether it has been published.
/// </summary>
public sealed record ResultPart(string ExamId, string Name, int Weight, bool Published);

/// <summary>
/// Everything the results page needs for ONE section: the papers, every student's result,
/// the number of students ranked, and the school's grade bands and pass rule.
/// <c>Parts</c> holds the exam's result parts and is null when the exam defines none.
/// </summary>
public sealed record SectionResults(
    IReadOnlyList<SectionPaper> Papers,
    IReadOnlyList<StudentResult> Students,
    int RankedOutOf,
    IReadOnlyList<GradeBand> Bands,
    string PassRule,
    IReadOnlyList<ResultPart>? Parts = null);

/// <summary>
/// Who may write each remark field: the teacher's remark and the principal's note.
/// </summary>
public sealed record RemarkRights(bool Teacher, bool Principal);

/// <summary>
/// A student's saved remarks as stored, with the time they were last updated.
/// </summary>
public sealed record SavedRemarks(
    string? Conduct, string? CoCurricular, string? TeacherRemark,
    string? PrincipalRemark, DateTimeOffset? UpdatedAt);
