/*
 * Builds the printable data for four accounts documents and freezes each one as a snapshot: a
 * single voucher, a cash or bank book page for a date range, the income and expenditure statement,
 * and the fixed asset register for a financial year. Each public method loads its figures from
 * Books or FixedAssets on the shared CampusSession. It turns dates into ISO and worded strings and
 * amounts into Money text, builds one record, and passes it to Snapshots.FreezeAsync inside a
 * read-committed transaction. Vouchers are frozen against their own id; the other three documents
 * are frozen against the session's campus.
 */
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using System.Data;
using System.Globalization;
using static DraraRix.Core.Documents.Snapshots;

namespace DraraRix.Core.Accounts;

/// <summary>
/// The frozen accounts pages: a voucher, a cash- or bank-book page, the income &amp;
/// expenditure statement and the fixed asset register. The wording and arithmetic
/// are settled here so the template prints exactly what was frozen.
/// </summary>
public sealed class AccountsDocuments(CampusSession db)
{
    /// <summary>
    /// Invariant culture keeps month names and the AM/PM designators in English whatever the
    /// server's culture is, which the lowercasing replacements below depend on.
    /// </summary>
    static readonly CultureInfo En = CultureInfo.InvariantCulture;
    /// <summary>
    /// Shared slots for the book and statement pages; the voucher and the register build their own
    /// lists.
    /// </summary>
    static readonly string[] Signatures = ["Accountant", "Principal", "Owner"];

    /// <summary>
    /// 5 June 2026 becomes "5 Jun 2026".
    /// </summary>
    static string Jmy(DateOnly d) => d.ToString("d MMM yyyy", En);
    static string Ymd(DateOnly d) => d.ToString("yyyy-MM-dd", En);
    /// <summary>
    /// A null amount stays null, so an empty in or out column prints blank rather than as zero.
    /// </summary>
    static string? M(decimal? v) => v is null ? null : Money.Text(v.Value);

    /// <summary>
    /// SpecifyKind marks the stored value as UTC before conversion to Clock.Karachi, so a Local
    /// kind cannot make the conversion throw; the result reads like "5 Jun 2026, 10:15 am".
    /// </summary>
    static string At(DateTime utc) => TimeZoneInfo
        .ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Clock.Karachi)
        .ToString("d MMM yyyy, h:mm tt", En).Replace("AM", "am").Replace("PM", "pm");

    // ---------------- voucher ----------------

    public sealed record VoidNote(string by, string on, string reason);

    /// <summary>
    /// Dates are carried twice, once as ISO text and once worded, and the amount as both figures
    /// and words.
    /// </summary>
    public sealed record VoucherData(
        Guid voucher_id,
        string voucher_no,
        string kind,
        string kind_label,
        string title,        // "Payment voucher" | "Receipt voucher"
        bool money_out,      // rupees leave the till
        string entry_date,   // ISO
        string date,         // "5 June 2026"
        string head,
        string party_label,  // "Paid to" | "Received from"
        string party,
        string method,
        string? paid_by,
        string? reference,
        string particulars,
        string amount,
        string amount_words,
        string entered_by,
        string entered_at,
        bool has_attachment,
        string entered,      // "Entered by … on 5 Jun 2026, 10:15 am", plus " · bill attached"
        bool voided,
        VoidNote? void_note,
        IReadOnlyList<string> signatures);

    /// <remarks>
    /// Three signature slots: prepared by, the other side of the money ("Received by" on a
    /// payment, "Paid by" on a receipt), and approved by.
    /// </remarks>
    public async Task<Frozen> VoucherAsync(Guid id)
    {
        var v = await new Books(db).VoucherAsync(id);
        // A deposit counts as money out because the rupees leave the till for the bank; a
        // withdrawal, like any other kind, prints as a receipt voucher.
        var isOut = v.kind is "expense" or "deposit";
        // Transfers between cash and bank get a fixed wording; every other kind is described by
        // its method, and any method other than "bank" reads "Cash".
        var route = v.kind is "deposit" or "withdrawal"
            ? (v.kind == "deposit" ? "Cash deposited in bank" : "Cash drawn from bank")
            : (v.method == "bank" ? "Bank / cheque" : "Cash");
        // A reference is appended with a middle dot, e.g. "Bank / cheque · 1234"; a null or empty
        // reference adds nothing.
        var paidBy = route + (v.reference is { Length: > 0 } ? " · " + v.reference : "");
        // Entries with no recorded user name are credited to "payroll".
        var enteredBy = v.by_name ?? "payroll";
        var enteredAt = At(v.created_at);
        // The void timestamp is converted to Karachi time before its date is taken, so the printed
        // day is the local one. The note is built only when the status is "voided" and a timestamp
        // exists; the voided flag below uses the status alone.
        VoidNote? voided = v.status == "voided" && v.voided_at is { } vw
            ? new(v.voided_by_name, Jmy(DateOnly.FromDateTime(TimeZoneInfo
                .ConvertTimeFromUtc(DateTime.SpecifyKind(vw, DateTimeKind.Utc), Clock.Karachi))),
                v.void_reason ?? "")
            : null;
        // The middle signature slot names the other party to the money: "Received by" on payments
        // and "Paid by" on receipts.
        var data = new VoucherData(
            v.id, v.voucher_no, v.kind, Books.Kinds[v.kind],
            isOut ? "Payment voucher" : "Receipt voucher", isOut,
            Ymd(v.entry_date), v.entry_date.ToString("d MMMM yyyy", En),
            v.head, isOut ? "Paid to" : "Received from", v.party,
            v.method, paidBy, v.reference, v.note, Money.Text(v.amount),
            NumberWords.Rupees(v.amount), enteredBy, enteredAt,
            v.attachment is not null,
            "Entered by " + enteredBy + " on " + enteredAt + (v.attachment is not null ? " · bill attached" : ""),
            v.status == "voided", voided,
            ["Prepared by", isOut ? "Received by" : "Paid by", "Approved by"]);
        // The voucher is frozen against its own id rather than the campus.
        return await db.InTransactionAsync(() => new Snapshots(db)
            .FreezeAsync("voucher", "voucher", v.id, data, true), IsolationLevel.ReadCommitted);
    }

    // ---------------- books ----------------

    public sealed record BookDocLine(
        string date, string date_label, string no, Guid? voucher_id,
        string particulars, string? @in, string? @out, string balance);

    public sealed record BookData(
        string book, string title, string from, string to, string period,
        string opening_label, string opening,
        IReadOnlyList<BookDocLine> lines, int line_count,
        string total_in, string total_out, string closing, string closing_label,
        IReadOnlyList<string> signatures);

    public async Task<Frozen> BookAsync(string book, DateOnly from, DateOnly to)
    {
        var page = await new Books(db).BookAsync(book, from, to);
        // Particulars join the description and its detail with " · " only when the detail is
        // non-empty.
        var lines = page.lines.Select(l => new BookDocLine(
            Ymd(l.date), Jmy(l.date), l.no, l.id,
            l.what + (l.detail != "" ? " · " + l.detail : ""),
            M(l.@in), M(l.@out), Money.Text(l.balance))).ToList();
        // The title follows the book the page reports, and any book other than "cash" is titled
        // "Bank book". The period reads e.g. "1 Jul 2025 – 30 Jun 2026".
        var data = new BookData(
            page.book, page.book == "cash" ? "Cash book" : "Bank book",
            Ymd(from), Ymd(to), Jmy(from) + " – " + Jmy(to),
            Jmy(from), Money.Text(page.opening), lines, lines.Count,
            Money.Text(page.@in), Money.Text(page.@out), Money.Text(page.closing),
            "Closing balance · " + Jmy(to), Signatures);
        return await db.InTransactionAsync(() => new Snapshots(db)
            .FreezeAsync("accounts_book", "campus", db.Campus, data, true), IsolationLevel.ReadCommitted);
    }

    // ---------------- income & expenditure ----------------

    public sealed record StatementLine(string name, string amount);

    public sealed record StatementData(
        string title, string from, string to, string period,
        string fees_heading,
        IReadOnlyList<StatementLine> fees, string fee_total,
        IReadOnlyList<StatementLine> other, string other_total, string income,
        IReadOnlyList<StatementLine> expenses, string expense_total,
        string surplus, bool is_surplus, string surplus_label,
        string deposits_held,
        IReadOnlyList<string> signatures);

    public async Task<Frozen> StatementAsync(DateOnly from, DateOnly to)
    {
        var s = await new Books(db).StatementAsync(from, to);
        // A zero result counts as a surplus; only a negative figure is labelled "Deficit for the
        // period".
        var surplus = s.surplus >= 0;
        // The fee lines, other income and expenses each keep the order Books returned them in,
        // with their totals formatted alongside.
        var data = new StatementData(
            "Income & expenditure", Ymd(from), Ymd(to), Jmy(from) + " – " + Jmy(to),
            "Fees received (after refunds, excluding refundable deposits)",
            s.fees.Select(f => new StatementLine(f.name, Money.Text(f.amount))).ToList(),
            Money.Text(s.fee_total),
            s.other.Select(o => new StatementLine(o.name, Money.Text(o.amount))).ToList(),
            Money.Text(s.other_total), Money.Text(s.income),
            s.expenses.Select(e => new StatementLine(e.name, Money.Text(e.amount))).ToList(),
            Money.Text(s.expense_total), Money.Text(s.surplus),
            surplus, (surplus ? "Surplus" : "Deficit") + " for the period",
            Money.Text(s.deposits_held), Signatures);
        return await db.InTransactionAsync(() => new Snapshots(db)
            .FreezeAsync("accounts_statement", "campus", db.Campus, data, true), IsolationLevel.ReadCommitted);
    }

    // ---------------- fixed asset register ----------------

    public sealed record AssetDisposal(string on, string note, string fetched, string line);

    public sealed record AssetLine(
        Guid asset_id, string code, string name, string category, string category_label,
        string location, string category_line, string bought_on, string bought,
        string cost, string method, string rate, string rate_label,
        string opening, string? additions, string depreciation, string? disposed,
        string closing, string status, AssetDisposal? disposal);

    public sealed record AssetTotals(string opening, string additions, string depreciation, string disposed, string closing);

    public sealed record FixedAssetsData(
        int fy, string label, string title, string period, string? category, string? category_label,
        string bar, IReadOnlyList<AssetLine> rows, AssetTotals totals,
        string legend, string printed_at, IReadOnlyList<string> signatures);

    /// <summary>The fixed asset register with its year of depreciation, frozen.</summary>
    public async Task<Frozen> FixedAssetsAsync(int fy, string? category = null)
    {
        // An unknown category is dropped, so the register covers every category instead, and the
        // Categories lookup for the chosen label later always finds its key.
        if (category is not null && !FixedAssets.Categories.ContainsKey(category)) category = null;
        var register = await new FixedAssets(db).RegisterAsync(fy, category);
        var label = Budgets.Label(fy);
        var rows = register.rows.Select(x =>
        {
            var a = x.asset;
            // A category missing from the table prints under its raw code.
            var catLabel = FixedAssets.Categories.TryGetValue(a.category, out var cat) ? cat.label : a.category;
            // "0.##" drops trailing zeros: 10.00 prints "10" and 12.5 prints "12.5".
            var rate = a.rate.ToString("0.##", En);
            // Any method other than "straight" is shown as reducing balance.
            var method = a.method == "straight" ? "SL" : "RB";
            // Disposal details appear only for disposed assets that have a date; a missing sale
            // amount prints as zero.
            var disposal = a.status == "disposed" && a.disposed_on is { } on
                ? new AssetDisposal(Jmy(on), a.disposal_note ?? "", Money.Text(a.disposal_amount ?? 0),
                    $"Off {Jmy(on)} · {a.disposal_note} · fetched {Money.Format(a.disposal_amount ?? 0, true)}")
                : null;
            // Additions and disposals that are not positive become null, so those cells print
            // blank.
            return new AssetLine(a.id, a.code, a.name, a.category, catLabel,
                a.location, catLabel + (a.location is { Length: > 0 } ? " · " + a.location : ""),
                Ymd(a.bought_on), Jmy(a.bought_on), Money.Text(a.cost), method, rate,
                rate + "% " + method, Money.Text(x.opening),
                Money.IsPositive(x.additions) ? Money.Text(x.additions) : null,
                Money.Text(x.depreciation),
                Money.IsPositive(x.disposed) ? Money.Text(x.disposed) : null,
                Money.Text(x.closing), a.status, disposal);
        }).ToList();
        var t = register.totals;
        var chosen = category is null ? null : FixedAssets.Categories[category].label;
        // The print time is taken once and used both in the legend and in printed_at, so the two
        // always agree.
        var printed = Clock.KarachiNow().ToString("d MMM yyyy, h:mm tt", En).Replace("AM", "am").Replace("PM", "pm");
        // For fy 2026 the period reads "1 July 2025 – 30 June 2026", followed by " · " and the
        // category label when one was chosen. The bar counts the rows actually listed.
        var data = new FixedAssetsData(
            fy, label, "Fixed asset register & depreciation",
            $"1 July {fy - 1} – 30 June {fy}" + (chosen is null ? "" : " · " + chosen),
            category, chosen, $"Fixed asset register · financial year {label} · {rows.Count} assets",
            rows, new AssetTotals(Money.Text(t.opening), Money.Text(t.additions), Money.Text(t.depreciation), Money.Text(t.disposed), Money.Text(t.closing)),
            "SL = straight line on (cost − scrap value); RB = reducing balance. " +
            "Charged for whole months in use; never below the scrap value. Printed " + printed + ".",
            printed, ["Prepared by", "Checked by", "Principal / owner"]);
        // The register is frozen against the campus, as the book and statement are.
        return await db.InTransactionAsync(() => new Snapshots(db)
            .FreezeAsync("fixed_assets", "campus", db.Campus, data, true), IsolationLevel.ReadCommitted);
    }
}
