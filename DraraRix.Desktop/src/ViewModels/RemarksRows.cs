/*
 * Immutable value records holding display data for section chips and grades.
 */
namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Selected is fixed per instance, so changing selection requires a new record.
/// </summary>
public sealed record RemarksSectionChip(string Id, string Label, string Count, bool Selected);

public sealed record RemarksGrade(string Key, string Text, string Meaning);
