using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using _A = DraraRix.Core.Access.Authorizer;
using _SD = DraraRix.Core.Academics.SchoolDates;
using _Aud = DraraRix.Core.Audit;
using _CS = DraraRix.Core.Data.CampusSession;
using _Sm = DraraRix.Core.Settings.SchoolModules;

namespace DraraRix.Core.Staff;

/// <summary>
/// A fingerprint machine: the machine pushes punches; we never post back. Deliberately light: we keep the
/// punch log per PIN, take one PIN per person, and clock the person in from their punches. The person
/// (and payroll) then see these punches next to every day.
/// </summary>
public sealed class Biometric(_CS db)
{
    private _A Auth { get; } = new(db);

    /// <summary>The machines this campus has registered, with today’s punch counts — for the management card.</summary>
    public async Task<IReadOnlyList<Device>> DevicesAsync()
    {
        await Auth.RequireAsync("staff.attendance");
        // Two plain queries: today's punches per machine, then the machines themselves.
        // "Today" is the school date, not the database's.
        var today = _SD.P(Clock.Today());
        var counts = (await db.QueryAsync<(Guid? device_id, long n)>(
                "SELECT device_id, count(*) AS n FROM biometric_punches WHERE campus_id = @c AND punched_at::date = @d::date GROUP BY device_id",
                new { c = db.Campus, d = today }))
            .Where(r => r.device_id != null).ToDictionary(r => r.device_id!.Value, r => (int)r.n);
        var devices = (await db.QueryAsync<Device>(
                "SELECT id, serial_no, name, enabled, last_seen_at, last_ip, created_at FROM biometric_devices WHERE campus_id = @c ORDER BY name",
                new { c = db.Campus })).ToList();
        foreach (var d in devices)
        {
            d.today = counts.GetValueOrDefault(d.id);
            // last_seen_at is read back without a kind; it is written from Clock.UtcNow, so it is
            // treated as UTC here.
            d.online = d.last_seen_at is { } seen && DateTime.SpecifyKind(seen, DateTimeKind.Utc) > Clock.UtcNow.UtcDateTime.AddMinutes(-10);   // seen within the last ten minutes
        }
        return devices;
    }

    public async Task RegisterAsync(string serial, string name)
    {
        await Auth.RequireAsync("settings.manage");
        var sn = (serial ?? "").Trim().ToUpperInvariant();
        var n = (name ?? "").Trim();
        // The serial is trimmed and upper-cased before checking, so " ab12cd " is stored as
        // "AB12CD": 4 to 40 letters or digits.
        if (!Regex.IsMatch(sn, @"^[A-Z0-9]{4,40}$") || n == "")
            throw new DomainError("invalid", "Give the machine’s serial number (on the label or in Menu → System info) and a name like “Main gate”.", 422);
        // The lookup goes through the same function the machines use, so a serial registered on
        // any campus is refused.
        if (await FindAsync(db, sn) is not null) throw new DomainError("invalid", "That machine is already registered.", 422);
        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync("INSERT INTO biometric_devices (id, tenant_id, campus_id, serial_no, name, enabled, created_at, updated_at) VALUES (@id, @t, @c, @sn, @n, true, now(), now())",
                new { id = Guid.CreateVersion7(), t = db.Tenant, c = db.Campus, sn, n = n.Length > 60 ? n[..60] : n });
            await new _Aud(db).RecordAsync("biometric.registered", "campus", db.Campus, null, new { serial = sn });
        });
    }

    public async Task SetEnabledAsync(Guid id, bool on)
    {
        await Auth.RequireAsync("settings.manage");
        // Zero rows means the id does not exist on this campus, which is reported as not found.
        if (await db.InTransactionAsync(() => db.ExecuteAsync("UPDATE biometric_devices SET enabled = @on, updated_at = now() WHERE campus_id = @c AND id = @id", new { on, c = db.Campus, id }), IsolationLevel.ReadCommitted) == 0)
            throw new DomainError("not_found", "Machine not found.", 404);
    }

    /// <summary>Punches from PINs nobody owns — the thing to check against the register.</summary>
    public async Task<IReadOnlyList<UnknownPin>> UnknownPinsAsync(int days = 14)
    {
        await Auth.RequireAsync("staff.attendance");
        return (await db.QueryAsync<UnknownPin>(
            "SELECT pin, count(*)::int AS n, max(punched_at) AS last FROM biometric_punches WHERE campus_id = @c AND result = 'unknown_pin' AND punched_at >= @since::date\nGROUP BY pin ORDER BY max(punched_at) DESC",
            new { c = db.Campus, since = Academics.SchoolDates.P(Clock.Today().AddDays(-days)) })).ToList();
    }

    public async Task<IReadOnlyList<PunchRow>> RecentAsync(int limit = 30)
    {
        await Auth.RequireAsync("staff.attendance");
        return (await db.QueryAsync<PunchRow>(
            "SELECT p.pin, p.punched_at, p.result, p.source, s.full_name, d.name AS device FROM biometric_punches p\nLEFT JOIN staff s ON s.id = p.staff_id LEFT JOIN biometric_devices d ON d.id = p.device_id\nWHERE p.campus_id = @c ORDER BY p.punched_at DESC LIMIT @n",
            new { c = db.Campus, n = limit })).ToList();
    }

    // ---- the machine side (not called from the browser)
    /// <summary>The machine this serial number belongs to (the caller is not logged in as anyone).</summary>
    public record Machine(Guid id, Guid tenant_id, Guid campus_id, bool enabled);

    public static async Task<Machine?> FindAsync(_CS db, string serial) =>
        // Looked up through a database function by serial number: the caller does not know the tenant yet.
        await db.FirstOrDefaultAsync<Machine>("SELECT id, tenant_id, campus_id, enabled FROM eb_biometric_device(@s)", new { s = (serial ?? "").Trim().ToUpperInvariant() });

    /// <summary>What a machine sends: one punch per line, its columns separated by tabs.</summary>
    public static async Task<int> ReceiveAsync(_CS db, Machine machine, string body, string? ip)
    {
        // The machine has no signed-in person, so the context is set from the machine's own tenant
        // and campus before any query runs.
        await db.SetContextAsync(machine.tenant_id, machine.campus_id);          // tenant + campus only; the machine has no person
        // Returning 0 before last_seen_at is written means a switched-off campus also shows its
        // machines as offline.
        if (!await new _Sm(db).OnAsync("biometric")) return 0;                    // the office switched the module off: nothing is read in
        await db.ExecuteAsync("UPDATE biometric_devices SET last_seen_at = @now, last_ip = @ip, updated_at = now() WHERE id = @id", new { now = Clock.UtcNow, ip, id = machine.id });
        var punches = new List<(string pin, DateTime at)>();
        foreach (var line in Regex.Split(body.Trim(), @"\r?\n"))
        {
            // Lines that do not parse are dropped silently. Only the first two columns are read,
            // so extra fields from the machine are ignored.
            var cols = Regex.Split(line.Trim(), @"\t+");                          // PIN <TAB> yyyy-MM-dd HH:mm:ss <TAB> ... — we want the first two
            // Seconds are optional, so "2026-11-24 07:52" is read as 07:52:00.
            if (cols.Length >= 2 && Regex.IsMatch(cols[0], @"^\d{1,20}$") && Regex.IsMatch(cols[1], @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}(:\d{2})?$")
                                 && DateTime.TryParse(cols[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
                punches.Add((cols[0], when));
        }
        return await new Biometric(db).StoreAsync(punches, machine.id, "device");
    }

    /// <summary>
    /// Punches copied off a machine and sent to the office — the fallback for a machine that was never
    /// networked, or a firmware that will not do the push. One line per punch: the machine’s ID and the date and
    /// time, separated by a comma, tab or semicolon. A PIN that isn’t enrolled is kept against nobody; one that
    /// is given to a person later is linked to that person then.
    /// </summary>
    public sealed record Imported(int taken, int lines);

    public async Task<Imported> ImportFileAsync(string contents)
    {
        await Auth.RequireAsync("staff.attendance");
        if (!await new _Sm(db).OnAsync("biometric")) throw new DomainError("module.off", "The Biometric machines module is switched off for this school.", 403);
        var punches = new List<(string pin, DateTime at)>();
        var lines = 0;
        foreach (var raw in Regex.Split((contents ?? "").Trim(), @"\r?\n"))
        {
            // The byte-order mark is stripped both as the character and as its three characters
            // read as Latin-1.
            var line = raw.Trim(' ', '\t', '\uFEFF', 'ï', '»', '¿');          // a BOM comes through a form sometimes
            if (line == "") continue;
            // Only non-blank lines are counted, so the total matches what a person sees in the
            // file, including lines that were rejected.
            lines++;
            var cols = Regex.Split(line, @"[\t,;]+");
            if (cols.Length >= 2 && Regex.IsMatch(cols[0].Trim(), @"^\d{1,20}$")
                && DateTime.TryParse(cols[1].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var when))
                punches.Add((cols[0].Trim(), new DateTime(when.Year, when.Month, when.Day, when.Hour, when.Minute, when.Second)));
        }
        // A file with no usable line is refused rather than reported as zero taken.
        if (punches.Count == 0) throw new DomainError("invalid", "No punches found. Each line should have the machine ID and the date and time, e.g. “12, 2026-11-24 07:52:10”.", 422);
        // A copied file carries no device and says where it came from.
        return new Imported(await StoreAsync(punches, null, "file"), lines);
    }

    /// <summary>
    /// A person has just been given this PIN: pull the earlier, unlinked punches and clock
    /// them in. Returns how many moved.
    /// </summary>
    public async Task<int> RelinkAsync(Guid staffId, string pin)
    {
        // The days are read before the update, because once staff_id is set the "staff_id IS NULL"
        // filter no longer finds them.
        var days = (await db.QueryAsync<DateOnly>("SELECT DISTINCT punched_at::date FROM biometric_punches WHERE campus_id = @c AND pin = @p AND staff_id IS NULL", new { c = db.Campus, p = pin })).ToList();
        // Only unlinked punches move, so punches already owned by another person keep their owner.
        var moved = await db.ExecuteAsync("UPDATE biometric_punches SET staff_id = @s, result = 'applied' WHERE campus_id = @c AND pin = @p AND staff_id IS NULL", new { s = staffId, c = db.Campus, p = pin });
        foreach (var d in days)
            await ApplyDayAsync(staffId, d);
        return moved;
    }

    private async Task<int> StoreAsync(IReadOnlyList<(string pin, DateTime at)> punches, Guid? deviceId, string source)
    {
        // Idempotent: a machine that retries a POST must not count twice — a punch already stored is skipped.
        var staff = await db.QueryAsync<(string pin, Guid id)>("SELECT biometric_pin, id FROM staff WHERE campus_id = @c AND biometric_pin IS NOT NULL", new { c = db.Campus });
        // ToDictionary throws on a repeated key, so two staff on this campus sharing one
        // biometric_pin make every store fail.
        var byPin = staff.ToDictionary(r => r.pin, r => r.id);
        return await db.InTransactionAsync(async () =>
        {
            var taken = 0;
            var days = new List<(Guid staffId, DateOnly day)>();
            foreach (var (pin, at) in punches)
            {
                // A PIN with no owner is still stored, with a null staff_id and result
                // "unknown_pin", so a later RelinkAsync can claim it.
                byPin.TryGetValue(pin, out var sid); Guid? found = byPin.ContainsKey(pin) ? sid : null;
                var n = await db.ExecuteAsync(
                    "INSERT INTO biometric_punches (id, tenant_id, campus_id, device_id, pin, punched_at, staff_id, source, result, created_at)\nVALUES (@id, @t, @c, @dev, @pin, @at, @sid, @src, @res, now()) ON CONFLICT DO NOTHING",
                    new { id = Guid.CreateVersion7(), t = db.Tenant, c = db.Campus, dev = deviceId, pin, at = DateTime.SpecifyKind(at, DateTimeKind.Unspecified), sid = found, src = source,
                          res = found is null ? "unknown_pin" : "applied" });
                taken += n;
                // Only punches actually inserted mark a day for recalculation, so a retried POST
                // whose rows all conflict recalculates nothing. Each (person, day) pair is applied
                // once, after every punch in the batch is stored.
                if (n > 0 && found is { } s && !days.Contains((s, DateOnly.FromDateTime(at)))) days.Add((s, DateOnly.FromDateTime(at)));
            }
            foreach (var (staffId, day) in days) await ApplyDayAsync(staffId, day);
            return taken;
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Clock a person in/out for a day from their punches: earliest = arrival (late when past the cut-off),
    /// latest (when there are two+) = departure. An office absence, a day already carried into a saved payroll,
    /// or a day when the school is closed is never overwritten.
    /// </summary>
    private async Task ApplyDayAsync(Guid staffId, DateOnly day)
    {
        var att = new StaffAttendance(db);
        // The skip reason is written onto every punch of that person's day, replacing "applied",
        // so the log shows why the day was left alone.
        if (await att.OffDayAsync(day) is not null) { await Note("off_day"); return; }                                  // a holiday or a campus closure: nobody is "late"
        // A payroll run for the day's month that is past draft locks the day; the month is passed
        // as its first day, e.g. 2026-11-24 checks month 2026-11-01.
        if (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM payroll_runs WHERE campus_id = @c AND month = @m::date AND status <> 'draft')", new { c = db.Campus, m = Academics.SchoolDates.P(new DateOnly(day.Year, day.Month, 1)) })) { await Note("locked"); return; }
        var times = (await db.QueryAsync<string>("SELECT to_char(punched_at, 'HH24:MI') FROM biometric_punches WHERE staff_id = @s AND punched_at::date = @d::date ORDER BY punched_at",
            new { s = staffId, d = Academics.SchoolDates.P(day) })).ToList();      // HH:MM-strings, compared with the HH:MM cut-off
        if (times.Count == 0) return;
        var cin = times[0];
        // A departure needs a second punch strictly later than the first to the minute. Two
        // punches at "07:52" and "07:52" give no departure, and a single punch leaves it null.
        var cout = times.Count > 1 && string.CompareOrdinal(times[^1], cin) > 0 ? times[^1] : null;
        var lateAfter = (await att.PolicyAsync()).LateAfter;                                                            // the attendance policy sets the cut-off
        var row = await db.FirstOrDefaultAsync<StaffAttendance.MarkRow>(
            "SELECT id, staff_id, date, status, to_char(check_in, 'HH24:MI') AS check_in, to_char(check_out, 'HH24:MI') AS check_out, source, note, marked_by, leave_request_id\nFROM staff_attendance WHERE staff_id = @s AND date = @d::date FOR UPDATE", new { s = staffId, d = Academics.SchoolDates.P(day) });     // lock: the office may be marking this same person, and our read-then-decide below must see their final say
        if (row is null)
        {
            await db.ExecuteAsync(
                "INSERT INTO staff_attendance (id, tenant_id, campus_id, staff_id, date, status, check_in, check_out, source, created_at, updated_at)\nVALUES (@id, @t, @c, @s, @d::date, @st, @i::time, @o::time, 'device', now(), now())",
                new { id = Guid.CreateVersion7(), t = db.Tenant, c = db.Campus, s = staffId, d = Academics.SchoolDates.P(day), st = string.CompareOrdinal(cin, lateAfter) > 0 ? "late" : "present", i = cin, o = cout });
            return;
        }
        // The office is the source of record: an absence it marked stays an absence.
        var isAbsence = row.status is "absent" or "leave" or "unpaid_leave";   // the clocking-in log never turns a recorded absence into "arrived late"
        // Only an absence the office marked is protected. A device row, or an office row that is
        // not an absence, still has its times widened below.
        if (row.source == "office" && isAbsence) { await Note("office_mark"); return; }
        // Earliest arrival, latest departure across the stored mark and the punches.
        // A device mark also gets its status recomputed; an office mark keeps its status.
        var ci = row.check_in;
        var co = row.check_out;
        var earliest = ci is not null && string.CompareOrdinal(ci, cin) < 0 ? ci : cin;
        // Times are zero-padded "HH:MM", so ordinal comparison is chronological. Null compares as
        // "", so any real time wins: stored "16:40" against punched "17:05" keeps "17:05"; with
        // neither set, latest is "" and is stored as no departure.
        var latest = string.CompareOrdinal(co ?? "", cout ?? "") < 0 ? cout : (co ?? "");
        var outStr = latest == "" ? null : latest;
        // A device row gets its status recomputed from the widened arrival. An office row keeps
        // the status the office chose and only has its times merged.
        if (row.source != "office") await db.ExecuteAsync("UPDATE staff_attendance SET check_in = @i::time, check_out = @o::time, status = @st, source = 'device', updated_at = now() WHERE id = @id", new { id = row.id, i = earliest, o = outStr, st = string.CompareOrdinal(earliest, lateAfter) > 0 ? "late" : "present" });
        else await db.ExecuteAsync("UPDATE staff_attendance SET check_in = @i::time, check_out = @o::time, updated_at = now() WHERE id = @id", new { id = row.id, i = earliest, o = outStr });

        Task Note(string result) => db.ExecuteAsync(
            "UPDATE biometric_punches SET result = @r WHERE staff_id = @s AND punched_at::date = @d::date", new { r = result, s = staffId, d = _SD.P(day) });
    }

    // ---- row types for the queries above
    public sealed class Device { public Guid id { get; set; } public string serial_no { get; set; } = ""; public string name { get; set; } = ""; public bool enabled { get; set; } public DateTime? last_seen_at { get; set; } public string? last_ip { get; set; } public DateTime? created_at { get; set; } public int today { get; set; } public bool online { get; set; } }
    public sealed class UnknownPin { public string pin { get; set; } = ""; public int n { get; set; } public DateTime last { get; set; } }
    public sealed class PunchRow { public string pin { get; set; } = ""; public DateTime punched_at { get; set; } public string result { get; set; } = ""; public string source { get; set; } = ""; public string? full_name { get; set; } public string? device { get; set; } }
}
