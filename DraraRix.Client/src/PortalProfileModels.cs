namespace DraraRix.Client;

/// <summary>Guardian / parent-portal models.</summary>
/// <remarks>
/// The checkbox set (CanPay, CanViewFees, CanViewAttendance, CanViewResults, CanApplyLeave)
/// holds the guardian's portal permissions; <see cref="ProfileGuardian.HasLogin"/>,
/// <see cref="ProfileGuardian.LoginActive"/> and <see cref="ProfileGuardian.LoginUsername"/>
/// describe the guardian's linked login.
/// </remarks>
public sealed record ProfileGuardian(
    string Id,
    string LinkId,
    string FullName,
    string FullNameUr,
    string Phone,
    string Cnic,
    string Relation,
    bool IsPrimary,
    bool CanViewAttendance,
    bool CanViewFees,
    bool CanViewResults,
    bool CanPay,
    bool CanApplyLeave,
    DateTimeOffset? ApprovedAt,
    // Linked login: the parent's User.
    bool HasLogin,
    bool LoginActive,
    string? LoginUsername,
    // Optional editable fields carried for the render.
    string? Email = null,
    string? Login = null);

/// <summary>
/// One row per sibling of the student; Payable is nullable, so a sibling with no amount computed
/// stays null rather than showing zero.
/// </summary>
public sealed record ProfileSibling(
    string Id, string FullName, string AdmissionNo, string Status, string Class, decimal? Payable);

/// <summary>
/// One fee due; Amount, Concession, Paid and Balance are carried as given, and nothing here checks
/// that Balance equals Amount minus Concession minus Paid.
/// </summary>
public sealed record ProfileDue(
    string Id, string Head, string Month, string DueOn,
    decimal Amount, decimal Concession, decimal Paid, decimal Balance, string State);
