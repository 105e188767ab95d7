/*
 * Immutable records for card sections, their students and card issue log entries; they hold values
 * and have no behavior.
 */
namespace DraraRix.Client;

public sealed record CardSection(string Id, string Label, int Students);

public sealed record CardStudent(string Id, string FullName, string? FullNameUr,
    string AdmissionNo, string? PhotoPath, string? RollNo, DateTimeOffset? LastCard);

public sealed record CardIssueLog(DateTimeOffset At, int Cards, string By);
