using System.Collections.Generic;
using System.Linq;

namespace DraraRix.Desktop.Services.Printing;

/// <summary>
/// The record behind each entry in PrintGroups.All; Papers lists the sizes Clean accepts for the
/// group, and "auto" always comes first.
/// </summary>
public sealed record PrintGroup(
    string Key,
    string Label,
    string Description,
    string Icon,
    IReadOnlyList<string> Papers)
{
    /// <summary>
    /// True when any offered paper is a roll; with the sizes shown, only the receipts group has
    /// one.
    /// </summary>
    public bool AllowsRoll => Papers.Any(PaperSizes.IsRoll);
}

/// <summary>
/// Printables are grouped by job rather than by document, because that is how
/// an office thinks about printing: "the slips need final flat paper", "the
/// result cards need the school heading". One setting per group, no matter how
/// many things that lives behind it grow later.
/// </summary>
public static class PrintGroups
{
    /// <summary>
    /// These keys are what PrinterSetup.Groups is keyed by, so renaming one orphans the setting
    /// saved under the old key.
    /// </summary>
    public const string Receipts = "receipts";
    public const string Challans = "challans";
    public const string Exams = "exams";
    public const string Cards = "cards";
    public const string Certificates = "certificates";
    public const string Staff = "staff";
    public const string Reports = "reports";

    /// <summary>
    /// The order matters: Get falls back to the last entry, so Reports must stay last to catch
    /// unknown keys.
    /// </summary>
    public static readonly IReadOnlyList<PrintGroup> All =
    [
        new(Receipts, "Fee receipts", "Receipts and refund receipts from the fee counter",
            "receipt",
            ["auto", "roll80", "roll58", "a4", "a5", "letter"]),

        new(Challans, "Bank challans", "Fee challans, single or a whole class at once",
            "bank", ["auto", "a4", "letter", "legal"]),

        new(Exams, "Result cards & exam documents", "Result cards, roll number slips, date sheets and gazettes",
            "exam", ["auto", "a4", "a5", "letter", "legal"]),

        new(Cards, "Student ID cards", "One card per page on a card printer, or sheets of cards on A4",
            "identification-card", ["auto", "cr80", "a4"]),

        new(Certificates, "Certificates", "Leaving, character and bonafide certificates",
            "certificate", ["auto", "a4", "letter", "legal"]),

        new(Staff, "Payslips & staff documents", "Salary slips, tax certificates and the staff attendance register",
            "identification-badge", ["auto", "a4", "a5", "letter"]),

        new(Reports, "Reports, statements & vouchers", "Fee reports and statements, vouchers, cash and bank books, driver lists",
            "chart-bar", ["auto", "a4", "letter", "legal"])
    ];

    /// <summary>
    /// An unknown or stale key resolves to Reports rather than failing, matching the default arm of
    /// ForKind.
    /// </summary>
    public static PrintGroup Get(string key) => All.FirstOrDefault(g => g.Key == key) ?? All[^1];

    /// <summary>
    /// Which printer settings a document kind prints with. The receipt has both
    /// a flat layout and a thermal one, and it is the thermal printer those
    /// customers ask about; every other document really is a page.
    /// </summary>
    public static string ForKind(string kind) => kind switch
    {
        "receipt" or "refund_receipt" or "cash_receipt" => Receipts,
        "bank_challan" => Challans,
        "gazette" or "result_card" or "admit_card" or "date_sheet" => Exams,
        "student_card" => Cards,
        "leaving_certificate" or "character_certificate" or "bonafide_certificate" => Certificates,
        "payslip" or "salary_tax_certificate" or "staff_attendance" => Staff,
        _ => Reports
    };

    /// <summary>
    /// Must list the same kinds as the Receipts arm of ForKind, or a receipt could be sent to a
    /// roll without a roll layout.
    /// </summary>
    public static bool HasRollLayout(string kind) => kind is "receipt" or "refund_receipt" or "cash_receipt";
}
