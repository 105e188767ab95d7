using System.Text.RegularExpressions;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;
using DraraRix.Core.Messaging;

namespace DraraRix.Core;

/// <summary>
/// Event-side handler of the messaging outbox. Every row is dedupe-keyed to
/// the fact it is about, so re-entering a register or a result never doubles a
/// guardian's inbox. A missing rule or an unentered phone number simply
/// produces no row.
/// </summary>
public static class Notifications
{
    /// <summary>
    /// Invariant culture keeps month names in English whatever the server culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>A receipt of record: one message per child it covers, with the
    /// amount paid for that child and the balance left, keyed by receipt and
    /// child.</summary>
    public static async Task FeesReceivedAsync(CampusSession db, PaymentRow payment,
        IReadOnlyList<PaymentService.Allocation> allocations, DateOnly postingDate)
    {
        var n = new Notifier(db);
        // With no rule for the event, nothing is queried and nothing is written.
        if (await n.RuleAsync("fees.received") is null) return;
        var paid = new Dictionary<Guid, decimal>();
        // A child's allocation lines are summed, so each child gets one message carrying the
        // total.
        foreach (var a in allocations) paid[a.student_id] = paid.GetValueOrDefault(a.student_id) + a.amount;
        foreach (var (sid, amt) in paid)
        {
            var l = await new Ledger(db).SummaryAsync(sid);
            // Payable can be negative when there is credit; the message shows that as 0.
            decimal balance = l.Payable;
            // Keyed by receipt and child, so handling the same receipt again adds no second row
            // for that child.
            await n.StudentAsync("fees.received", sid, new()
            {
                ["student"] = await db.ScalarAsync<string>("SELECT full_name FROM students WHERE id = @id", new { id = sid }),
                ["amount"] = Money.Format(amt, false),
                ["receipt"] = payment.receipt_no,
                ["balance"] = Money.Format(balance > 0 ? balance : 0, false),
                ["date"] = postingDate.ToString("d MMM yyyy", En),
            }, dedupeKey: $"receipt:{payment.id}:{sid}");
        }
    }

    public static async Task AttendanceSubmittedAsync(CampusSession db, Guid registerId, DateOnly date)
    {
        var n = new Notifier(db);
        // Absent and late are handled separately, and each needs its own rule to send anything.
        foreach (var (status, ev) in new[] { ("absent", "attendance.absent"), ("late", "attendance.late") })
        {
            if (await n.RuleAsync(ev) is null) continue;
            // The LEFT JOINs keep a student who has no active enrollment. Class and section then
            // come back null.
            foreach (var m in await db.QueryAsync<(Guid id, string full_name, string class_, string section)>(
                """
                SELECT s.id, s.full_name, c.name AS class, sec.name AS section FROM attendance_marks m JOIN students s ON s.id = m.student_id
                LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active' LEFT JOIN sections sec ON sec.id = e.section_id
                LEFT JOIN school_classes c ON c.id = sec.class_id
                WHERE m.register_id = @r AND m.status = @st
                """, new { r = registerId, st = status }))
            {
                // Null class or section concatenates as empty, so Trim leaves just the name
                // present, or "". The key includes status, so a change from absent to late on the
                // same day still sends the late message.
                await n.StudentAsync(ev, m.id, new()
                {
                    ["student"] = m.full_name, ["class"] = (m.class_ + " " + m.section).Trim(),
                    ["date"] = date.ToString("d MMM yyyy", En),
                }, dedupeKey: $"{status}:{m.id}:{date:yyyy-MM-dd}");
            }
        }
    }

    /// <summary>One row per leave; the decision word follows the rule's
    /// language (Urdu rules get the Urdu word). A second decision on the same
    /// leave dedupes away.</summary>
    public static async Task LeaveDecidedAsync(CampusSession db, Guid leaveId, Guid studentId,
        bool approved, DateOnly from, DateOnly to)
    {
        var n = new Notifier(db);
        // The rule is kept, not just tested, because its language picks the decision word.
        var rule = await n.RuleAsync("leave.decided");
        if (rule is null) return;
        // The English word also serves as the key into UrduWords.
        var decision = approved ? "approved" : "declined";
        await n.StudentAsync("leave.decided", studentId, new()
        {
            ["student"] = await db.ScalarAsync<string>("SELECT full_name FROM students WHERE id = @id", new { id = studentId }),
            ["decision"] = rule.language == "ur" ? Templates.UrduWords[decision] : decision,
            ["dates"] = from == to ? from.ToString("d MMM", En) : from.ToString("d MMM", En) + " to " + to.ToString("d MMM", En),
        }, dedupeKey: "leave:" + leaveId);
    }

    /// <summary>Result cards: one message per given student when a batch is
    /// (re)published, keyed by the result version so a correction re-announces.</summary>
    public static async Task ResultsPublishedAsync(CampusSession db, Guid examId, string examName, int version,
        IReadOnlyList<Guid> studentIds)
    {
        var n = new Notifier(db);
        // An empty id list returns before any query runs.
        if (await n.RuleAsync("results.published") is null || studentIds.Count == 0) return;
        var names = (await db.QueryAsync<(Guid id, string full_name)>(
            "SELECT id, full_name FROM students WHERE id = ANY(@ids)", new { ids = studentIds.ToArray() }))
            .ToDictionary(r => r.id, r => r.full_name);
        // Distinct sends one call per id. An id with no student row is still messaged, with an
        // empty name.
        foreach (var sid in studentIds.Distinct())
            await n.StudentAsync("results.published", sid, new()
            {
                ["student"] = names.GetValueOrDefault(sid, ""), ["exam"] = examName,
            }, dedupeKey: $"result:{examId}:{version}:{sid}");
    }

    /// <summary>Homework digest: one message per student per day, built from the
    /// day's published homework. The dedupe key makes a second run safe.
    /// Returns the rows this call wrote.</summary>
    public static async Task<int> DiaryDigestAsync(CampusSession db, DateOnly day)
    {
        var n = new Notifier(db);
        if (await n.RuleAsync("diary.digest") is null) return 0;
        // The date is bound as text and cast in SQL. Ordering by subject keeps each section's
        // digest in a stable order, and GroupBy keeps row order within a group.
        var bySection = (await db.QueryAsync<(Guid section_id, string body, string? subject)>(
            """
            SELECT d.section_id, d.body, sb.name AS subject FROM diary_entries d LEFT JOIN subjects sb ON sb.id = d.subject_id
            WHERE d.campus_id = @c AND d.for_date = @d::date AND d.status = 'published' AND d.kind = 'homework' ORDER BY sb.name
            """, new { c = db.Campus, d = day.ToString("yyyy-MM-dd", En) })).GroupBy(e => e.section_id);
        int written = 0;
        foreach (var list in bySection)
        {
            // Whitespace runs, newlines included, collapse to one space, so each entry stays on
            // one line before the 300-character cut.
            var text = Limit(string.Join("; ", list.Select(e => (e.subject == null ? "" : e.subject + ": ") + Regex.Replace(e.body, @"\s+", " "))), 300);
            var cls = await db.ScalarAsync<string>(
                "SELECT c.name || ' ' || s.name FROM sections s JOIN school_classes c ON c.id = s.class_id WHERE s.id = @id", new { id = list.Key });
            // Only students active both in enrollment and in their own record receive the digest.
            foreach (var s in await db.QueryAsync<(Guid id, string full_name)>(
                """
                SELECT st.id, st.full_name FROM enrollments e JOIN students st ON st.id = e.student_id
                WHERE e.section_id = @sec AND e.status = 'active' AND st.status = 'active'
                """, new { sec = list.Key }))
            {
                // The key carries no section, so a student in two active sections receives only
                // the first section's digest that day.
                written += await n.StudentAsync("diary.digest", s.id, new()
                {
                    ["student"] = s.full_name,
                    ["class"] = cls,
                    ["date"] = day.ToString("dd MMM", En),
                    ["homework"] = text,
                }, dedupeKey: $"diary:{s.id}:{day:yyyy-MM-dd}");
            }
        }
        return written;
    }

    /// <summary>Payslip release: one message per payslip of the run with the
    /// net figure only.</summary>
    public static async Task SalaryPaidAsync(CampusSession db, Guid runId, DateOnly month)
    {
        var n = new Notifier(db);
        if (await n.RuleAsync("staff.salary") is null) return;
        // Sends the net figure only, without the currency symbol.
        foreach (var p in await db.QueryAsync<(Guid staff_id, decimal net)>(
            "SELECT staff_id, net FROM payslips WHERE run_id = @r", new { r = runId }))
            await n.StaffAsync("staff.salary", p.staff_id, new()
            {
                ["month"] = month.ToString("MMMM yyyy", En),
                ["amount"] = Money.Format(p.net, false),
            }, dedupeKey: $"salary:{runId}:{p.staff_id}");
    }

    /// <summary>An online inquiry thanks its parent: one message per channel to
    /// the given phone, keyed by the inquiry so a double submission never sends
    /// twice. No usable number, no row.</summary>
    public static async Task<int> InquiryThanksAsync(CampusSession db,
        Guid inquiryId, string child, string? phone, string parent)
    {
        var n = new Notifier(db);
        var rule = await n.RuleAsync("inquiry.thanks");
        // Needs both a rule and a number that Templates.Phone accepts; otherwise nothing is
        // rendered and 0 is returned.
        if (rule is null || Templates.Phone(phone) is not { } to) return 0;
        var template = rule.template;
        var body = Templates.Render(template, new Dictionary<string, string>
        {
            ["parent"] = parent, ["student"] = child, ["school"] = await n.SchoolNameAsync(),
        });
        var channels = await n.ChannelsAsync(rule);
        // With no channels there is no insert. Rows are built directly because the recipient is a
        // phone, not a student.
        return channels.Count == 0 ? 0 : await n.InsertOrIgnoreAsync(
            channels.Select(ch => new Notifier.Row("inquiry.thanks", ch, to, parent, body) { DedupeKey = "inquiry:" + inquiryId }).ToList(), true);
    }

    /// <summary>
    /// Cuts at max, trims trailing space and appends "...", so a result can run to max + 3
    /// characters.
    /// </summary>
    private static string Limit(string s, int max) => s.Length <= max ? s : s[..max].TrimEnd() + "...";
}
