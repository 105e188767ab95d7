/*
 * Maps the staff desk's HTTP routes onto an API group and the device protocol routes onto the
 * application itself. Each handler opens a database connection from the request context, builds
 * the domain service it needs (Payroll, StaffAttendance, StaffLeave, Biometric, StaffDocuments),
 * calls it once or a few times in sequence, and wraps the result with DomainJson.Data. Every
 * confirmation message comes from MonthlyFeesEndpoints.Msg and is unpacked into message, template
 * and args fields, so clients can show the text or render the template themselves. Request bodies
 * arrive as loose records of strings and nullables, and the parsing of days and months is shared
 * through the helpers at the top.
 */
using System.Text.RegularExpressions;
using Npgsql;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using DraraRix.Core.Staff;
using DraraRix.Core.Academics;

namespace DraraRix.Server.Api;

/// <summary>
/// The staff desk: people, their cash advances, their attendance and leave, and the fingerprint
/// machines that send in their punches.
/// </summary>
public static class StaffEndpoints
{
    /// <summary>A day from the request, or today when it does not parse.</summary>
    internal static DateOnly Day(string? s) =>
        SchoolDates.TryParse(s) ?? Clock.Today();

    /// <summary>
    /// Accepts only a four-digit year, a dash and a two-digit month, and appends "-01" to parse the
    /// first of that month exactly. A month of 13 matches the pattern but fails the exact parse,
    /// so, like null or any other shape, it falls back to the first of the current month.
    /// </summary>
    internal static DateOnly MonthOf(string? s) =>
        s != null && Regex.IsMatch(s, @"^\d{4}-\d{2}$")
        && DateOnly.TryParseExact(s + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var m)
            ? m
            : new DateOnly(Clock.Today().Year, Clock.Today().Month, 1);

    /// <summary>
    /// Projects a staff row into the camel-cased shape the client reads; the two "me" routes use it
    /// so both present the person the same way.
    /// </summary>
    internal static object Who(Payroll.StaffRow s) =>
        new { s.id, employeeNo = s.employee_no, name = s.full_name, nameUrdu = s.full_name_ur,
              designation = s.designation, department = s.department };

    // ============================================================================================

    public sealed record LineRequest(string? Name, string? Amount);

    /// <summary>
    /// A null Id makes the handler reply 201 Created, and an Id makes it reply 200. Salary and line
    /// amounts stay as text here and are handed to Payroll.StaffInput unparsed.
    /// </summary>
    public sealed record StaffRequest(
        Guid? Id, string? FullName, string? FullNameUr, string? FatherName, string? Cnic,
        string? Phone, string? Designation, string? Department, string? JoinedOn,
        string? BankName, string? AccountNo, string? BasicSalary,
        List<LineRequest>? Allowances, List<LineRequest>? Deductions,
        Guid? UserId, bool? DeductTax, bool? PfMember, string? Ntn, string? BiometricPin);

    /// <summary>
    /// On goes through Day, so an absent body, a missing value or an unparseable value all mean
    /// today.
    /// </summary>
    public sealed record LeftRequest(string? On);

    /// <summary>
    /// Amount is passed on with the null-forgiving operator; Monthly and Note may be null.
    /// </summary>
    public sealed record AdvanceRequest(string? Amount, string? Monthly, string? Note);

    /// <summary>
    /// An empty or null Status marks a cell the client did not touch, and the save loop skips it.
    /// </summary>
    public sealed record MarkRequest(string? Status, string? CheckIn, string? CheckOut, string? Note);

    /// <summary>
    /// Keys are staff ids as text; one key that is not a Guid rejects the whole save with a 404.
    /// </summary>
    public sealed record MarksRequest(string? Date, Dictionary<string, MarkRequest> Marks);

    public sealed record DateRequest(string? Date);

    /// <summary>
    /// Every field is optional and reaches SavePolicyAsync exactly as sent.
    /// </summary>
    public sealed record PolicyRequest(string? StartsAt, int? GraceMinutes, int? LatesPerDay, int? PaidLeaveDays);

    /// <summary>
    /// Without StaffId the caller's own staff record is used, and a missing Kind becomes "leave".
    /// </summary>
    public sealed record LeaveRequest(Guid? StaffId, string? From, string? To, string? Kind, string? Reason);

    /// <summary>
    /// Only an Action of exactly "approve" approves; any other value, null included, rejects.
    /// </summary>
    public sealed record DecideRequest(string? Action, string? Note);

    /// <summary>
    /// SerialNo is matched later against the SN query value that a machine sends.
    /// </summary>
    public sealed record DeviceRequest(string? SerialNo, string? Name);

    /// <summary>
    /// A null Enabled is treated the same as false.
    /// </summary>
    public sealed record ToggleRequest(bool? Enabled);

    /// <summary>
    /// The JSON way to send punch text when no file is uploaded as a form.
    /// </summary>
    public sealed record ImportRequest(string? Content);

    // ============================================================================================

    public static void Map(RouteGroupBuilder api, WebApplication app)
    {
        // The empty prefix keeps these routes at the group's own paths, and every route mapped on
        // this builder runs through the DeviceAuth filter built with "staff_device". The iclock
        // routes further down are mapped on app instead, so they do not pass through it.
        var staff = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // WHO'S WHO --------------------------------------------------------------------------------

        staff.MapGet("staff", async (bool? left, HttpContext http, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var payroll = new Payroll(db);
            var auth = new Authorizer(db);
            var search = ListQuery.Search(http.Request);
            // Only a literal true shows people who have left; a null or false flag lists current
            // staff. Search and paging come from the query string.
            var page = await payroll.StaffPageAsync(search, left == true, ListQuery.PageRequest(http.Request));
            // The two permission checks are returned as flags so the client can hide buttons; they
            // do not gate this read.
            var canManage = await auth.CanAsync("staff.manage");
            var canPayroll = await auth.CanAsync("payroll.run");
            // The sign-ins list is awaited inside the initializer, after the page and permission
            // queries, on the same connection.
            return DomainJson.Data(new
            {
                list = page.List,
                payroll = page.Payroll,
                active = page.Active,
                advancesOwed = page.AdvancesOwed,
                left = left == true,
                canManage,
                canPayroll,
                signIns = await payroll.SignInsAsync(),
            });
        });

        staff.MapPost("staff", async (StaffRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();

            // The null-forgiving operators change nothing at run time, so a missing name,
            // designation or salary reaches SaveStaffAsync as null. Null allowance or deduction
            // lists stay null rather than becoming empty lists.
            Guid id = await new Payroll(db).SaveStaffAsync(req.Id, new Payroll.StaffInput(
                req.FullName!, req.Designation!, req.BasicSalary!,
                req.FullNameUr, req.FatherName, req.Cnic, req.Phone, req.Department,
                req.JoinedOn, req.BankName, req.AccountNo,
                req.Allowances?.Select(a => new LineInput(a.Name, a.Amount)).ToList(),
                req.Deductions?.Select(a => new LineInput(a.Name, a.Amount)).ToList(),
                req.UserId, req.DeductTax, req.PfMember,
                req.Ntn, req.BiometricPin));

            var note = MonthlyFeesEndpoints.Msg("Staff record saved.");
            // The returned id lets a client that created a record go on to edit it.
            return DomainJson.Data(new { id, message = note.message, template = note.template, args = note.args },
                req.Id is null ? StatusCodes.Status201Created : StatusCodes.Status200OK);
        });

        staff.MapPost("staff/{id:guid}/left", async (Guid id, LeftRequest? req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // The leaving date defaults to today when the body or its date is absent.
            await new Payroll(db).StaffLeftAsync(id, Day(req?.On));
            var note = MonthlyFeesEndpoints.Msg("Marked as left. Their last payroll is pro-rated to the leaving date.");
            return DomainJson.Data(new { id, message = note.message, template = note.template, args = note.args });
        });

        // A cash advance, mid-month ---------------------------------------------------------------

        staff.MapPost("staff/{id:guid}/advance", async (Guid id, AdvanceRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // Only Amount is marked non-null; Monthly and Note go through as given, possibly null.
            await new Payroll(db).GiveAdvanceAsync(id, req.Amount!, req.Monthly, req.Note);
            var note = MonthlyFeesEndpoints.Msg(
                "Advance recorded. It is recovered from the next payrolls, a fixed amount each month.");
            return DomainJson.Data(new { id, message = note.message, template = note.template, args = note.args },
                StatusCodes.Status201Created);
        });

        // ATTENDANCE -------------------------------------------------------------------------------

        staff.MapGet("staff/attendance", async (string? date, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // A missing or bad date shows today's sheet.
            var page = await new StaffAttendance(db).DayAsync(Day(date));
            // canEdit is tied to the settings.manage permission, not to a staff permission.
            return DomainJson.Data(new
            {
                date = page.date, staff = page.staff, off = page.off, locked = page.locked,
                policy = page.policy, counts = page.counts,
                canEdit = await new Authorizer(db).CanAsync("settings.manage"),
                statuses = StaffAttendance.Statuses,
            });
        });

        // Saving is all-or-nothing: one id that is not a staff member refuses the whole request.
        staff.MapPost("staff/attendance", async (MarksRequest req, RequestContext rc) =>
        {
            // All keys are checked before the database is opened, so a bad key costs no connection
            // and nothing is written.
            var day = Day(req.Date);
            var entries = new Dictionary<Guid, StaffAttendance.Mark>();
            foreach (var (key, value) in req.Marks ?? new())
            {
                // Skipping empty cells comes before the Guid check, so an unparseable key with an
                // empty status does not refuse the request.
                if (string.IsNullOrEmpty(value.Status)) continue;  // empty cell, untouched
                if (!Guid.TryParse(key, out var id))
                {
                    throw new DomainError("not_found", "That person is not on staff on this day.", 404);
                }
                // The indexer, rather than Add, keeps one mark per id; Guid.TryParse ignores case,
                // so two keys differing only in case collapse to one entry instead of throwing.
                entries[id] = new StaffAttendance.Mark(value.Status!, value.CheckIn, value.CheckOut, value.Note);
            }
            await using var db = await rc.DbAsync();
            // The "office" tag is passed with every mark saved through this route.
            int changed = await new StaffAttendance(db).MarkAsync(day, entries, "office");
            // The day prints in invariant culture as day and short month, for example the fifth of
            // March as "5 Mar", so the text does not follow the server's locale.
            var note = changed > 0
                ? MonthlyFeesEndpoints.Msg("Attendance saved for :date (:n changed).",
                    ("date", day.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture)), ("n", changed))
                : MonthlyFeesEndpoints.Msg("Nothing changed.");
            return DomainJson.Data(new { changed, message = note.message, template = note.template, args = note.args });
        });

        staff.MapPost("staff/attendance/rest-present", async (DateRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // req may be null, so an empty body marks the rest present for today; n is the count
            // MarkRestPresentAsync reports.
            int n = await new StaffAttendance(db).MarkRestPresentAsync(Day(req?.Date));
            var note = n > 0
                ? MonthlyFeesEndpoints.Msg(":n marked present.", ("n", n))
                : MonthlyFeesEndpoints.Msg("Everyone is already marked.");
            return DomainJson.Data(new { changed = n, message = note.message, template = note.template, args = note.args });
        });

        staff.MapGet("staff/attendance/month", async (string? month, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // The month parameter goes through MonthOf, so a missing or malformed value shows the
            // current month.
            var page = await new StaffAttendance(db).MonthAsync(MonthOf(month));
            // days is worked out here from the first of the month, for example 29 for February in
            // a leap year, so the client can size the grid.
            return DomainJson.Data(new
            {
                month = page.month, days = DateTime.DaysInMonth(page.month.Year, page.month.Month),
                off = page.off, grid = page.grid, summary = page.summary, policy = page.policy,
                locked = page.locked, staff = page.staff, codes = StaffAttendance.Codes,
            });
        });

        // The month's register, frozen as a document and returned ready to print.
        staff.MapPost("staff/attendance/month/print", async (string? month, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // A POST because it stores a new document each time; the handler then reloads it by id
            // through the exams document loader.
            var frozen = await new StaffDocuments(db).AttendanceRegisterAsync(MonthOf(month));
            var documents = await ExamsEndpoints.DocumentsAsync(db, [frozen.Id]);
            // Exactly one id is passed, so the first entry is the one just frozen.
            return DomainJson.Data(documents[0]);
        });

        staff.MapPost("staff/attendance/policy", async (PolicyRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // Nothing in this handler changes a payroll; the message tells the user drafts pick
            // the rules up only when refreshed.
            await new StaffAttendance(db).SavePolicyAsync(
                req.StartsAt, req.GraceMinutes, req.LatesPerDay, req.PaidLeaveDays);
            var note = MonthlyFeesEndpoints.Msg("Staff attendance rules saved. Payroll drafts use them when refreshed.");
            return DomainJson.Data(new { message = note.message, template = note.template, args = note.args });
        });

        // ME ---------------------------------------------------------------------------------------

        staff.MapGet("me/attendance", async (RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var today = await new StaffAttendance(db).MyTodayAsync();
            // When MyTodayAsync returns nothing the reply's data is null rather than an error.
            return DomainJson.Data(today is null ? null : new { staff = Who(today.staff), mark = today.mark, off = today.off });
        });

        staff.MapPost("me/check", async (RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var day = await new StaffAttendance(db).SelfCheckAsync();
            // An action other than "in" is worded as a check-out; the late wording appears only
            // when the status is exactly "late".
            var note = day.action == "in"
                ? MonthlyFeesEndpoints.Msg(day.status == "late" ? "Checked in at :time (late)." : "Checked in at :time.",
                    ("time", day.time))
                : MonthlyFeesEndpoints.Msg("Checked out at :time. Have a good evening.", ("time", day.time));
            return DomainJson.Data(new { action = day.action, time = day.time, status = day.status,
                message = note.message, template = note.template, args = note.args });
        });

        // A staff member's own balance, for the "how much leave do I have" question.

        staff.MapGet("me/leave", async (RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var leave = new StaffLeave(db);
            var me = await leave.MeAsync();
            // When MeAsync finds nobody, staff and balance are null and requests is an empty
            // array, and the balance and request queries are skipped.
            return DomainJson.Data(new
            {
                staff = me is null ? null : Who(me),
                balance = me is null ? null : await leave.BalanceAsync(me.id),
                requests = me is null ? Array.Empty<StaffLeave.MineRow>() : await leave.MineAsync(me.id),
                kinds = StaffLeave.Kinds,
            });
        });

        staff.MapPost("me/leave", async (LeaveRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var leave = new StaffLeave(db);
            // An explicit StaffId wins over the caller's own record; with neither, an empty Guid
            // is passed on to ApplyAsync.
            var who = req.StaffId ?? (await leave.MeAsync())?.id ?? Guid.Empty;
            var result = await leave.ApplyAsync(who, req.From, req.To, req.Kind ?? "leave", req.Reason);
            var note = MonthlyFeesEndpoints.Msg("Leave request sent. You will see the decision here.");
            return DomainJson.Data(new { request = result, message = note.message, template = note.template,
                args = note.args }, StatusCodes.Status201Created);
        });

        // The approver's inbox.

        staff.MapGet("staff/leave", async (HttpContext http, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // Search and paging apply to the inbox table only.
            var page = await new StaffLeave(db).InboxAsync(
                ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            // The staff picker needs the whole roster, not just the page; the table does not.
            var picker = await db.QueryAsync<(Guid id, string full_name, string? designation)>(
              "SELECT id, full_name, designation FROM staff WHERE campus_id = @c AND status = 'active' "
              + "ORDER BY full_name", new { c = db.Campus });
            return DomainJson.Data(new
            {
                pending = page.pending, list = page.list, kinds = StaffLeave.Kinds,
                picker = picker.Select(s => new { id = s.id, name = s.full_name, designation = s.designation }).ToList(),
            });
        });

        staff.MapPost("staff/leave/{id:guid}", async (Guid id, DecideRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var leave = new StaffLeave(db);

            // Approval can yield up to three message lines; rejection yields one.
            if (req.Action == "approve")
            {
                var applied = await leave.ApproveAsync(id, req.Note);
                var lines = new List<MonthlyFeesEndpoints.Message>
                {
                    MonthlyFeesEndpoints.Msg("Leave approved: :n day(s) marked in staff attendance.", ("n", applied.marked)),
                };
                // The extra lines appear only when their counts are above zero, so a plain
                // approval reads as a single sentence.
                if (applied.kept > 0) lines.Add(MonthlyFeesEndpoints.Msg(":n day(s) kept as marked (they came in).", ("n", applied.kept)));
                if (applied.over_allowance > 0) lines.Add(MonthlyFeesEndpoints.Msg(":n day(s) are beyond the paid allowance and will be unpaid in payroll.", ("n", applied.over_allowance)));
                // message joins the lines with spaces for simple display, while messages keeps
                // them apart for clients that list them.
                return DomainJson.Data(new { state = "approved", applied.marked, applied.kept,
                    applied.over_allowance, message = string.Join(" ", lines.Select(l => l.message)), messages = lines });
            }

            // Reached for every action that is not "approve".
            await leave.RejectAsync(id, req.Note);
            var note = MonthlyFeesEndpoints.Msg("Leave not approved; the staff member sees your note.");
            // The rejection reply carries the same fields as approval, with zero counts, so the
            // client reads one shape either way.
            return DomainJson.Data(new { state = "rejected", marked = 0, kept = 0, over_allowance = 0, message = note.message, messages = new[]{note} });
        });

        staff.MapPost("staff/leave/{id:guid}/cancel", async (Guid id, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // The handler itself does not check who cancels; it passes only the request id.
            await new StaffLeave(db).CancelAsync(id);
            var note = MonthlyFeesEndpoints.Msg("Leave request withdrawn.");
            return DomainJson.Data(new { id, message = note.message, template = note.template, args = note.args });
        });

        // BIOMETRIC --------------------------------------------------------------------------------

        staff.MapGet("biometric", async (RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var bio = new Biometric(db);
            // The three lists are awaited one after another on the same connection, with the
            // numeric arguments passed as they stand.
            return DomainJson.Data(new
            {
                devices = await bio.DevicesAsync(),
                unknownPins = await bio.UnknownPinsAsync(14),
                recent = await bio.RecentAsync(30),
            });
        });

        staff.MapPost("biometric", async (DeviceRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // SerialNo is passed with the null-forgiving operator; a missing value reaches
            // RegisterAsync as null.
            await new Biometric(db).RegisterAsync(req.SerialNo!, req.Name);
            var note = MonthlyFeesEndpoints.Msg("Machine registered. Point its ADMS / Cloud Server setting at this server.");
            return DomainJson.Data(new { message = note.message, template = note.template, args = note.args },
                StatusCodes.Status201Created);
        });

        staff.MapPost("biometric/{id:guid}", async (Guid id, ToggleRequest req, RequestContext rc) =>
        {
            // Only an explicit true switches a machine on; false or null switches it off.
            bool on = req.Enabled == true;
            await using var db = await rc.DbAsync();
            await new Biometric(db).SetEnabledAsync(id, on);
            var note = MonthlyFeesEndpoints.Msg(on ? "Machine switched on." : "Machine ignored from now on.");
            return DomainJson.Data(new { id, enabled = on, message = note.message, template = note.template, args = note.args });
        });

        staff.MapPost("biometric/import", async (HttpContext http, RequestContext rc) =>
        {
            // A form upload is read from the "file" field only when it is present and under
            // 5,000,000 bytes; a missing or larger file leaves content at this starting value, so
            // the import runs over that instead of the file.
            string? content = "";
            if (http.Request.HasFormContentType)
            {
                var form = await http.Request.ReadFormAsync();
                var file = form.Files.GetFile("file");
                if (file is not null && file.Length < 5_000_000)
                {
                    using var reader = new StreamReader(file.OpenReadStream());
                    content = await reader.ReadToEndAsync();
                }
            }
            else
            {
                // Any non-form body is read as JSON with the domain options; a null body or null
                // Content leaves content null, which the null-forgiving operator below passes
                // straight on.
                var req = await http.Request.ReadFromJsonAsync<ImportRequest>(DomainJson.Options);
                content = req?.Content;
            }

            await using var db = await rc.DbAsync();
            // lines is how many lines were read and taken how many new punches were stored; the
            // difference is skipped lines, including punches already held.
            var r = await new Biometric(db).ImportFileAsync(content!);
            var note = MonthlyFeesEndpoints.Msg(":taken new punches taken from :lines lines (punches already here are skipped).",
                ("taken", r.taken), ("lines", r.lines));
            return DomainJson.Data(new { taken = r.taken, lines = r.lines, message = note.message, template = note.template, args = note.args });
        });

        // THE DEVICES ------------------------------------------------------------------------------
        // The iclock (ADMS) protocol. These are not API calls; the machines speak this protocol, and
        // plain text plus slow cadence is deliberate. No session: a machine cannot hold a cookie.

        foreach (var path in new[] { "/iclock/cdata", "/iclock/cdata.aspx" })
        {
            // Both spellings of the path accept GET and POST, and all are rate limited under the
            // "iclock" policy. Being mapped on app, they sit outside the staff group and its
            // filter.
            app.MapMethods(path, ["GET", "POST"], async (HttpContext http, RequestContext rc) =>
            {
                // A missing SN yields an empty string, which is looked up like any other serial.
                string sn = http.Request.Query["SN"].ToString();
                await using var db = await rc.DbAsync();
                var machine = await Biometric.FindAsync(db, sn);
                // An unknown machine and a disabled one get the same 403, so switching a machine
                // off stops both its handshake and its uploads.
                if (machine is null || !machine.enabled)
                {
                    return Results.Text("Unknown machine", "text/plain", statusCode: 403);
                }

                // The reply is a fixed set of option lines the machine reads as its settings, with
                // the serial echoed in the first line.
                if (HttpMethods.IsGet(http.Request.Method))
                {
                    // The handshake (first thing a machine asks for).
                    return Results.Text(
                        $"GET OPTION FROM: {sn}\n" +
                        "ATTLOGStamp=None\n" +
                        "OPERLOGStamp=9999\n" +
                        "ATTPHOTOStamp=None\n" +
                        "ErrorDelay=60\n" +
                        "Delay=30\n" +
                        "TransTimes=00:00;14:05\n" +
                        "TransInterval=1\n" +
                        "TransFlag=TransData AttLog\n" +
                        "TimeZone=5\n" +
                        "Realtime=1\n" +
                        "Encrypt=None\n", "text/plain");
                }
                // A POST is one table at a time. Only punches are ours; the rest are acknowledged so
                // the machine is not left waiting.
                if (http.Request.Query["table"].ToString().Equals("ATTLOG", StringComparison.OrdinalIgnoreCase))
                {
                    // The whole body is read into memory before ReceiveAsync parses it, and the
                    // caller's address, which may be null, is passed on with the machine row.
                    using var reader = new StreamReader(http.Request.Body);
                    string body = await reader.ReadToEndAsync();
                    int n = await Biometric.ReceiveAsync(db, machine, body, http.Connection.RemoteIpAddress?.ToString());
                    // The count after "OK:" is whatever ReceiveAsync returns for this upload.
                    return Results.Text("OK: " + n, "text/plain");
                }

                // Tables other than ATTLOG, in any letter case, get a plain acknowledgment and
                // their bodies are never read.
                return Results.Text("OK", "text/plain");
            }).RequireRateLimiting("iclock");
        }

        foreach (var path in new[] { "/iclock/getrequest", "/iclock/getrequest.aspx" })
        {
            // This route only confirms the machine is known and enabled; it never hands a command
            // back, replying "OK" or the same 403 as the data route.
            app.MapMethods(path, ["GET", "POST"], async (HttpContext http, RequestContext rc) =>
            {
                await using var db = await rc.DbAsync();
                var machine = await Biometric.FindAsync(db, http.Request.Query["SN"].ToString());
                return machine is not null && machine.enabled
                    ? Results.Text("OK", "text/plain")
                    : Results.Text("Unknown machine", "text/plain", statusCode: 403);
            }).RequireRateLimiting("iclock");
        }
    }
}
