/*
 * Keeps the campus hostel: its rooms, each student's stays in them, and the gate-pass register.
 * Every public instance method first awaits Require, then reads or writes through the
 * CampusSession, taking campus, tenant and user ids from it. Room listings load current stays once
 * and attach them to rooms in memory. Admitting, leaving, saving a room, issuing a pass and
 * closing a pass each write inside a transaction. A stay is current when today lies between
 * starts_on and ends_on, where a null ends_on means open-ended, and a pass's overdue flag is
 * worked out at read time rather than stored.
 */
using Dapper;
using DraraRix.Core.Academics;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using Npgsql;

namespace DraraRix.Core.Services;

/// <summary>
/// Hostel (boarding house): fixed rooms by gender with beds and a boarding fee,
/// one current stay per student, and the gate-pass register — every out-pass
/// has a taker (a linked guardian, or a named adult plus CNIC) and a due-back
/// time, and nothing marks someone back on its own: someone resolves it.
/// </summary>
public sealed class Hostel(CampusSession db)
{
    private const string OpenStay = "h.starts_on <= @today::date AND (h.ends_on IS NULL OR h.ends_on >= @today::date)";

    /// <summary>
    /// Builds a fresh Authorizer on each call and awaits the "hostel.manage" permission check.
    /// </summary>
    private Task Require() => new Authorizer(db).RequireAsync("hostel.manage");

    /// <summary>Rooms with who is in them now.</summary>
    public async Task<IReadOnlyList<RoomRow>> RoomsAsync()
    {
        await Require();
        var today = SchoolDates.P(Clock.Today());
        // One row per current stay. The left joins keep a stay even when the student has no active
        // enrollment, with a null section. out_until is the due-back time of an open pass, and
        // LIMIT 1 takes any one of them if several exist. Rows are grouped by room so each room
        // can find its occupants in memory.
        var stays = (await db.QueryAsync<StayRow>(
            """
            SELECT h.id, h.room_id, h.bed_no, h.monthly_fee, s.id AS student_id, s.full_name, s.admission_no, c.name || ' ' || sec.name AS section,
                   (SELECT o.due_back_at FROM hostel_outpasses o WHERE o.campus_id = h.campus_id AND o.student_id = s.id AND o.back_at IS NULL LIMIT 1) AS out_until
            FROM hostel_stays h JOIN students s ON s.id = h.student_id
            LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active' LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id
            WHERE h.campus_id = @c AND h.starts_on <= @today::date AND (h.ends_on IS NULL OR h.ends_on >= @today::date) ORDER BY h.bed_no
            """, new { c = db.Campus, today })).GroupBy(s => s.room_id)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<StayRow>)g.ToList());
        // Inactive rooms are included. Active rooms sort first, then by gender, block and name.
        var rooms = (await db.QueryAsync<RoomRow>(
            "SELECT id, name, block, gender, beds, monthly_fee, is_active FROM hostel_rooms WHERE campus_id = @c ORDER BY is_active DESC, gender, block, name",
            new { c = db.Campus })).ToList();
        // A room with no current stay gets an empty list, not null, so stays can always be
        // enumerated.
        foreach (var room in rooms) room.stays = stays.GetValueOrDefault(room.id) ?? Array.Empty<StayRow>();
        return rooms;
    }

    /// <summary>Add or change a room. Lowering the beds below who is in it is refused.</summary>
    public sealed record RoomInput(string Name, string Gender, int? Beds, string MonthlyFee, string? Block = null, bool? IsActive = null);

    /// <summary>
    /// A null id creates a room and any other id updates that room. Either way the room's id is
    /// returned.
    /// </summary>
    public async Task<Guid> SaveRoomAsync(Guid? id, RoomInput input)
    {
        await Require();
        // A null name becomes empty, so it fails the check below.
        var name = (input.Name ?? "").Trim();
        int beds = input.Beds ?? 0;
        // A missing Beds value becomes 0 and is refused. The fee must pass Transport.IsAmount.
        if (name == "" || input.Gender is not ("boys" or "girls")
            || beds < 1 || beds > 40 || !Transport.IsAmount(input.MonthlyFee))
            throw new DomainError("invalid", "Give the room a name, boys or girls, its beds (1–40) and the monthly boarding fee.", 422);
        // One parameter object serves every statement in the transaction. The name is cut to 60
        // characters, a blank block is stored as null, IsActive defaults to true, and a new room
        // gets a version-7 Guid.
        var data = new
        {
            name = name.Length > 60 ? name[..60] : name,
            block = string.IsNullOrWhiteSpace(input.Block) ? null : input.Block.Trim(),
            gender = input.Gender,
            beds = (short)beds,
            fee = Money.Of(input.MonthlyFee),
            active = input.IsActive ?? true,
            c = db.Campus,
            t = db.Tenant,
            id = id ?? Guid.CreateVersion7(),
            today = SchoolDates.P(Clock.Today())
        };
        return await db.InTransactionAsync(async () =>
        {
            if (id is { } existing)
            {
                // Compares the highest occupied bed number, not the number of occupants. With only
                // bed 7 taken, shrinking to 6 beds is refused with n = 7. A room with no current
                // stays gives null, read as 0, which always passes.
                var highestBed = (await db.ScalarAsync<int?>(
                    "SELECT max(h.bed_no) FROM hostel_stays h WHERE h.room_id = @id AND h.starts_on <= @today::date AND (h.ends_on IS NULL OR h.ends_on >= @today::date)", data)).GetValueOrDefault();
                if (highestBed > beds)
                    throw DomainError.Of("invalid", "Bed :n is taken; the room needs at least :n beds.", ("n", highestBed));
                // Zero rows changed means the id is not a room of this campus.
                if (await db.ExecuteAsync(
                        "UPDATE hostel_rooms SET name = @name, block = @block, gender = @gender, beds = @beds, monthly_fee = @fee, is_active = @active, updated_at = now()\nWHERE campus_id = @c AND id = @id", data) == 0)
                    throw new DomainError("not_found", "Room not found.", 404);
                return existing;
            }
            // This duplicate-name check runs only on the create path.
            if (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM hostel_rooms WHERE campus_id = @c AND name = @name)", data))
                throw new DomainError("invalid", "A room with that name exists.", 422);
            await db.ExecuteAsync(
                "INSERT INTO hostel_rooms (id, tenant_id, campus_id, name, block, gender, beds, monthly_fee, is_active, created_at, updated_at)\nVALUES (@id, @t, @c, @name, @block, @gender, @beds, @fee, @active, now(), now())", data);
            // Only creation is audited; the update path has already returned.
            await new Audit(db).RecordAsync("hostel.room_created", "hostel_room", data.id);
            return data.id;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Just the room fields AdmitAsync needs to pick and check a bed.
    /// </summary>
    private sealed class Room
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public string gender { get; set; } = "";
        public short beds { get; set; }
        public decimal monthly_fee { get; set; }
    }

    /// <summary>Admit: the student must be active, currently non-boarding, in the room's gender, in a bed nobody holds. Switches the old stay off the day before this one begins.</summary>
    public async Task<Guid> AdmitAsync(Guid studentId, Guid roomId, int? bed = null, DateOnly? from = null, string? fee = null)
    {
        await Require();
        // With no date given, the stay starts today.
        var start = from ?? Clock.Today();
        return await db.InTransactionAsync(async () =>
        {
            // FOR UPDATE locks the room row, so two admissions to the same room take turns before
            // reading which beds are taken. An inactive room reads as not found.
            var room = await db.FirstOrDefaultAsync<Room>(
                "SELECT id, name, gender, beds, monthly_fee FROM hostel_rooms WHERE campus_id = @c AND id = @id AND is_active FOR UPDATE",
                new { c = db.Campus, id = roomId })
                ?? throw new DomainError("not_found", "Room not found.", 404);
            // A nullable tuple, so a missing or inactive student comes back as null and hits the
            // throw.
            var student = await db.FirstOrDefaultAsync<(Guid Id, string FullName, string? Gender)?>(
                "SELECT id, full_name, gender FROM students WHERE campus_id = @c AND id = @id AND status = 'active'",
                new { c = db.Campus, id = studentId })
                ?? throw new DomainError("not_found", "Student not found.", 404);
            // Skipped when the student's gender is empty. "F" must go to a girls' room and any
            // other value to a boys' room. For example, "M" with a "girls" room gives false !=
            // true and is refused.
            if (!string.IsNullOrEmpty(student.Gender) && (student.Gender == "F") != (room.gender == "girls"))
                throw DomainError.Of("invalid", room.gender == "girls" ? ":room is a girls’ room." : ":room is a boys’ room.", ("room", room.name));
            // A bed is taken by any other student's stay in this room that has no end or ends on
            // or after the start date. A stay that ends the day before start leaves its bed free.
            // The student's own stays are left out.
            var taken = (await db.QueryAsync<short>(
                "SELECT bed_no FROM hostel_stays WHERE room_id = @r AND (ends_on IS NULL OR ends_on >= @start::date) AND student_id <> @s", new { r = roomId, s = studentId, start = SchoolDates.P(start) })).Select(b => (int)b).ToHashSet();
            // With no bed asked for, takes the lowest free number from 1 to beds. For beds = 4 and
            // taken {1, 2}, that is 3. Casting to int? lets FirstOrDefault return null when every
            // bed is taken, which raises "full".
            int seat = bed ?? Enumerable.Range(1, room.beds).Cast<int?>().FirstOrDefault(x => !taken.Contains(x!.Value))
                ?? throw DomainError.Of("full", ":room is full (:beds beds).", ("room", room.name), ("beds", room.beds));
            // These two checks matter for a bed the caller chose; an auto-picked bed already
            // passes both.
            if (seat < 1 || seat > room.beds) throw new DomainError("invalid", $"{room.name} has beds 1–{room.beds}.", 422);
            if (taken.Contains(seat)) throw new DomainError("taken", $"Bed {seat} in {room.name} is taken.", 422);
            // An empty fee means the room's own monthly fee is used below.
            if (!string.IsNullOrEmpty(fee) && !Transport.IsAmount(fee)) throw new DomainError("invalid", "The fee is not an amount.", 422);
            // Locks the student's open stay, if there is one, so it can be closed before the new
            // one is added.
            var current = await db.FirstOrDefaultAsync<(Guid Id, DateOnly StartsOn)?>(
                "SELECT id, starts_on FROM hostel_stays WHERE student_id = @s AND ends_on IS NULL FOR UPDATE",
                new { s = studentId });
            if (current is { } old)
            {
                // The new stay must begin after the old one did. The old stay then ends the day
                // before, so a stay begun on day 1 and moved on day 10 ends on day 9.
                if (old.StartsOn >= start) throw new DomainError("invalid", "Choose a date after the current stay began.", 422);
                await db.ExecuteAsync("UPDATE hostel_stays SET ends_on = @e::date, updated_at = now() WHERE id = @id", new { e = SchoolDates.P(start.AddDays(-1)), id = old.Id });
            }
            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                "INSERT INTO hostel_stays (id, tenant_id, campus_id, room_id, student_id, bed_no, monthly_fee, starts_on, created_by, created_at, updated_at)\nVALUES (@id, @t, @c, @r, @s, @b, @fee, @start::date, @u, now(), now())",
                new { id, t = db.Tenant, c = db.Campus, r = roomId, s = studentId, b = (short)seat, fee = !string.IsNullOrEmpty(fee) ? Money.Of(fee) : Money.Of(room.monthly_fee), start = SchoolDates.P(start), u = db.UserId });
            await new Audit(db).RecordAsync("hostel.admitted", "student", studentId, null, new { room = room.name, bed = seat });
            return id;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>The student is leaving: the stay ends on that day (last night inclusive).</summary>
    public async Task LeaveAsync(Guid stayId, DateOnly lastNight)
    {
        await Require();
        await db.InTransactionAsync(async () =>
        {
            // Only an open stay of this campus can be ended; otherwise the caller gets not found.
            var stay = await db.FirstOrDefaultAsync<(Guid Id, Guid StudentId, DateOnly StartsOn)?>(
                "SELECT id, student_id, starts_on FROM hostel_stays WHERE campus_id = @c AND id = @id AND ends_on IS NULL FOR UPDATE",
                new { c = db.Campus, id = stayId }) ?? throw new DomainError("not_found", "No current stay.", 404);
            // A last night equal to the start day is allowed, which is a one-night stay.
            if (lastNight < stay.StartsOn) throw new DomainError("invalid", "The last night cannot be before the stay began.", 422);
            await db.ExecuteAsync("UPDATE hostel_stays SET ends_on = @e::date, updated_at = now() WHERE id = @id", new { e = SchoolDates.P(lastNight), id = stay.Id });
            await new Audit(db).RecordAsync("hostel.left", "student", stay.StudentId, null, new { last_night = SchoolDates.Ymd(lastNight) });
        });
    }

    // ── out-passes ───────────────────────────────────────────────────────────

    public sealed record OutpassInput(Guid? GuardianId = null, string? TakenBy = null, string? TakenByCnic = null, string? Reason = null,
        string? OutAt = null, string? DueBackAt = null);

    /// <summary>A board pass. The taker is a linked guardian, or — for someone else — a named adult plus their CNIC. Out and due-back times are Karachi wall times (null out time = when this is recorded). One open pass per student.</summary>
    public async Task<Guid> OutpassAsync(Guid studentId, OutpassInput input)
    {
        await Require();
        // The student must hold a current stay in this campus today.
        if (!await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM hostel_stays h WHERE h.student_id = @s AND h.campus_id = @c AND h.starts_on <= @today::date AND (h.ends_on IS NULL OR h.ends_on >= @today::date))",
                new { s = studentId, c = db.Campus, today = SchoolDates.P(Clock.Today()) }))
            throw new DomainError("invalid", "This student is not boarding.", 422);
        var takenBy = (input.TakenBy ?? "").Trim();
        // The CNIC is reduced to its digits, so any separators the caller typed don't count toward
        // the 13.
        var cnic = Phones.Digits(input.TakenByCnic);
        Guid? relationOk = input.GuardianId;
        // With a guardian, the link must exist and be unrevoked. The guardian's stored name
        // replaces any TakenBy text, and no CNIC is needed or stored.
        if (relationOk is { } guardian)
        {
            var name = await db.ScalarAsync<string?>(
                "SELECT g.full_name FROM guardians g JOIN guardian_student gs ON gs.guardian_id = g.id WHERE gs.student_id = @s AND g.id = @g AND gs.revoked_at IS NULL LIMIT 1",
                new { s = studentId, g = guardian })
                ?? throw new DomainError("forbidden", "That guardian is not linked to this student.", 403);
            takenBy = name;
        }
        else if (takenBy == "" || cnic.Length != 13)
            throw new DomainError("invalid", "Someone who is not a linked guardian must give their name and CNIC (13 digits).", 422);
        var reason = (input.Reason ?? "").Trim();
        if (reason == "") throw new DomainError("invalid", "Give the reason (weekend at home, wedding, doctor…).", 422);
        var outAt = SchoolDates.KarachiAt(input.OutAt);
        var back = SchoolDates.KarachiAt(input.DueBackAt);
        // Compared as Karachi wall times, before conversion to UTC.
        if (back <= outAt) throw new DomainError("invalid", "The return time must be after leaving.", 422);
        // The id is made before the transaction so it can be returned after it.
        var id = Guid.CreateVersion7();
        // Any unique violation from the insert is reported as the student already being out on a
        // pass.
        try
        {
            await db.InTransactionAsync(async () =>
            {
                await db.ExecuteAsync(
                    "INSERT INTO hostel_outpasses (id, tenant_id, campus_id, student_id, guardian_id, taken_by, taken_by_cnic, reason, out_at, due_back_at, issued_by, created_at, updated_at)\nVALUES (@id, @t, @c, @s, @g, @by, @cnic, @r, @out, @back, @u, now(), now())",
                    new
                    {
                        id, t = db.Tenant, c = db.Campus, s = studentId, g = input.GuardianId,
                        by = takenBy.Length > 120 ? takenBy[..120] : takenBy,
                        cnic = input.GuardianId is null ? Phones.Cnic(cnic) : null,
                        r = reason.Length > 200 ? reason[..200] : reason,
                        @out = Utc(outAt), back = Utc(back), u = db.UserId
                    });
                // The audit shows the due-back wall time with a fixed +05:00 offset.
                await new Audit(db).RecordAsync("hostel.outpass", "student", studentId, null, new { taken_by = takenBy, due_back = new DateTimeOffset(back, TimeSpan.FromHours(5)).ToString("yyyy-MM-ddTHH:mm:sszzz") });
            });
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            throw new DomainError("invalid", "This student is already out on a pass; mark them back first.", 422);
        }
        return id;
    }

    /// <summary>
    /// SpecifyKind marks the value Unspecified, so ConvertTimeToUtc reads it as a Clock.Karachi
    /// wall time whatever Kind it came with. If Clock.Karachi is UTC+5, 18:00 becomes 13:00.
    /// </summary>
    private static DateTime Utc(DateTime karachi) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(karachi, DateTimeKind.Unspecified), Clock.Karachi);

    /// <summary>They are back. Explicit — an over-due pass stays flagged until someone closes it.</summary>
    public async Task BackAsync(Guid outpassId)
    {
        await Require();
        // The back_at IS NULL condition makes this close an open pass only once. A second call, or
        // an id that is unknown or from another campus, changes zero rows and becomes not found.
        var rows = await db.InTransactionAsync(() => db.ExecuteAsync(
            "UPDATE hostel_outpasses SET back_at = @now, received_by = @u, updated_at = now() WHERE campus_id = @c AND id = @id AND back_at IS NULL",
            new { now = Clock.UtcNow.UtcDateTime, u = db.UserId, c = db.Campus, id = outpassId }), System.Data.IsolationLevel.ReadCommitted);
        if (rows == 0) throw new DomainError("not_found", "No open out-pass.", 404);
    }

    /// <summary>
    /// Filled by Dapper from the query columns. overdue is not selected; callers set it after
    /// reading.
    /// </summary>
    public sealed class OutpassRow
    {
        public Guid id { get; set; }
        public Guid student_id { get; set; }
        public Guid? guardian_id { get; set; }
        public string taken_by { get; set; } = "";
        public string? taken_by_cnic { get; set; }
        public string reason { get; set; } = "";
        public DateTime out_at { get; set; }
        public DateTime due_back_at { get; set; }
        public DateTime? back_at { get; set; }
        public bool overdue { get; set; }
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
    }

    /// <summary>The current register: everyone out right now plus those who came back in the last <paramref name="days"/> days; nothing older than that (so the list is bounded).</summary>
    public async Task<IReadOnlyList<OutpassRow>> OutpassesAsync(int days = 14)
    {
        await Require();
        var now = Clock.UtcNow.UtcDateTime;
        // Open passes are kept whatever their age; closed ones are kept when out_at falls within
        // the window. Open passes sort first (false before true), then by the earliest due-back
        // time, with 100 rows at most.
        var rows = (await db.QueryAsync<OutpassRow>(
            """
            SELECT o.id, o.student_id, o.guardian_id, o.taken_by, o.taken_by_cnic, o.reason, o.out_at, o.due_back_at, o.back_at, s.full_name, s.admission_no
            FROM hostel_outpasses o JOIN students s ON s.id = o.student_id
            WHERE o.campus_id = @c AND (o.back_at IS NULL OR o.out_at >= @since)
            ORDER BY o.back_at IS NOT NULL, o.due_back_at LIMIT 100
            """, new { c = db.Campus, since = now.AddDays(-days) })).ToList();
        // Overdue means still open and past due, compared against UTC now to match the UTC times
        // OutpassAsync stores.
        foreach (var r in rows) r.overdue = r.back_at is null && r.due_back_at < now;
        return rows;
    }

    /// <summary>
    /// Filters a room list already loaded by RoomsAsync, with no permission check of its own. Room
    /// name, block and occupant names go as the first match set and admission numbers as the
    /// second, then Paging.Slice cuts out the page.
    /// </summary>
    public static Paged<RoomRow> RoomsPage(IReadOnlyList<RoomRow> rooms, string? q, PageRequest request)
    {
        var search = ListSearch.Parse(q);
        return Paging.Slice(
            rooms.Where(r => search.Matches(Enumerable.Concat(new[] { r.name, r.block }, r.stays.Select(s => s.full_name)), r.stays.Select(s => s.admission_no))),
            request);
    }

    public async Task<Paged<OutpassRow>> OutpassesAsync(string? q, PageRequest request)
    {
        await Require();
        var now = Clock.UtcNow.UtcDateTime;
        var search = ListSearch.Parse(q);
        var p = new DynamicParameters(new { c = db.Campus });
        // Adds the search parameters to p and returns a WHERE fragment. The three column lists are
        // matched by ListSearch's own rules for text, admission numbers and CNICs.
        var where = search.Sql(p, new[] { "s.full_name", "s.full_name_ur", "o.taken_by", "o.reason" }, ["s.admission_no"], ["o.taken_by_cnic"]);
        // Open passes come first, ordered by due-back time. The CASE gives closed passes null
        // there, so they fall through to newest out_at, and the id keeps page boundaries stable.
        var page = await Paging.OffsetAsync<OutpassRow>(
                db,
                """
                o.id, o.student_id, o.guardian_id, o.taken_by, o.taken_by_cnic, o.reason, o.out_at, o.due_back_at, o.back_at, s.full_name, s.admission_no
                """,
                "FROM hostel_outpasses o JOIN students s ON s.id = o.student_id WHERE o.campus_id = @c AND " + where,
                "o.back_at IS NOT NULL, CASE WHEN o.back_at IS NULL THEN o.due_back_at END, o.out_at DESC, o.id",
                p, request);
        // Same overdue rule as the unpaged register.
        foreach (var row in page.Items) row.overdue = row.back_at is null && row.due_back_at < now;
        return page;
    }

    /// <summary>Students who could come to hostel: active, not currently boarding, name/URN search.</summary>
    public async Task<IReadOnlyList<Candidate>> CandidatesAsync(string? term)
    {
        await Require();
        // An empty term gives "%%", which matches every eligible student. The result is capped at
        // 20 rows, ordered by name.
        term = (term ?? "").Trim();
        // Not boarding here means having no open-ended stay. A student whose stay has an end date
        // set, even a future one, still shows as a candidate.
        return (await db.QueryAsync<Candidate>(
            """
            SELECT s.id, s.full_name, s.admission_no, s.gender FROM students s
            WHERE s.campus_id = @c AND s.status = 'active' AND NOT EXISTS (SELECT 1 FROM hostel_stays h WHERE h.student_id = s.id AND h.ends_on IS NULL)
              AND (s.full_name ILIKE @like OR s.admission_no ILIKE @like) ORDER BY s.full_name LIMIT 20
            """, new { c = db.Campus, like = $"%{term}%" })).ToList();
    }

    /// <summary>
    /// gender is returned so the caller can offer a matching room; AdmitAsync enforces the match.
    /// </summary>
    public sealed record Candidate(Guid id, string full_name, string admission_no, string? gender);

    /// <summary>A student's guardians for the out-pass taker picker (linked only).</summary>
    public async Task<IReadOnlyList<GuardianOption>> GuardiansOfAsync(Guid studentId)
    {
        await Require();
        // Uses the same unrevoked-link rule that OutpassAsync checks, so a guardian picked from
        // this list is accepted there.
        return (await db.QueryAsync<GuardianOption>(
            "SELECT g.id, g.full_name, gs.relation FROM guardians g JOIN guardian_student gs ON gs.guardian_id = g.id WHERE gs.student_id = @s AND gs.revoked_at IS NULL",
            new { s = studentId })).ToList();
    }

    public sealed record GuardianOption(Guid id, string full_name, string relation);

    /// <summary>
    /// stays is filled by RoomsAsync from current stays only and is searched by RoomsPage.
    /// </summary>
    public sealed class RoomRow
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public string? block { get; set; }
        public string gender { get; set; } = "";
        public short beds { get; set; }
        public decimal monthly_fee { get; set; }
        public bool is_active { get; set; }
        public IReadOnlyList<StayRow> stays { get; set; } = Array.Empty<StayRow>();
    }

    /// <summary>
    /// out_until is non-null while the student has an open out-pass.
    /// </summary>
    public sealed class StayRow
    {
        public Guid id { get; set; }
        public Guid room_id { get; set; }
        public short bed_no { get; set; }
        public decimal monthly_fee { get; set; }
        public Guid student_id { get; set; }
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
        public string? section { get; set; }
        public DateTime? out_until { get; set; }
    }
}
