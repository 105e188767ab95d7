/*
 * Lays out the permission checkboxes as a fixed, ordered list of named groups, each holding
 * options that pair a Permission constant with the text an operator reads. All is built once, when
 * the class is first used, and is the only data the class holds; the two records only give it
 * shape. Each of the 51 permission strings appears in exactly one group. The grouping differs from
 * the headings in Permission: diary and notices sit with attendance and timetable, and template
 * design and publishing sit under Administration.
 */
namespace DraraRix.Core.Access;

/// <summary>
/// The permission checkboxes, grouped the way an operator thinks about a school.
/// Together the groups cover every constant in <see cref="Permission"/>.
/// </summary>
public static class PermissionGroups
{
    /// <summary>
    /// Key is the stored permission string, taken from a Permission constant so it matches what
    /// Permission.All() and the presets hand out; Label is only display text, so rewording a label
    /// changes nothing that a user is granted.
    /// </summary>
    public sealed record Option(string Key, string Label);
    /// <summary>
    /// Name is the heading over a block of options; the group an option sits in has no effect on
    /// what its key grants, so moving an option between groups only changes where it is shown.
    /// </summary>
    public sealed record Group(string Name, IReadOnlyList<Option> Permissions);

    /// <summary>
    /// This list is written by hand, unlike Permission.All(), which reads the constants by
    /// reflection: a new constant in Permission reaches All() and the owner and principal presets
    /// automatically, but gets no checkbox until an Option for it is added here. Keep each key in
    /// one group only, so no permission is offered twice. For example, the Fees group lists ten
    /// options, one for each of the ten constants under the Fees heading in Permission.
    /// </summary>
    public static readonly IReadOnlyList<Group> All =
    [
        new("Students",
        [
            new Option(Permission.StudentsView,      "See students and their profiles"),
            new Option(Permission.StudentsAdmit,     "Admit students"),
            new Option(Permission.StudentsEdit,      "Edit students, photos and ID cards"),
            new Option(Permission.GuardiansLink,     "Link guardians and set their rights"),
            new Option(Permission.CertificatesIssue, "Issue leaving, character and bonafide certificates"),
            new Option(Permission.InquiriesManage,   "Admission inquiries and follow-ups"),
        ]),
        new("Fees",
        [
            new Option(Permission.FeesView,        "See fees and balances"),
            new Option(Permission.FeesAssess,      "Create and change dues"),
            new Option(Permission.FeesCollect,     "Collect fees at the counter"),
            new Option(Permission.FeesRefund,      "Give refunds"),
            new Option(Permission.FeesReverse,     "Reverse a receipt"),
            new Option(Permission.FeesApprove,     "Approve refunds and reversals"),
            new Option(Permission.ReceiptsReprint, "Reprint receipts"),
            new Option(Permission.ChallansIssue,   "Issue bank challans"),
            new Option(Permission.ChallansConfirm, "Confirm bank deposits and statements"),
            new Option(Permission.CashierClose,    "Close a cash drawer"),
        ]),
        new("Attendance & timetable",
        [
            new Option(Permission.AttendanceMark,    "Take attendance"),
            new Option(Permission.AttendanceCorrect, "Correct submitted attendance and approve requests"),
            new Option(Permission.TimetableView,     "See timetables"),
            new Option(Permission.TimetableEdit,     "Edit timetables and substitutions"),
            new Option(Permission.TimetablePublish,  "Publish timetables"),
            new Option(Permission.DiaryPost,         "Write homework and notes in the class diary"),
            new Option(Permission.NoticesPublish,    "Publish notices and circulars to parents"),
        ]),
        new("Exams",
        [
            new Option(Permission.MarksEnter,     "Enter marks"),
            new Option(Permission.ResultsApprove, "Create exams and approve marks"),
            new Option(Permission.ResultsPublish, "Publish results"),
        ]),
        new("Reports",
        [
            new Option(Permission.ReportsFinance,        "Finance reports"),
            new Option(Permission.ReportsFinanceCounter, "Cashier- and student-level finance rows"),
            new Option(Permission.ReportsAcademic,       "Academic reports"),
            new Option(Permission.ReportsAttendance,     "Attendance reports"),
            new Option(Permission.ReportsExport,         "Export reports (Excel, CSV, PDF)"),
        ]),
        new("Transport & library",
        [
            new Option(Permission.TransportManage, "Routes, vans, stops and which students ride them"),
            new Option(Permission.LibraryManage,   "Library books, issue and return, fines"),
            new Option(Permission.StoreManage,     "School store: stock, and selling books and uniform to students"),
            new Option(Permission.HostelManage,    "Hostel rooms, boarders and out-passes"),
        ]),
        new("Staff & payroll",
        [
            new Option(Permission.StaffView,       "See staff records"),
            new Option(Permission.StaffManage,     "Add and edit staff"),
            new Option(Permission.StaffAttendance, "Mark staff attendance and leave"),
            new Option(Permission.PayrollRun,      "Prepare payroll and advances"),
            new Option(Permission.PayrollApprove,  "Approve and pay payroll"),
        ]),
        new("Accounts",
        [
            new Option(Permission.AccountsView,    "See expenses, cash book and income & expenditure"),
            new Option(Permission.AccountsRecord,  "Record expenses and other income"),
            new Option(Permission.AccountsApprove, "Void vouchers"),
        ]),
        new("SMS & WhatsApp",
        [
            new Option(Permission.MessagesSend,   "Send notices and fee reminders"),
            new Option(Permission.MessagesManage, "Choose automatic notifications and buy message credit"),
        ]),
        new("Administration",
        [
            new Option(Permission.TemplatesDesign,  "Design documents and ID cards"),
            new Option(Permission.TemplatesPublish, "Publish document designs"),
            new Option(Permission.SettingsManage,   "School settings (classes, fees, banks, calendar)"),
            new Option(Permission.RolesManage,      "Users and roles"),
            new Option(Permission.SyncManage,       "Cloud sync"),
            new Option(Permission.ModulesManage,    "Switch modules on or off"),
        ]),
    ];
}
