namespace DraraRix.Client;

/// <summary>One row on the register's roster: the display facts the sheet
/// needs (name, numbers).</summary>
public sealed record RosterStudent(
    string Id,
    string FullName,
    string FullNameUr,
    string AdmissionNo,
    string RollNo);
