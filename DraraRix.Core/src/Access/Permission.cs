namespace DraraRix.Core.Access;

/// <summary>
/// The permissions a user can be granted. These constants exist so code refers to
/// a permission by name rather than by a magic string.
///
/// A permission ideally names an <em>action</em>, not a screen: "fees.collect" is
/// about what you may do, "fees.view" about what you may look at. A small school
/// will give the same person both; a mid-size one will not.
/// </summary>
public static class Permission
{
    // Students
    public const string StudentsView     = "students.view";
    /// <summary>
    /// The string values are what gets stored against a user, so renaming a value orphans every
    /// grant already saved under the old one. Renaming only the constant is harmless.
    /// </summary>
    public const string StudentsAdmit    = "students.admit";
    public const string StudentsEdit     = "students.edit";
    public const string CertificatesIssue = "certificates.issue";
    public const string InquiriesManage  = "inquiries.manage";
    public const string GuardiansLink    = "guardians.link";

    // Fees
    public const string FeesView      = "fees.view";
    /// <summary>
    /// Assessing dues, collecting them and approving refunds or reversals are separate grants, so
    /// the person who takes money need not be the one who can undo it.
    /// </summary>
    public const string FeesAssess    = "fees.assess";
    public const string FeesCollect   = "fees.collect";
    public const string FeesRefund    = "fees.refund";
    public const string FeesReverse   = "fees.reverse";
    /// <summary>
    /// The accountant preset holds refund and reverse but not approve, while the principal and
    /// owner sets hold all three.
    /// </summary>
    public const string FeesApprove   = "fees.approve";
    public const string ReceiptsReprint = "receipts.reprint";
    public const string ChallansIssue  = "challans.issue";
    public const string ChallansConfirm = "challans.confirm";
    public const string CashierClose   = "cashier.close";

    // Attendance & timetable
    public const string AttendanceMark    = "attendance.mark";
    /// <summary>
    /// Correcting submitted attendance is kept apart from marking it; no teacher preset includes
    /// it.
    /// </summary>
    public const string AttendanceCorrect = "attendance.correct";
    public const string TimetableView     = "timetable.view";
    public const string TimetableEdit     = "timetable.edit";
    public const string TimetablePublish  = "timetable.publish";

    // Academics
    public const string MarksEnter     = "marks.enter";
    public const string DiaryPost      = "diary.post";
    public const string NoticesPublish = "notices.publish";
    /// <summary>
    /// Approving and publishing results are split from entering marks, so a teacher can enter marks
    /// without releasing them.
    /// </summary>
    public const string ResultsApprove = "results.approve";
    public const string ResultsPublish = "results.publish";

    // Reports — money and academics separately, because whoever sees one does
    // not automatically see the other
    public const string ReportsFinance  = "reports.finance";
    /// <summary>Who took each payment and which students paid — the rows behind the
    /// finance report. Separate from the amounts themselves: it is what lets two
    /// clerks be held to account, and a small school rarely wants that on screen.</summary>
    public const string ReportsFinanceCounter = "reports.finance.counter";
    /// <summary>
    /// Finance and academic reports are granted independently; the campus administrator gets
    /// academic and attendance reports but no finance report.
    /// </summary>
    public const string ReportsAcademic = "reports.academic";
    public const string ReportsAttendance = "reports.attendance";
    /// <summary>
    /// Export is a grant of its own on top of a report permission, so a role can read a report on
    /// screen without taking it out of the system.
    /// </summary>
    public const string ReportsExport   = "reports.export";

    // Documents
    public const string TemplatesDesign  = "templates.design";
    public const string TemplatesPublish = "templates.publish";

    // Administration
    public const string SettingsManage   = "settings.manage";
    /// <summary>
    /// Left out of the principal preset along with ModulesManage, so only the owner set can manage
    /// users and roles or switch modules.
    /// </summary>
    public const string RolesManage      = "roles.manage";
    public const string SyncManage       = "sync.manage";
    public const string ModulesManage    = "modules.manage";

    // Extra departments
    public const string TransportManage = "transport.manage";
    /// <summary>
    /// These department permissions each cover a whole area with one grant, unlike fees, which are
    /// split by action.
    /// </summary>
    public const string LibraryManage = "library.manage";
    public const string StoreManage = "store.manage";
    public const string HostelManage = "hostel.manage";

    // Staff and payroll
    public const string StaffView       = "staff.view";
    public const string StaffManage     = "staff.manage";
    public const string StaffAttendance = "staff.attendance";
    public const string PayrollRun      = "payroll.run";
    /// <summary>
    /// Only the owner and principal sets include payroll approval; HR and the accountant can
    /// prepare payroll but not approve it.
    /// </summary>
    public const string PayrollApprove  = "payroll.approve";

    // Accounts
    public const string AccountsView    = "accounts.view";
    public const string AccountsRecord  = "accounts.record";
    public const string AccountsApprove = "accounts.approve";

    // SMS and WhatsApp
    public const string MessagesSend   = "messages.send";
    public const string MessagesManage = "messages.manage";

    /// <summary>
    /// Every permission the system knows about, by reading this class rather than a
    /// hand-kept list of it.
    /// </summary>
    public static IReadOnlyList<string> All() => typeof(Permission)
        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
        .Where(f => f.IsLiteral)
        .Select(f => (string)f.GetRawConstantValue()!)
        .ToList();

    /// <summary>
    /// Canned permission sets offered when a user is created. These are copies, not
    /// links — editing a user's permissions never changes the template.
    /// </summary>
    public static IReadOnlyDictionary<string, Preset> Presets()
    {
        // Read once per call, so the "owner" and "principal" sets pick up any constant added to
        // this class without further edits here.
        var all = All();
        // Shared by most presets, because nearly every role needs to find a student and see when
        // classes run. The accountant, cashier, HR, librarian and transport sets list StudentsView
        // alone, without timetables.
        string[] basics = [StudentsView, TimetableView];

        // Built fresh on every call, so a caller that changes the returned sets or dictionary
        // never alters what the next caller gets.
        return new Dictionary<string, Preset>
        {
            ["owner"] = new("Owner / Director", all),

            ["principal"] = new("Principal",
                all.Where(p => p != RolesManage && p != ModulesManage).ToList()),

            ["campus_admin"] = new("Campus administrator",
            [
                .. basics, StudentsAdmit, StudentsEdit, GuardiansLink, FeesView,
                TimetableEdit, CertificatesIssue, StaffAttendance, DiaryPost,
                NoticesPublish, InquiriesManage, TransportManage, LibraryManage,
                StoreManage, HostelManage, ReportsAttendance, ReportsAcademic,
                SettingsManage, SyncManage, MessagesSend,
            ]),

            ["admission_clerk"] = new("Admission clerk",
            [
                .. basics, StudentsAdmit, StudentsEdit, GuardiansLink,
                ChallansIssue, FeesView, CertificatesIssue, InquiriesManage,
            ]),

            ["accountant"] = new("Accountant",
            [
                StudentsView, FeesView, FeesAssess, FeesCollect, FeesRefund,
                FeesReverse, ReceiptsReprint, ChallansIssue,
                ChallansConfirm, CashierClose, ReportsFinance, ReportsFinanceCounter,
                ReportsExport, StaffView, PayrollRun, AccountsView, AccountsRecord,
                MessagesSend, StoreManage,
            ]),

            ["cashier"] = new("Fee cashier",
            [
                StudentsView, FeesView, FeesCollect, ReceiptsReprint, ChallansIssue,
                CashierClose,
            ]),

            ["class_teacher"] = new("Class teacher",
            [
                .. basics, AttendanceMark, MarksEnter, DiaryPost,
                ReportsAttendance,
            ]),

            ["subject_teacher"] = new("Subject teacher",
            [
                .. basics, AttendanceMark, MarksEnter, DiaryPost,
            ]),

            ["exam_controller"] = new("Exam controller",
            [
                .. basics, MarksEnter, ResultsApprove, ResultsPublish,
                ReportsAcademic, ReportsExport,
            ]),

            ["hr"] = new("HR",
            [
                StudentsView, StaffView, StaffManage, StaffAttendance, PayrollRun,
            ]),

            ["librarian"] = new("Librarian", [StudentsView, LibraryManage]),

            ["transport"] = new("Transport staff", [StudentsView, TransportManage]),
        };
    }

    /// <summary>A named, ready-made set of permissions offered when creating a user.</summary>
    public sealed record Preset(string Name, IReadOnlyList<string> Permissions);
}
