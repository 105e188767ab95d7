using Dapper;
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Onboarding;

/// <summary>
/// Turns "I want to run a school on draraRix" into one transaction: the tenant, its first
/// campus, an owner account that can log in *now*, a default fiscal year, and a fee chart.
///
/// It seeds the owner's role, the current academic session and a fee schedule for the class
/// presets it creates, so the new school is usable as soon as the transaction commits.
/// </summary>
public sealed class SchoolProvisioner
{
    private readonly CampusSession db;

    public SchoolProvisioner(CampusSession db) => this.db = db;

    /// <summary>
    /// Predefined class ladders a school can start from instead of typing every class by hand.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Presets = new Dictionary<string, string[]>
    {
        ["primary"]      = ["Nursery", "Prep", "Class 1", "Class 2", "Class 3", "Class 4", "Class 5"],
        ["school_1_10"]  = ["Class 1", "Class 2", "Class 3", "Class 4", "Class 5", "Class 6",
                            "Class 7", "Class 8", "Class 9", "Class 10"],
        ["intermediate"] = ["Intermediate Part I", "Intermediate Part II"],
        ["combined"]     = ["Class 1", "Class 2", "Class 3", "Class 4", "Class 5", "Class 6",
                            "Class 7", "Class 8", "Class 9", "Class 10",
                            "Intermediate Part I", "Intermediate Part II"],
    };

    // The fee heads every new school starts with, each named in English and Urdu. `kind`
    // separates a refundable deposit from income.
    private static readonly (string Code, string En, string Ur, string Kind, int Order)[] Heads =
    {
        ("TUITION",    "Tuition fee",          "ٹیوشن فیس",        "income",             10),
        ("ADMISSION",  "Admission fee",        "داخلہ فیس",          "income",             20),
        ("ANNUAL",     "Annual charges",       "سالانہ فنڈ",        "income",             30),
        ("EXAM",       "Examination fee",      "امتحانی فیس",        "income",             40),
        ("LAB",        "Lab charges",          "لیب فیس",           "income",             50),
        ("COMPUTER",   "Computer fee",         "کمپیوٹر فیس",        "income",             60),
        ("TRANSPORT",  "Transport fee",        "ٹرانسپورٹ فیس",      "income",             70),
        ("HOSTEL",     "Hostel (boarding & mess)","ہاسٹل فیس",        "income",             72),
        ("STORE",      "Books, uniform & stationery","کتابیں، یونیفارم، اسٹیشنری","income",    75),
        ("LATE",       "Late payment fine",    "جرمانہ",             "income",             80),
        ("LIBFINE",    "Library fine",         "لائبریری جرمانہ",    "income",             85),
        ("LIBLOST",    "Lost library book",    "گمشدہ کتاب",         "income",             86),
        ("SECURITY",   "Security deposit (refundable)","سیکیورٹی (قابل واپسی)","refundable_deposit",90),
    };

    /// <summary>
    /// The school's bank account, stored as the default account of its first campus.
    /// </summary>
    public sealed record Bank(string BankName, string AccountTitle, string AccountNo,
        string? BranchName = null, string? Iban = null);

    /// <summary>
    /// Everything needed to set up a new school.
    /// </summary>
    /// <param name="LocalTrial">Start a 14-day trial at signup.</param>
    /// <param name="OwnerEmail">A secondary login for the owner.</param>
    /// <param name="OwnerPhone">A secondary login for the owner.</param>
    public sealed record Input(
        string SchoolName,
        string CampusName,
        string CampusCode,
        string SeriesPrefix,
        string Preset,
        string OwnerName,
        string OwnerUsername,
        string OwnerPassword,
        string? City = null,
        string? SessionName = null,     // default is the April-to-March school year it falls in
        DateOnly? SessionStarts = null, // April 1 of that year
        DateOnly? SessionEnds = null,   // March 31 of the next
        decimal MonthlyTuition = 2500m,
        decimal AdmissionFee = 5000m,
        decimal SecurityDeposit = 2000m,
        Bank? BankAccount = null,
        bool LocalTrial = true,
        string? OwnerEmail = null,
        string? OwnerPhone = null);

    public sealed record School(
        Guid TenantId,
        Guid CampusId,
        Guid OwnerId,
        Guid SessionId,
        IReadOnlyDictionary<string, Guid> Classes,
        IReadOnlyDictionary<string, Guid> Heads,
        IReadOnlyDictionary<string, Guid> Roles,   // preset role key → id
        Guid? BankId);

    /// <summary>
    /// Creates the whole thing in one read-committed transaction.
    /// </summary>
    public async Task<School> ProvisionAsync(Input input)
    {
        var tenant = Guid.CreateVersion7();
        var campus = Guid.CreateVersion7();
        var owner  = Guid.CreateVersion7();

        // Set before the transaction opens.
        await db.SetContextAsync(tenant, campus, owner);

        return await db.InTransactionAsync(async () =>
        {
            // The slug is not unique by itself: four hex characters of a fresh GUID are appended
            // so two schools with the same name still get different slugs, e.g.
            // "green-valley-3fa1".
            var slug = $"{Slug(input.SchoolName)}-{Guid.NewGuid().ToString("N")[..4]}";
            await db.ExecuteAsync(
                """
                INSERT INTO tenants (id, name, slug, settings, trial_ends_at, created_at, updated_at)
                VALUES (@id, @n, @s, @set::jsonb, CASE WHEN @trial THEN now() + interval '14 days' END, now(), now())
                """,
                new
                {
                    id = tenant, n = input.SchoolName, s = slug, trial = input.LocalTrial,
                    set = JsonSerializer.Serialize(new { branding = new { display_name = input.SchoolName } }),
                });

            await db.ExecuteAsync(
                "INSERT INTO campuses (id, tenant_id, code, name, series_prefix, city, created_at, updated_at) VALUES (@id, @t, @code, @n, @p, @city, now(), now())",
                new { id = campus, t = tenant, code = input.CampusCode, n = input.CampusName,
                      p = input.SeriesPrefix, city = input.City });

            await CreateUserAsync(owner, input.OwnerName, input.OwnerUsername, input.OwnerPassword,
                email: input.OwnerEmail, phone: input.OwnerPhone);

            // Every role preset is seeded, each with its permissions.
            var roles = new Dictionary<string, Guid>();
            // Each role is stored with is_system set, so these are the built-in presets rather
            // than roles a school defines later.
            foreach (var (key, preset) in Permission.Presets())
            {
                var role = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO roles (id, tenant_id, key, name, is_system, created_at, updated_at) VALUES (@id, @t, @k, @n, true, now(), now())",
                    new { id = role, t = tenant, k = key, n = preset.Name });
                foreach (var perm in preset.Permissions)
                    await db.ExecuteAsync(
                        "INSERT INTO role_permissions (tenant_id, role_id, permission) VALUES (@t, @r, @p)",
                        new { t = tenant, r = role, p = perm });
                roles[key] = role;
            }

            // The owner holds the owner role across the whole school.
            await db.ExecuteAsync(
                "INSERT INTO role_assignments (tenant_id, user_id, role_id, created_at, updated_at) VALUES (@t, @u, @r, now(), now())",
                new { t = tenant, u = owner, r = roles["owner"] });

            // ---- the year and its books ------------------------------------------------
            // The current session runs April to March and is created in the same transaction
            // as the school that depends on it.
            var today = Clock.Today();
            // January to March still belong to the school year that began the previous April, so
            // on 15 February 2025 the start year is 2024.
            var fyStartYear = today.Month >= 4 ? today.Year : today.Year - 1;

            var session = Guid.CreateVersion7();
            // A caller-supplied start date also becomes effective_from on every fee plan below,
            // while a default name and end date follow the April-to-March year the start falls in.
            var starts = input.SessionStarts ?? new DateOnly(fyStartYear, 4, 1);
            fyStartYear = starts.Month >= 4 ? starts.Year : starts.Year - 1;
            await db.ExecuteAsync(
                """
                INSERT INTO academic_sessions (id, tenant_id, campus_id, name, starts_on, ends_on, is_current, created_at, updated_at)
                VALUES (@id, @t, @c, @n, @s, @e, true, now(), now())
                """,
                new
                {
                    id = session, t = tenant, c = campus,
                    n = input.SessionName ?? $"{fyStartYear}-{(fyStartYear + 1) % 100:00}",
                    s = starts.ToDateTime(TimeOnly.MinValue),
                    e = (input.SessionEnds   ?? new DateOnly(fyStartYear + 1, 3, 31)).ToDateTime(TimeOnly.MinValue),
                });

            var outbox = new Outbox(db);
            // Outbox rows are written inside the same transaction, so a rolled-back signup leaves
            // no sync entries. Roles, users and bank accounts are not queued here.
            await outbox.UpsertAsync("academic_sessions", session);

            var heads = new Dictionary<string, Guid>();
            foreach (var (code, en, ur, kind, order) in Heads)
            {
                var head = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO fee_heads (id, tenant_id, code, name, name_ur, kind, sort_order, created_at, updated_at) VALUES (@id, @t, @c, @n, @u, @k, @s, now(), now())",
                    new { id = head, t = tenant, c = code, n = en, u = ur, k = kind, s = order });
                await outbox.UpsertAsync("fee_heads", head);
                heads[code] = head;
            }

            // ---- classes and the chart they are billed against -------------------------
            var classes = new Dictionary<string, Guid>();
            var level = 0;
            // An unknown preset key throws KeyNotFoundException and the whole transaction is
            // abandoned, leaving no tenant behind.
            foreach (var name in Presets[input.Preset])
            {
                var cls = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO school_classes (id, tenant_id, campus_id, name, level_order, created_at, updated_at) VALUES (@id, @t, @c, @n, @l, now(), now())",
                    new { id = cls, t = tenant, c = campus, n = name, l = ++level });
                await outbox.UpsertAsync("school_classes", cls);
                // Class names are unique within each preset, so the name can key the result map.
                classes[name] = cls;

                // Each class gets a fee plan for tuition, admission and the security deposit,
                // due on the 10th of the month from the start of the session.
                foreach (var (code, amount, frequency) in new (string Code, decimal Amount, string Frequency)[]
                {
                    ("TUITION",   input.MonthlyTuition, "monthly"),
                    ("ADMISSION", input.AdmissionFee,   "one_time"),
                    ("SECURITY",  input.SecurityDeposit,"one_time"),
                })
                {
                    // A zero or negative amount writes no fee plan at all for that head, rather
                    // than a plan charging nothing.
                    if (amount <= 0) continue; // a zero is "not charged"
                    await db.ExecuteAsync(
                        """
                        INSERT INTO fee_plans (tenant_id, campus_id, session_id, class_id, fee_head_id, amount, frequency, due_day, effective_from, created_at, updated_at)
                        VALUES (@t, @c, @s, @cls, @h, @a, @f, 10, @from, now(), now())
                        """,
                        new { t = tenant, c = campus, s = session, cls, h = heads[code],
                              a = Money.Of(amount), f = frequency,
                              from = starts.ToDateTime(TimeOnly.MinValue) });
                }
            }

            Guid? bank = null;
            // The bank account, when given, becomes the campus default account.
            if (input.BankAccount is { } b)
            {
                bank = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    """
                    INSERT INTO bank_accounts (id, tenant_id, campus_id, bank_name, branch_name, account_title, account_no, iban, is_default, created_at, updated_at)
                    VALUES (@id, @t, @c, @bn, @br, @at, @an, @iban, true, now(), now())
                    """,
                    new { id = bank, t = tenant, c = campus, bn = b.BankName, br = b.BranchName,
                          at = b.AccountTitle, an = b.AccountNo, iban = b.Iban });
            }

            return new School(tenant, campus, owner, session, classes,
                heads, roles, bank);
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Opens one more section of a class. Its own transaction so the outbox row commits
    /// with it.
    /// </summary>
    public async Task<Guid> SectionAsync(Guid classId, Guid sessionId, string name = "A",
        string medium = "english", string shift = "morning")
    {
        return await db.InTransactionAsync(async () =>
        {
            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                """
                INSERT INTO sections (id, tenant_id, campus_id, session_id, class_id, name, medium, shift, created_at, updated_at)
                VALUES (@id, @t, @c, @s, @cls, @n, @m, @sh, now(), now())
                """,
                new { id, t = db.Tenant, c = db.Campus, s = sessionId, cls = classId, n = name,
                      m = medium, sh = shift });
            await new Outbox(db).UpsertAsync("sections", id);
            return id;
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Adds a staff account to an already-provisioned school: a login, a `staff` membership,
    /// and the roles handed in, optionally scoped to one campus.
    /// </summary>
    public async Task<Guid> StaffAsync(string name, string username, string password,
        IEnumerable<string> roleKeys, Guid? campusId = null, string? email = null, string? phone = null)
    {
        return await db.InTransactionAsync(async () =>
        {
            var user = Guid.CreateVersion7();
            await CreateUserAsync(user, name, username, password, email, phone);
            foreach (var key in roleKeys)
            {
                // The roles table is queried by key without a tenant filter in the SQL, so the
                // current session context decides whose role is found. An unknown key yields no
                // row, so ScalarAsync returns an empty Guid.
                var role = await db.ScalarAsync<Guid>("SELECT id FROM roles WHERE key = @k", new { k = key });
                await db.ExecuteAsync(
                    "INSERT INTO role_assignments (tenant_id, user_id, role_id, campus_id, created_at, updated_at) VALUES (@t, @u, @r, @c, now(), now())",
                    new { t = db.Tenant, u = user, r = role, c = campusId });
            }
            return user;
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Creates a login and its staff membership in the current tenant, after checking that
    /// the email, phone and username are free.
    /// </summary>
    private async Task CreateUserAsync(Guid id, string name, string username, string password,
        string? email = null, string? phone = null)
    {
        LoginIdentifier.Contact? contact = null;
        // Contact details are cleaned and checked whenever an email or phone is given, and also
        // when no username is given, because the login then depends on the contact alone.
        if (!string.IsNullOrWhiteSpace(email) || !string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(username))
        {
            contact = LoginIdentifier.Clean(email, phone);
            await LoginIdentifier.AssertFreeAsync(db, contact);
        }
        // Username availability is checked through the eb_username_taken database function; a
        // blank username skips the check and is stored as null.
        if (!string.IsNullOrWhiteSpace(username) && await db.ScalarAsync<bool>("SELECT eb_username_taken(@u)", new { u = username }))
            throw DomainError.Of("username_taken", "The username :username is already taken.", ("username", username));

        await db.ExecuteAsync(
            "INSERT INTO users (id, name, username, email, phone, password, created_at, updated_at) VALUES (@id, @n, @u, @e, @ph, @p, now(), now())",
            new { id, n = name, u = string.IsNullOrWhiteSpace(username) ? null : username,
                  e = contact?.Email, ph = contact?.Phone, p = SignIn.HashPassword(password) });
        // Every login made here, owner included, is a staff member of the current tenant taken
        // from the session context.
        await db.ExecuteAsync(
            "INSERT INTO memberships (tenant_id, user_id, kind, created_at, updated_at) VALUES (@t, @u, 'staff', now(), now())",
            new { t = db.Tenant, u = id });
        // This runs after the user row exists, so the contact can be tied to the new user id.
        if (contact is not null) await LoginIdentifier.AssertKeyedAsync(db, id, contact);
    }

    /// <summary>
    /// Lower-cases, collapses every run of characters outside a-z and 0-9 into one hyphen and trims
    /// hyphens at the ends; "St. Mary's School" becomes "st-mary-s-school". A name with no ASCII
    /// letters or digits, such as one written only in Urdu, falls back to "school".
    /// </summary>
    private static string Slug(string s)
    {
        var cleaned = Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return string.IsNullOrEmpty(cleaned) ? "school" : cleaned;
    }
}
