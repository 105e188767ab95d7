/*
 * Defines immutable records that carry a student's admin profile, their editable personal details
 * and a guardian to link, plus the fixed guardian right strings. StudentProfile bundles the nested
 * section records, permission flags and section and family guardian choices into one value.
 * NewGuardian carries its rights as plain strings, which GuardianRights spells out.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// One-stop admin view of a student — personal, guardians, fee &amp; attendance snapshots,
/// published results.
/// </summary>
public sealed record StudentProfile(
    ProfileStudent Student, string? Class,
    IReadOnlyList<ProfileGuardian> Guardians, IReadOnlyList<ProfileSibling> Siblings,
    ProfileFees Fees, ProfileAttendance Attendance, IReadOnlyList<PublishedResult> Results,
    IReadOnlyList<ProfileDocument> Documents,
    IReadOnlyList<TimelineEvent> Timeline,
    IReadOnlyList<EnrollmentHistory> History,
    ProfileTransport Transport, IReadOnlyList<ProfileBook> Books,
    bool CanFees, bool CanCollect, bool CanChallan, bool CanEdit, bool CanLink,
    IReadOnlyList<SectionOption> Sections, IReadOnlyList<FamilyGuardian> FamilyGuardians);

/// <summary>Editable personal details of a student.</summary>
public sealed record StudentDetails(string? FullName, string? FullNameUr, string? FatherName,
    string? Gender, string? DateOfBirth, string? BFormNo, string? PreviousSchool);

/// <summary>Guardian entry to link to a student.</summary>
public sealed record NewGuardian(string? GuardianId, string? FullName, string? Phone,
    string? Cnic, string? Relation, bool IsPrimary, IReadOnlyList<string> Rights);

/// <summary>Well-known per-student guardian rights.</summary>
public static class GuardianRights
{
    /// <summary>
    /// Repeats the five constant values below as literals rather than referring to them, so adding,
    /// renaming or removing a right means editing both this list and the matching constant.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "can_view_attendance", "can_view_fees", "can_view_results", "can_pay", "can_apply_leave",
    ];
    /// <summary>
    /// These are compile-time constants, so other assemblies copy the value in at build time and
    /// only see a change after they are rebuilt.
    /// </summary>
    public const string ViewAttendance = "can_view_attendance";
    public const string ViewFees = "can_view_fees";
    public const string ViewResults = "can_view_results";
    public const string Pay = "can_pay";
    public const string ApplyLeave = "can_apply_leave";
}
