namespace DraraRix.Client;

/// <summary>Per-student attendance line shown on the report card (Present/Days, Pct, range).</summary>
public sealed record CardAttendance(int Present, int Days, double? Pct, string From, string To);
/// <summary>One row of the auto-generated remarks sheet — a student with identity, academics + attendance.</summary>
public sealed record RemarkStudent(string Id, string Name, string RollNo, double? Percentage, string Grade,
    string Result, SavedRemarks? Remarks, CardAttendance? Attendance);
/// <summary>The page sheet: exam + caller rights + grade scale + rows. No Section field.</summary>
public sealed record RemarksSheet(Exam Exam, RemarkRights Rights, string From, string To,
    IReadOnlyList<RemarkStudent> Students, IReadOnlyDictionary<string, string> Grades);
/// <summary>The remarks page state: the sections tabs, the selected one, and its loaded sheet.</summary>
public sealed record RemarksPage(IReadOnlyList<RemarkSection> Sections, RemarkSection? Section,
    RemarksSheet? Sheet);
/// <summary>An inline cell-editor save — the four editable columns.</summary>
public sealed record RemarkInput(string? Conduct = null, string? CoCurricular = null,
    string? TeacherRemark = null, string? PrincipalRemark = null);
/// <summary>The save result: count saved, message, and its template with arguments.</summary>
public sealed record RemarksSaved(int Saved, string Message, string Template,
    IReadOnlyDictionary<string, string> Args);
