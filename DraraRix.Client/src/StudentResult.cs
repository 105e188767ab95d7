using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client
{
    /// <summary>One leaf-component row of the result card.</summary>
    public sealed record ResultCardLine(
        string? Subject,
        string? SubjectUr,
        string? Component,
        decimal? Max,
        decimal? PassMarks,
        string? Status,
        decimal? Obtained,
        string? Result,
        string? Grade,
        IReadOnlyDictionary<string, double?>? Parts = null
    );

    /// <summary>One subject-group total row.</summary>
    public sealed record SubjectTotal(
        string? Subject,
        string? SubjectUr,
        IReadOnlyList<string> Components,
        decimal Obtained,
        decimal Max,
        decimal PassMarks,
        string Result,
        string? Grade,
        IReadOnlyDictionary<string, double?>? Parts = null
    );

    /// <summary>Hierarchical per-student result (result-card UI).</summary>
    public sealed record StudentResult(
        string? StudentId,
        string? Name,
        string? NameUr,
        string? AdmissionNo,
        string? RollNo,
        IReadOnlyList<ResultCardLine> Lines,
        IReadOnlyList<SubjectTotal> Subjects,
        decimal Obtained,
        decimal Max,
        double? Percentage,
        string? Grade,
        string? Result,
        int? Position,
        IReadOnlyList<string>? PartsSat = null
    );
}
