/*
 * Plain data shapes with no logic: an exam's stored fields, plus the student identity, attendance
 * and remarks records that feed the HTML report card.
 */
namespace DraraRix.Core.Exams;

public sealed class ExamRow
{
    public Guid id { get; set; }
    public Guid campus_id { get; set; }
    public Guid session_id { get; set; }
    public string name { get; set; } = "";
    public string kind { get; set; } = "";
    public string status { get; set; } = "open";
    public Guid? grade_scale_id { get; set; }
    /// <summary>
    /// Defaults to "each_paper" unless the row supplies another rule.
    /// </summary>
    public string pass_rule { get; set; } = "each_paper";
    public DateOnly starts_on { get; set; }
    public int published_version { get; set; }
    public DateOnly? attendance_from { get; set; }
}

// ---- HTML report card ------------------------------------------------------

public sealed record CardStudent(string name, string? name_ur, string admission_no, string? roll_no);
/// <summary>
/// pct, from and to are nullable, so attendance can carry counts without a percentage or date
/// range.
/// </summary>
public sealed record CardAttendance(int present, int days, double? pct, string? from, string? to);
public sealed record CardRemarks(string? conduct, string? co_curricular, string? teacher, string? principal);
