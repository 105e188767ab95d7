using System.Linq;
using System.Text.RegularExpressions;

namespace DraraRix.Core.Messaging;

/// <summary>
/// The event messages: the built-in wording for each event and the list of its blanks. {blank} is
/// replaced with the actual student, class or amount, and {school} with the school's name. Blanks with
/// no value are left as written.
/// </summary>
public static partial class Templates
{
    /// <summary>
    /// One event's message. It holds the label, when the message is sent, who receives it, the right a
    /// recipient needs (if any), the blanks, and the English and Urdu wording.
    /// </summary>
    public sealed record Event(string Label, string Description, string Audience, string? Right,
        IReadOnlyList<string> Placeholders, string En, string Ur);

    /// <summary>
    /// Keys must be unique, because ByKey is built from this list and a repeated key would fail at
    /// type initialization. The list order is kept as written.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, Event>> Events =
    [
        new("attendance.absent", new("Absent from school",
            "When a register is submitted and a child is marked absent. One message per child per day.",
            "guardians", "can_view_attendance", new[] { "student", "class", "date", "school" },
            "Dear parent, {student} ({class}) is absent from school today, {date}. If this is unexpected, please contact the school. {school}",
            "محترم والدین، {student} ({class}) آج {date} کو اسکول سے غیر حاضر ہے۔ {school}")),

        new("attendance.late", new("Arrived late",
            "When a child is marked late in the morning register.",
            "guardians", "can_view_attendance", new[] { "student", "class", "date", "school" },
            "Dear parent, {student} ({class}) arrived late today, {date}. {school}",
            "محترم والدین، {student} ({class}) آج {date} کو اسکول دیر سے پہنچا۔ {school}")),

        new("fees.received", new("Fee received",
            "As soon as a receipt is saved at the counter or a bank deposit is confirmed.",
            "guardians", "can_view_fees", new[] { "student", "amount", "receipt", "balance", "date", "school" },
            "Received Rs {amount} for {student} on {date}. Receipt {receipt}. Balance now Rs {balance}. Thank you. {school}",
            "{student} کی فیس {amount} روپے {date} کو وصول ہوئی۔ رسید نمبر {receipt}۔ باقی {balance} روپے۔ شکریہ۔ {school}")),

        new("fees.reminder", new("Fee reminder",
            "Sent by the accountant from Messages to families who owe, one message per family with the total due.",
            "guardians", "can_view_fees", new[] { "guardian", "students", "amount", "due_date", "school" },
            "Dear {guardian}, fee of Rs {amount} is due for {students}. Kindly pay by {due_date} to avoid a late fee. {school}",
            "محترم {guardian}، {students} کی {amount} روپے فیس واجب الادا ہے۔ لیٹ فیس سے بچنے کے لیے {due_date} تک ادا کریں۔ {school}")),

        new("results.published", new("Result published",
            "When an exam result is published. Only guardians allowed to see results.",
            "guardians", "can_view_results", new[] { "student", "exam", "school" },
            "The {exam} result of {student} is now published. View the report card on the parent portal or collect it from school. {school}",
            "{student} کا {exam} کا نتیجہ جاری ہو گیا ہے۔ رزلٹ کارڈ پیرنٹ پورٹل پر دیکھیں یا اسکول سے حاصل کریں۔ {school}")),

        new("leave.decided", new("Leave request answered",
            "When the school approves or declines a leave request made by a parent.",
            "guardians", "can_apply_leave", new[] { "student", "decision", "dates", "school" },
            "The leave request for {student} ({dates}) has been {decision}. {school}",
            "{student} کی چھٹی کی درخواست ({dates}) {decision} کر دی گئی ہے۔ {school}")),

        new("diary.digest", new("Homework diary (evening)",
            "Once a school day at 4 PM: one message per child with the homework written in the class diary that day.",
            "guardians",  null, new[] { "student", "class", "date", "homework", "school" },
            "Homework for {student} ({class}), {date}: {homework} {school}",
            "{student} ({class}) کا {date} کا ہوم ورک: {homework} {school}")),

        new("inquiry.thanks", new("Admission inquiry — thank you",
            "When the front desk records a new admission inquiry: thanks the parent and invites them to visit.",
            "inquirer", null, new[] { "parent", "student", "school" },
            "Dear {parent}, thank you for your interest in admission for {student}. You are welcome to visit the campus any school day, 8 AM to 1 PM. {school}",
            "محترم {parent}، {student} کے داخلے میں دلچسپی کا شکریہ۔ آپ کسی بھی تعلیمی دن صبح ۸ سے دوپہر ۱ بجے تک اسکول تشریف لا سکتے ہیں۔ {school}")),

        new("notice", new("Notices",
            "Announcements written in Messages: holidays, meetings, events. Sent to the classes you choose.",
            "guardians", null, new[] { "school" },
            "{message} {school}",
            "{message} {school}")),

        new("staff.salary", new("Salary paid (staff)",
            "When a payroll is marked paid: each staff member gets their net salary.",
            "staff", null, new[] { "name", "month", "amount", "school" },
            "Dear {name}, your salary for {month} of Rs {amount} has been paid. {school}",
            "محترم {name}، آپ کی {month} کی تنخواہ {amount} روپے ادا کر دی گئی ہے۔ {school}")),
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate key, so a repeated event key breaks the whole class on
    /// first use, not just that lookup.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Event> ByKey =
        Events.ToDictionary(e => e.Key, e => e.Value);

    /// <summary>Urdu for the words filled into a message, such as a leave decision.</summary>
    public static readonly IReadOnlyDictionary<string, string> UrduWords =
        new Dictionary<string, string> { ["approved"] = "منظور", ["declined"] = "نامنظور" };

    /// <summary>The built-in wording for an event, in Urdu when the language is "ur" and English otherwise.</summary>
    public static string Default(string ev, string language = "en") =>
        language == "ur" ? ByKey[ev].Ur : ByKey[ev].En;

    /// <summary>
    /// \w takes letters, digits and underscore, so {due_date} is a blank, while {due date} or
    /// {due-date} stay literal text.
    /// </summary>
    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex Blank();

    /// <summary>
    /// Only spaces and tabs are collapsed, so line breaks in a template or a filled value survive
    /// rendering.
    /// </summary>
    [GeneratedRegex(@"[ \t]+")]
    private static partial Regex Spaces();

    /// <summary>The names of the blanks a template contains.</summary>
    public static IEnumerable<string> Blanks(string template) =>
        Blank().Matches(template).Select(m => m.Groups[1].Value);

    /// <summary>The GSM 03.38 character set, extension characters included.</summary>
    private const string Gsm = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 \r\n@£$¥èéùìòÇØøÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ!\"#¤%&'()*+,-./:;<=>?¡ÄÖÑÜ§¿äöñüà^{}\\[~]|€";

    /// <summary>GSM extension characters: they take two septets each, so they count as two.</summary>
    private const string GsmExtended = "^{}\\[~]|€";

    /// <summary>
    /// A known blank with a null value becomes empty, and an unknown blank stays as written.
    /// Collapsing and trimming afterwards removes the gap an empty blank leaves: "{message}
    /// {school}" with message empty gives just the school name.
    /// </summary>
    public static string Render(string template, IReadOnlyDictionary<string, string?> vars) =>
        Spaces().Replace(Blank().Replace(template,
            m => vars.TryGetValue(m.Groups[1].Value, out var value) ? value ?? "" : m.Value), " ").Trim();

    /// <summary>
    /// True when the text has to travel as Unicode because it leaves GSM 03.38 - a Urdu word, or a
    /// handset emoji. The carrier sends it as 70 characters a text instead of 160, and that shorter limit
    /// is what decides whether it goes out as one text.
    /// </summary>
    public static bool IsUnicode(string text)
    {
        // A rune above 0xFFFF (most emoji) returns early, because the char cast would otherwise
        // cut it to an unrelated code unit. \r and \n count as GSM.
        foreach (var r in text.EnumerateRunes())
            if (r.Value > 0xFFFF || !Gsm.Contains((char)r.Value)) return true;
        return false;
    }

    /// <summary>
    /// How many texts the wording takes, counting it the way the carrier does: 160 characters for
    /// one text normally and 70 when it has to go as Unicode, with the extension characters at
    /// two each.
    /// </summary>
    public static int Parts(string text)
    {
        // Extension characters add one extra to the length. For example, 155 characters with six
        // '{' count as 161 and take two parts.
        var uni = IsUnicode(text);
        var length = uni ? text.EnumerateRunes().Count()
            : text.Length + text.Count(c => GsmExtended.Contains(c));
        // Example: 160 GSM characters is 1 part, 161 is ceil(161/153) = 2, and 320 is 3.
        int one, per;
        if (!uni)
        {
            one = 160;
            per = 153; // a text in more than one part gives up 7 characters a part to the header.
        }
        else
        {
            one = 70;
            // 70 less 3 for the part header. 71 Unicode characters is ceil(71/67) = 2 parts, and
            // 140 is 3.
            per = 67;
        }
        return length > one ? (int)Math.Ceiling(length / (double)per) : 1;
    }

    /// <summary>
    /// One phone number in the form the gateway takes: country code 92 first, with the leading 0
    /// and dashes taken off. Anything not a Pakistani mobile number is null.
    /// </summary>
    public static string? Phone(string? raw)
    {
        // Null becomes empty and so ends as null. Every non-digit, '+' included, is dropped: "+92
        // 300-1234567" gives "923001234567".
        var digits = new string((raw ?? "").Where(char.IsAsciiDigit).ToArray());
        // Strips the international 00 prefix: "00923001234567" becomes "923001234567".
        if (digits.StartsWith("0092", StringComparison.Ordinal)) digits = digits[2..];
        // The local form "03001234567" becomes "923001234567" by swapping the leading 0 for 92.
        if (digits.Length == 11 && digits.StartsWith("03", StringComparison.Ordinal)) digits = "92" + digits[1..];
        // Only exactly twelve digits starting 923 pass. Shorter, longer or landline numbers give
        // null.
        return Regex.IsMatch(digits, @"^923\d{9}$") ? digits : null;
    }

    /// <summary>The same number written the way people write it: a leading 0 and a dash after the first four digits.</summary>
    public static string? Display(string? raw)
    {
        var phone = Phone(raw);
        // "923001234567" shows as "0300-1234567". An unrecognised input comes back unchanged, null
        // included.
        return phone is null ? raw : "0" + phone.Substring(2, 3) + "-" + phone.Substring(5);
    }
}
