/*
 * Immutable positional record holding one student's profile, flattened together with enrollment
 * details such as roll number, section, class and session, plus family fields.
 */
namespace DraraRix.Client;

/// <summary>
/// SubjectGroups is the only non-nullable list here, while most other fields may be null.
/// </summary>
public sealed record ProfileStudent(
    string Id, string CampusId, string? FamilyId, string AdmissionNo,
    string FullName, string? FullNameUr, string? FatherName, string? Gender, string? DateOfBirth, string? BFormNo,
    string? PreviousSchool, string? PhotoPath, string? AdmittedOn, string Status, bool SelfServiceEnabled,
    DateTimeOffset? UpdatedAt,
    string? RollNo, string? SectionId, IReadOnlyList<string> SubjectGroups, string? SectionName, string? Medium,
    string? Shift, string? ClassName, string? SessionName, string? SessionStarts, string? SessionEnds,
    string? FamilyCode, string? FamilyName);
