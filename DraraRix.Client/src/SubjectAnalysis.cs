using System.Net.Http.Json;
using System.Text.Json;

namespace DraraRix.Client;

/// One row of the per-section table (the section total included).
public sealed record SubjectCell(
    string Subject, string Section, int Appeared, int Passed, int Distinction,
    int Absent, IReadOnlyDictionary<string, int> Grades, double? Avg, double? PassRate);

/// <summary>
/// One per-subject summary across all sections, without the absent count or grade spread kept on
/// each section row. Avg and PassRate are null when no figure was given.
/// </summary>
public sealed record SubjectAnalysisLine(
    string Subject, int Appeared, int Passed, int Distinction, double? Avg, double? PassRate);

/// <summary>A result's subject analysis: the exam, its per-section rows,
/// the per-subject lines and the exams to choose from.</summary>
public sealed record SubjectAnalysis(
    SubjectExam Exam, IReadOnlyList<SubjectCell> Rows,
    IReadOnlyList<SubjectAnalysisLine> Subjects, IReadOnlyList<SubjectExamOption> Exams);
