/*
 * Builds the onboarding checklist for the current campus from live row counts, assembles
 * everything the setup page shows, and saves the two setup records, sections and the bank account.
 * ChecklistAsync queries sections, bank_accounts, students and challans and turns each fact into a
 * Step through S. PageAsync runs ChecklistAsync, then loads classes, section labels, one bank
 * account, and a trial read from the tenant's settings JSON. AddSectionAsync and SaveBankAsync
 * first require the settings.manage permission, then validate with Required and Optional before
 * writing. SaveBankAsync updates the campus's default account in place, or inserts one when none
 * exists.
 */
using Dapper;
using System.Text;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using System.Text.Json;

namespace DraraRix.Core.Onboarding;

/// <summary>
/// What "setup complete" means — the five things a school needs before it issues its
/// first challan. Recomputed from facts, never stored, so the checklist cannot lie.
///
/// The labels are stored as <b>translation keys</b>: a step says what is
/// missing, and the template supplies the words once it knows the language. A
/// Sindhi school should never have to read English to find out what to do next.
/// </summary>
public sealed partial class SetupChecklist(CampusSession db)
{
    /// <summary>
    /// Detail holds the template already filled with Args. Template and Args are also kept so the
    /// page can render the same step again in another language.
    /// </summary>
    public sealed record Step(
        string Key,      //stable id, language-free
        string Title,    //English, always present
        string Detail,
        bool Done,
        string? Route,
        string Template,                   //e.g. setup.section.detail
        IReadOnlyDictionary<string, string> Args);

    /// <summary>
    /// EndsOn is the date formatted as yyyy-MM-dd, and DaysLeft never goes below zero.
    /// </summary>
    public sealed record Trial(string EndsOn, int DaysLeft);

    public sealed record ClassOption(Guid Id, string Name);
    /// <summary>
    /// Label is the class name and the section name joined by a space, so class "Class 5" with
    /// section "A" gives "Class 5 A".
    /// </summary>
    public sealed record SectionLabel(string Label, string Medium);

    /// <summary>
    /// Same columns as BankRow; PageAsync copies one row into this public shape.
    /// </summary>
    public sealed record Bank(
        Guid Id,
        string BankName,
        string? BranchName,
        string? BranchCode,
        string AccountTitle,
        string AccountNo,
        string? Iban);

    /// <summary>Everything the /setup page renders, in one round trip.</summary>
    public sealed record Page(
        IReadOnlyList<Step> Steps,
        int Done,
        Trial? Trial,
        IReadOnlyList<ClassOption> Classes,
        IReadOnlyList<SectionLabel> Sections,
        Bank? Bank);

    /// <summary>Build a step, filling its English title once and keeping the arguments for later.</summary>
    private static Step S(string key, string title, bool done, string? route,
        string template, params (string Name, object? Value)[] args)
    {
        // Values are formatted with the invariant culture, so numbers print the same whatever the
        // request culture is, and a null value becomes "". A repeated name makes ToDictionary
        // throw.
        var map = args.ToDictionary(x => x.Name, x => Convert.ToString(x.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
        // The placeholders in the template, such as :n, correspond to the argument names in map.
        return new(key, title, Text.Fill(template, map), done, route, template, map);
    }

    public async Task<IReadOnlyList<Step>> ChecklistAsync()
    {
        var p = new { c = db.Campus };
        // These four queries run as separate calls outside a transaction, so each count reflects
        // its own moment.
        var sections = await db.ScalarAsync<int>("SELECT count(*)::int FROM sections WHERE campus_id = @c", p);
        var bank = await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM bank_accounts WHERE campus_id = @c)", p);
        var students = await db.ScalarAsync<int>("SELECT count(*)::int FROM students WHERE campus_id = @c", p);
        // Only whether a row exists decides the step; with LIMIT 1 and no ORDER BY, the number
        // shown is whichever challan the database returns first.
        var challaned = await db.ScalarAsync<string?>("SELECT challan_no FROM challans WHERE campus_id = @c LIMIT 1", p);

        // The order is fixed as school, section, bank, student, challan. The school step is
        // hard-coded as done with no route, so the count of done steps is at least one.
        return
        [
            S("school", "School configured", true, null,
                "Classes, fee heads, the academic session and default roles were created from your preset."),

            sections > 0
                ? S("section", "Create your first section", true, "app.setup", ":n section(s) ready.", ("n", sections))
                : S("section", "Create your first section", false, "app.setup",
                    "For example Class 5 – A, English medium, morning shift."),

            bank
                ? S("bank", "Add the bank account for challans", true, "app.setup",
                    "Bank details will print on every challan.")
                : S("bank", "Add the bank account for challans", false, "app.setup",
                    "Bank, branch, account title, account number and IBAN."),

            students > 0
                ? S("student", "Admit a student", true, "app.admissions.create",
                    ":n student(s) admitted.", ("n", students))
                : S("student", "Admit a student", false, "app.admissions.create",
                    "No phone or email needed for the child."),

            challaned is not null
                ? S("challan", "Print the first challan", true, null,
                    "Challan :no issued (Bank, Student/Parent and Office copies).", ("no", challaned))
                : S("challan", "Print the first challan", false, "app.admissions",
                    "Three copies on one A4 sheet. Printing never records a payment."),
        ];
    }

    /// <summary>The cloud trial date, if this is a cloud school still on trial.</summary>
    public async Task<Trial?> TrialAsync()
    {
        // Tenant-scoped rather than campus-scoped; a null or empty settings value is parsed as an
        // empty object.
        var json = await db.ScalarAsync<string?>("SELECT settings::text FROM tenants WHERE id = @id", new { id = db.Tenant });
        // Malformed JSON is not caught here and makes Parse throw a JsonException.
        using var doc = JsonDocument.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
        // Any missing or wrongly typed piece returns null instead of throwing. Only the first ten
        // characters are parsed, so a value with a time part after the date is cut down to its
        // date.
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("trial", out var trial) || trial.ValueKind != JsonValueKind.Object
            || !trial.TryGetProperty("ends_on", out var ends) || ends.ValueKind != JsonValueKind.String
            //CultureInfo.InvariantCulture, never the request's culture.
            || !DateOnly.TryParse(ends.GetString()![..Math.Min(10, ends.GetString()!.Length)],
                System.Globalization.CultureInfo.InvariantCulture, out var endsOn))
            return null;

        // DaysLeft is the end date's day number minus today's: an end three days away gives 3, and
        // one already past gives 0.
        return new(endsOn.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Math.Max(0, endsOn.DayNumber - Clock.Today().DayNumber));
    }

    /// <summary>Everything the /setup page shows, in one call.</summary>
    public async Task<Page> PageAsync()
    {
        // The checklist's own queries run first, then the page's lists are loaded.
        var steps = await ChecklistAsync();
        var p = new { c = db.Campus };
        var classes = (await db.QueryAsync<ClassOption>(
            "SELECT id, name FROM school_classes WHERE campus_id = @c ORDER BY level_order", p)).ToList();
        // Sorted by class level and then by section name, matching the order of the classes list.
        var sections = (await db.QueryAsync<SectionLabel>(
                "SELECT c.name || ' ' || s.name AS label, s.medium FROM sections s JOIN school_classes c ON c.id = s.class_id " +
                "WHERE s.campus_id = @c ORDER BY c.level_order, s.name", p)).ToList();
        // Takes any one account for the campus without filtering on is_default.
        var bank = await db.FirstOrDefaultAsync<BankRow>(
            "SELECT id, bank_name, branch_name, branch_code, account_title, account_no, iban FROM bank_accounts WHERE campus_id = @c LIMIT 1", p);

        // Done counts the steps flagged done, from 1 to 5.
        return new Page(
            steps, steps.Count(s => s.Done), await TrialAsync(), classes, sections,
            bank is null ? null : new(bank.id, bank.bank_name, bank.branch_name, bank.branch_code, bank.account_title, bank.account_no, bank.iban));
    }

    /// <summary>Create one section (“Class 5 – A”). Named rather than order-numbered: schools do not say “class 5 section 3”.</summary>
    public async Task<Guid> AddSectionAsync(Guid? classId, string name, string medium, string shift)
    {
        // The permission check runs before validation, so a caller without settings.manage gets
        // the authorization failure even when the input is also bad.
        await new Authorizer(db).RequireAsync("settings.manage");
        // classId is nullable so that a missing value is reported as a validation error instead of
        // failing at binding.
        if (classId is null) throw Invalid("The class id field is required.");
        // The name is trimmed and must be 1 to 20 characters long after trimming.
        var section = Required(name, "name", 20);
        // The match is exact and case-sensitive, so "English" is rejected.
        if (medium is not ("english" or "urdu")) throw Invalid("The selected medium is invalid.");
        if (shift is not ("morning" or "evening")) throw Invalid("The selected shift is invalid.");

        // A current academic session is required. If several are flagged current, LIMIT 1 takes
        // one of them.
        var a = await db.ScalarAsync<Guid?>("SELECT id FROM academic_sessions WHERE campus_id = @c AND is_current LIMIT 1",
            new { c = db.Campus });
        if (a is null) throw new DomainError("no_session", "Create the academic session first.", 422);
        // The class must belong to this campus. A class from another campus reports the same 404
        // as one that does not exist.
        if (!await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM school_classes WHERE id = @id AND campus_id = @c)",
            new { id = classId, c = db.Campus })) throw new DomainError("not_found", "Class not found.", 404);

        try
        {
            return await new SchoolProvisioner(db).SectionAsync(classId.Value, a.Value, section, medium, shift);
        }
        catch (Npgsql.PostgresException e) when (e.SqlState == "23505")
        {
            // A unique-key violation (SQLSTATE 23505) becomes a 422 duplicate error instead of
            // surfacing as a database exception.
            throw new DomainError("duplicate", "That section already exists for this class and shift.", 422);
        }
    }

    /// <summary>
    /// An IBAN is 24 characters: PK, two check digits, a four-letter bank code and the
    /// 16-digit account number. Only Pakistan is supported.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^PK\d{2}[A-Z]{4}\d{16}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex IbanRule();

    /// <summary>
    /// Only the first three fields are required; the branch details and IBAN default to null.
    /// </summary>
    public sealed record BankInput(
        string BankName,
        string AccountTitle,
        string AccountNo,
        string? BranchName = null,
        string? BranchCode = null,
        string? Iban = null);

    /// <summary>
    /// Add the school's bank account, or update the only one it has. Campus-scoped: every
    /// campus of a branch school needs its own, because challans print the bank their
    /// campus banks at.
    /// </summary>
    public async Task<Guid> SaveBankAsync(BankInput b)
    {
        await new Authorizer(db).RequireAsync("settings.manage");

        // The lengths are checked after trimming: bank name up to 80, title up to 120, number up
        // to 40, branch name up to 80, code up to 10.
        var bankName = Required(b.BankName, "bank name", 80);
        var title = Required(b.AccountTitle, "account title", 120);
        var no = Required(b.AccountNo, "account no", 40);
        var branch = Optional(b.BranchName, "branch name", 80);
        var code = Optional(b.BranchCode, "branch code", 10);
        // A whitespace-only IBAN becomes null, which keeps the field optional and skips the
        // pattern check.
        var iban = string.IsNullOrWhiteSpace(b.Iban) ? null : b.Iban.Trim();
        // Inner spaces are removed and the letters uppercased before matching, so an IBAN typed in
        // lowercase with spaces between groups still passes.
        iban = iban?.Replace(" ", "").ToUpperInvariant();
        if (iban is not null && !IbanRule().IsMatch(iban))
            throw new DomainError("validation_failed", "IBAN must look like PK36MEZN0001010102030405.", 422);

        // The lookup and the write share one read-committed transaction.
        return await db.InTransactionAsync(async () =>
        {
            // Only the default account is looked for; when one is found, it is updated in place
            // and keeps its id.
            var existing = await db.ScalarAsync<Guid?>(
                "SELECT id FROM bank_accounts WHERE campus_id = @c AND is_default LIMIT 1", new { c = db.Campus });

            // When nothing exists, a new version-7 Guid becomes the id of the inserted row and the
            // return value.
            var args = new
            {
                id = existing ?? Guid.CreateVersion7(),
                t = db.Tenant,
                c = db.Campus,
                bn = bankName,
                br = branch,
                bc = code,
                at = title,
                an = no,
                iban,
            };

            if (existing is null)
            {
                // New rows are flagged is_default, so the next save finds this row and updates it
                // instead of inserting another.
                await db.ExecuteAsync(
                    "INSERT INTO bank_accounts (id, tenant_id, campus_id, bank_name, branch_name, branch_code, account_title, account_no, iban, is_default, created_at, updated_at)\n" +
                    "VALUES (@id, @t, @c, @bn, @br, @bc, @at, @an, @iban, true, now(), now())", args);
            }
            else
            {
                // Matched by id alone; tenant and campus stay as they were. An optional field left
                // blank is written as null, which clears the stored value.
                await db.ExecuteAsync(
                    "UPDATE bank_accounts SET bank_name = @bn, branch_name = @br, branch_code = @bc, account_title = @at, account_no = @an, iban = @iban, updated_at = now()\n" +
                    "WHERE id = @id", args);
            }

            return (Guid)args.id;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Every validation failure shares the code validation_failed and status 422.
    /// </summary>
    private static DomainError Invalid(string message) => new("validation_failed", message, 422);

    /// <summary>
    /// Null counts as empty. Leading and trailing spaces are removed before the length checks, so "
    /// A  " returns "A".
    /// </summary>
    internal static string Required(string? v, string field, int max)
    {
        var s = (v ?? "").Trim();
        if (s.Length == 0) throw Invalid("The " + field + " field is required.");
        if (s.Length > max) throw Invalid($"The {field} field must not be greater than {max} characters.");
        return s;
    }

    /// <summary>
    /// Unlike Required, blank input returns null rather than an empty string, and only the upper
    /// length limit applies.
    /// </summary>
    internal static string? Optional(string? v, string field, int max)
    {
        var s = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        if (s is not null && s.Length > max) throw Invalid($"The {field} field must not be greater than {max} characters.");
        return s;
    }

    //Dapper maps snake_case columns by exact match.
#pragma warning disable IDE1006
    private sealed class BankRow
    {
        /// <summary>
        /// The required text properties start as empty strings until Dapper sets them; the nullable
        /// columns map to string?.
        /// </summary>
        public Guid id { get; set; }
        public string bank_name { get; set; } = "";
        public string? branch_name { get; set; }
        public string? branch_code { get; set; }
        public string account_title { get; set; } = "";
        public string account_no { get; set; } = "";
        public string? iban { get; set; }
    }
#pragma warning restore IDE1006
}
