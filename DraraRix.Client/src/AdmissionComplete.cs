namespace DraraRix.Client;

/// <summary>The complete AdmissionComplete.V1 payload.</summary>
public sealed record AdmissionComplete(
    AdmittedStudent Student,
    IReadOnlyList<AdmittedDue> Dues,
    Summary Summary,
    AdmittedChallan Challan,
    IReadOnlyList<AdmittedGuardian> Guardians,
    bool CanChallan);

/// <summary>One of the generated dues.</summary>
public sealed record AdmittedDue(
    string Id,
    string Head,
    string PeriodMonth,
    string DueOn,
    decimal Amount,
    decimal Concession,
    decimal Balance);

/// <summary>The invoice for the registration this admission opened.</summary>
public sealed record AdmittedChallan(
    string Id,
    string ChallanNo,
    string Status,
    decimal AmountDue,
    string SnapshotId);

/// <summary>A guardian attached to the student's record.</summary>
public sealed record AdmittedGuardian(string FullName, string Phone, string Relation);
