/*
 * Keeps a fixed catalogue of optional modules, reads each one's on or off state from the
 * school_modules table, and derives from the two which screens to hide and which module owns an
 * API path. StateAsync is the one read path: OnAsync and HiddenScreensAsync go through it, and
 * SetAsync returns it after writing. SetAsync first turns a single switch into a set of changes by
 * following the Needs links. It then writes one row per changed module inside a single
 * transaction, queuing an outbox entry for each row and one audit record for the whole set.
 * ModuleOfApi is static and reads only the catalogue.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Settings;

// Which parts of DraraRix this school actually uses, and the screens that follow.
//
// Switch a module off here and its screens are hidden; turn it back on and they return.
public sealed class SchoolModules
{
    /// <summary>
    /// The session supplies the queries, the transaction, the current user id and the tenant used
    /// below.
    /// </summary>
    private readonly CampusSession _db;

    public SchoolModules(CampusSession db) => _db = db;

    // -- What there is to choose -------------------------------------------------
    //
    // One place names every module, which screens it owns, and what else it leans on.
    // The screens are the routes the result is applied to; the api prefixes map a
    // request path back to the module that owns it.
    public sealed record Module(
        string   Key,
        string   Name,
        string   Description,
        string[] Screens,
        string[] Api,
        string?  Needs,                 // a module this one is unusable without
        string[] Used                   // tables counted to say whether the module holds anything
    );

    /// <summary>
    /// Keys must be unique, because ByKey is built from this list. Each Needs value must be another
    /// key here, or the dependency walk in SetAsync throws on ByKey[need]. The college entry has no
    /// screens or api prefixes, so it never hides a screen and never owns a path. When two prefixes
    /// of equal length match, ModuleOfApi keeps the module that appears earlier in this list.
    /// </summary>
    public static readonly IReadOnlyList<Module> Catalogue =
    [
        new("bank",            "Bank challans & bank deposits",   "Print three-copy bank challans with the school’s bank details, and match deposits from the bank statement to students by challan number. Off: fees are taken at the counter with receipts only.",
            ["app.bank"],            ["bank"],                               null,       ["bank_statements", "bank_accounts"]),
        new("online",          "Online fee payment",              "Parents pay fees online with JazzCash or Easypaisa from the parent portal; each confirmed payment posts its receipt by itself.",
            ["app.fees.online", "app.settings.online"],                     ["fees/online", "settings/online-payments"], "portal", []),
        new("concessions",     "Concessions",                     "Sibling, staff-child and scholarship discounts per fee head, each with a reason and the person who approved it.",
            ["app.fees.concessions"],                                       ["fees/concessions"],   null,           ["concessions"]),
        new("charges",         "Extra charges & late fines",      "Exam fees, trips and funds charged to a student, section, class or everyone, and the late-fine rule printed on challans and applied once a month.",
            ["app.fees.charges"],                                           ["fees/charges", "fees/late"], null,    []),
        new("inquiries",       "Admission inquiries",             "Record enquiries from parents, follow them up and turn them into admissions.",
            ["app.inquiries"],                                              ["inquiries"],          null,           ["admission_inquiries"]),
        new("id_cards",        "ID cards",                        "Design student ID cards (front and back, QR check) and print them for a class, on A4 sheets or a card printer.",
            ["app.cards"],                                                  ["id-cards"],           null,           []),
        new("certificates",    "Certificates",                    "Issue school leaving, character and bonafide certificates, numbered and printable in English and Urdu.",
            ["app.certificates"],                                           ["certificates"],       null,           ["certificates"]),
        new("board",           "Board (BISE) registration",       "Check what each candidate’s board form still needs, and export the board CSV and the photos named by B-Form.",
            ["app.students.board"],                                         ["board-registration"], null,           []),
        new("timetable",       "Timetable & substitutions",       "Build the timetable with clash checks, publish it to teachers and parents, and arrange substitutes for absent teachers.",
            ["app.timetable", "app.substitutions"],                         ["timetable", "substitutions"], null,   ["timetables"]),
        new("diary",           "Class diary",                     "Teachers post homework and class notes; parents see them, and an evening homework message can go out.",
            ["app.diary"],                                                  ["diary"],              null,           ["diary_entries"]),
        new("leave",           "Parent leave requests",           "Parents apply for a child’s leave from the portal; the class teacher approves it and the register shows it.",
            ["app.attendance.leave"],                                       ["attendance/leave", "family/leave"], "portal", ["leave_requests"]),
        new("staff_attendance","Staff attendance",                "Daily staff attendance, self check-in and check-out, and late and absent reports.",
            ["app.staff.attendance"],                                       ["staff/attendance"],   null,           ["staff_attendance"]),
        new("biometric",       "Biometric machines",              "Take staff punches from fingerprint or face machines into staff attendance.",
            ["app.settings.biometric"],                                     ["biometric"],          "staff_attendance", ["biometric_devices"]),
        new("staff_leave",     "Staff leave",                     "Staff apply for leave, the principal approves it, and leave balances are kept.",
            ["app.staff.leave"],                                            ["staff/leave"],        null,           ["staff_leave_requests"]),
        new("payroll",         "Payroll",                         "Monthly salaries with allowances, deductions and advances, payslips and the bank transfer sheet.",
            ["app.payroll"],                                                ["payroll"],            null,           ["payroll_runs"]),
        new("tax_fund",        "Salary tax & provident fund",     "Income tax withheld from salaries with deposits and certificates, and the staff provident fund with its loans.",
            ["app.payroll.taxfund"],                                        ["payroll/tax-and-fund", "payroll/tax-certificates", "payroll/tax-deposits", "payroll/fund"], "payroll", ["salary_tax_deposits", "provident_fund"]),
        new("accounts",        "Accounts",                        "Income and expense vouchers, the cash and bank book, and the income and expenditure statement.",
            ["app.accounts", "app.accounts.book", "app.accounts.statement"],["accounts"],           null,           ["vouchers"]),
        new("budget_assets",   "Budget & fixed assets",           "A yearly budget against actual spending, and the register of furniture, computers and other fixed assets.",
            ["app.accounts.budget", "app.accounts.assets"],                 ["accounts/budget", "accounts/assets"], "accounts", ["account_budgets", "fixed_assets"]),
        new("messages",        "SMS & WhatsApp",                  "Send SMS and WhatsApp to parents and staff, and automatic alerts (absent, fee received, results) from prepaid credit.",
            ["app.messages", "app.settings.notifications"],                 ["messages", "settings/notifications"], null, ["notification_rules"]),
        new("portal",          "Notices & parent portal",         "Notices to parents with read confirmation, and the parent portal in any phone browser: attendance, fees, results and the diary.",
            ["app.notices"],                                                ["notices", "family"],  null,           ["notices"]),
        new("transport",       "Transport",                       "Routes, stops and vans, students on each route, and the monthly transport fee.",
            ["app.transport"],                                              ["transport"],          null,           ["transport_routes"]),
        new("library",         "Library",                         "Books and copies, issue and return with due dates, and overdue lists.",
            ["app.library"],                                                ["library"],            null,           ["library_books"]),
        new("store",           "School store",                    "Uniform, books and stationery: stock in and out and sales to students.",
            ["app.store"],                                                  ["store"],              null,           ["store_items"]),
        new("hostel",          "Hostel",                          "Rooms and beds, boarders, out-passes and the hostel fee.",
            ["app.hostel"],                                                 ["hostel"],             null,           ["hostel_rooms"]),
        new("college",         "Intermediate college",            "Programs (FSc, ICS, FA), lab groups, and separate theory and practical papers for Part I and Part II.",
            [],                                                             [],                     null,           ["programs"]),
    ];

    /// <summary>
    /// Built once when the type is initialised; a duplicate key in the catalogue would make
    /// ToDictionary throw at that point.
    /// </summary>
    private static readonly Dictionary<string, Module> ByKey = Catalogue.ToDictionary(m => m.Key);

    // key → on, for every module in the catalogue. A module with no row at all is off.
    public async Task<IReadOnlyDictionary<string, bool>> StateAsync()
    {
        // Reads every row. Rows for modules the catalogue does not name are read but then dropped.
        // Two rows for the same module would make ToDictionary throw.
        var rows = (await _db.QueryAsync<(string module, bool enabled)>(
            "SELECT module, enabled FROM school_modules")).ToDictionary(r => r.module, r => r.enabled);
        // GetValueOrDefault yields false where no row exists, and the result always has exactly
        // the catalogue's keys, no more and no fewer.
        return Catalogue.ToDictionary(m => m.Key, m => rows.GetValueOrDefault(m.Key));
    }

    // Whether a module is on. A key the catalogue does not know is treated as on.
    public async Task<bool> OnAsync(string module)
    {
        // Unknown keys return before any query runs, so they cost no database round trip.
        if (!ByKey.ContainsKey(module)) return true;
        // Reads the full state on every call; the indexer cannot miss because the key was just
        // checked against the catalogue.
        return (await StateAsync())[module];
    }

    // Every screen that belongs to a switched-off module.
    public async Task<IReadOnlyList<string>> HiddenScreensAsync()
    {
        var hidden = new List<string>();
        var state = await StateAsync();
        // A module with no row counts as off, so a school that has never saved anything here gets
        // the screens of every module hidden.
        hidden.AddRange(state.Where(p => !p.Value).SelectMany(p => ByKey[p.Key].Screens));
        return hidden;
    }

    // The module that owns an API path, if any. The longest matching prefix wins, so a
    // nested path such as accounts/budget belongs to its own module rather than to accounts.
    public static string? ModuleOfApi(string path)
    {
        // Leading slashes and an optional api/v1/ prefix are stripped; matching is ordinal and
        // case-sensitive. For example, /api/v1/accounts/budget/2 becomes accounts/budget/2.
        var p = path.TrimStart('/');
        if (p.StartsWith("api/v1/", StringComparison.Ordinal)) p = p["api/v1/".Length..];

        string? winner = null;
        var longest = 0;
        // A prefix matches only on its own or when followed by '/', '?' or '.', so accountsx does
        // not fall under accounts. Tracing accounts/budget/2: accounts matches with length 8, then
        // accounts/budget matches with length 15, so budget_assets wins. In the same way,
        // family/leave goes to leave rather than to portal's shorter family prefix.
        foreach (var module in Catalogue)
            foreach (var prefix in module.Api)
                if (p == prefix || p.StartsWith(prefix + "/", StringComparison.Ordinal)
                                || p.StartsWith(prefix + "?", StringComparison.Ordinal)
                                || p.StartsWith(prefix + ".", StringComparison.Ordinal))
                    if (prefix.Length > longest) { longest = prefix.Length; winner = module.Key; }
        // Null when no prefix matches, which is the case for every path of a module with no api
        // prefixes.
        return winner;
    }

    // -- Change -------------------------------------------------------------------
    //
    // Switching a module on brings the ones it leans on with it, and switching one off
    // takes the modules that lean on it directly.
    public async Task<IReadOnlyDictionary<string, bool>> SetAsync(string module, bool on)
    {
        // The permission check comes before the key lookup, so a caller without modules.manage is
        // refused whatever key they send.
        await new Authorizer(_db).RequireAsync("modules.manage");

        // Unlike OnAsync, an unknown key here is an error rather than a no-op.
        if (!ByKey.TryGetValue(module, out var definition))
            throw new DomainError("not_found", "There is no such module.", 404);

        var change = new Dictionary<string, bool> { [module] = on };
        // Switching on follows the Needs chain to its end: tax_fund brings payroll. Switching off
        // reaches only one level of dependants: turning portal off also turns off online and
        // leave. A module whose Needs points at one of those dependants is not included.
        if (on)
        {
            // everything this one leans on, all the way down
            for (var need = definition.Needs; need is not null; need = ByKey[need].Needs)
                change[need] = true;
        }
        else
            foreach (var dependant in Catalogue.Where(x => x.Needs == module))
                change[dependant.Key] = false;

        // All the row writes, the outbox entries and the audit record run inside a single
        // InTransactionAsync call.
        await _db.InTransactionAsync(async () =>
        {
            foreach (var (key, value) in change)
            {
                // Each module is upserted by hand: look up its row by key, then update it if found
                // or insert a new one otherwise.
                var id = await _db.ScalarAsync<Guid?>(
                    "SELECT id FROM school_modules WHERE module = @k", new { k = key });

                if (id is not null)
                    await _db.ExecuteAsync("UPDATE school_modules SET enabled = @v, updated_by = @u, updated_at = now() WHERE id = @id",
                        new { v = value, u = _db.UserId, id = id.Value });
                else
                {
                    // New rows get a version-7 Guid, which is time-ordered. The id variable is
                    // reused so the outbox call below has an id on both branches.
                    id = Guid.CreateVersion7();
                    await _db.ExecuteAsync(
                        "INSERT INTO school_modules (id, tenant_id, module, enabled, updated_by, created_at, updated_at) "
                        + "VALUES (@id, eb_current_tenant(), @k, @v, @u, now(), now())",
                        new { id, k = key, v = value, u = _db.UserId });
                }

                // One outbox entry is queued per written row, whether that row was updated or
                // inserted.
                await new Outbox(_db).UpsertAsync("school_modules", id.Value);
            }

            // The audit record holds the whole change map, including modules switched only because
            // of a dependency, against the tenant, with no before state.
            await new Audit(_db).RecordAsync("settings.modules", "tenant", _db.Tenant, before: null, after: new { change });
        });

        // The state is read again after the transaction, so the caller sees every module,
        // including those changed through dependencies.
        return await StateAsync();
    }
}
