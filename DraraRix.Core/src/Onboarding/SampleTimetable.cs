using System.Data;
using System.Text.Json;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;

namespace DraraRix.Core.Onboarding;

/// <summary>
/// A plausible week, for a school without an engine.
///
/// The whole morning wing, every weekday, the right room for each class,
/// breaks in their place, and the two ICS lab groups running in parallel —
/// which is exactly what the group_key column exists for.
///
/// Runs inside one transaction. A half-built timetable is not a draft a
/// Principal can edit — it is a broken week they have to find.
/// </summary>
public sealed class SampleTimetable(CampusSession db)
{
    /// <summary>The grid, in the order the timetable page wants it.</summary>
    public async Task<Built> BuildAsync(
        Guid sessionId,
        IReadOnlyList<Guid> sectionIds,
        Guid? icsSectionId,
        IReadOnlyDictionary<string, Guid> teachers,
        DateOnly effectiveFrom)
    {
        // Any exception inside this lambda, including a missing teacher key in the ICS block,
        // abandons the whole transaction, so nothing partial is left behind.
        return await db.InTransactionAsync(async () =>
        {
            var tenant = db.Tenant; var campus = db.Campus;

            // ---- Subjects; `existing`, so a re-run is not loud. ----
            var subjects = new Dictionary<string, Guid>();
            foreach (var (code, name, ur) in new[] {
                ("MATH", "Mathematics", "ریاضی"), ("ENG", "English", "انگریزی"),
                ("URDU", "Urdu", "اردو"), ("PHY", "Physics", "طبیعیات"),
                ("CSLAB", "Computer Science Lab", "کمپیوٹر لیب"),
                ("ISL", "Islamiyat", "اسلامیات") })
            {
                // Subjects are matched by code alone, so a second run reuses the existing rows
                // instead of inserting duplicates.
                var existing = await db.ScalarAsync<Guid?>("SELECT id FROM subjects WHERE code = @code", new { code });
                if (existing is { } have) { subjects[code] = have; continue; }
                var id = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO subjects (id, tenant_id, code, name, name_ur, created_at, updated_at) VALUES (@id, @t, @code, @name, @ur, now(), now())",
                    new { id, t = tenant, code, name, ur });
                subjects[code] = id;
            }

            // ---- Rooms. Three class rooms, two labs. ----
            var rooms = new Dictionary<string, Guid>();
            // Rooms have no such lookup, so every run inserts a fresh set of rooms.
            foreach (var (name, kind) in new[] {
                ("Room 4", "classroom"), ("Room 7", "classroom"), ("Room 9", "classroom"),
                ("Lab A", "lab"), ("Lab B", "lab") })
            {
                var id = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO rooms (id, tenant_id, campus_id, name, kind, created_at, updated_at) VALUES (@id, @t, @c, @n, @k, now(), now())",
                    new { id, t = tenant, c = campus, n = name, k = kind });
                rooms[name] = id;
            }

            // ---- Bell schedules: one for the week, one for Friday. ----
            async Task<Guid> MakeSchedule(string name, int[] weekdays, (string kind, string label, string a, string b, int? no)[] slots,
                              int priority = 0)
            {
                var sid = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    @"INSERT INTO bell_schedules (id, tenant_id, campus_id, name, shift, weekdays, effective_from, priority, created_at, updated_at)
                      VALUES (@id, @t, @c, @n, 'morning', @w::jsonb, @f::date, @pr, now(), now())",
                    new { id = sid, t = tenant, c = campus, n = name, w = JsonSerializer.Serialize(weekdays),
                          f = SchoolDates.P(effectiveFrom), pr = priority });
                // Ordinal is 1-based and follows array order, so the slots array must be listed in
                // time order.
                for (var i = 0; i < slots.Length; i++)
                {
                    var (kind, label, a, b, no) = slots[i];
                    await db.ExecuteAsync(
                        @"INSERT INTO bell_slots (id, tenant_id, schedule_id, ordinal, period_no, kind, label, starts_at, ends_at)
                          VALUES (@id, @t, @s, @o, @p, @k, @l, @a::time, @b::time)",
                        new { id = Guid.CreateVersion7(), t = tenant, s = sid, o = i + 1, p = no, k = kind,
                              l = label, a, b });
                }
                return sid;
            }

            // Weekday numbers 1–4 here and 5 for Friday match the d loop below. Assembly and break
            // pass a null period_no, so only real periods can be matched by timetable entries.
            var weekday = await MakeSchedule("Monday–Thursday", new[] { 1, 2, 3, 4 }, new[] {
                ("assembly", "Assembly", "07:50", "08:00", (int?)null),
                ("period", "Period 1", "08:00", "08:40", 1),
                ("period", "Period 2", "08:40", "09:20", 2),
                ("break", "Break", "09:20", "09:40", null),
                ("period", "Period 3", "09:40", "10:20", 3),
                ("period", "Period 4", "10:20", "11:00", 4)
            });
            var friday = await MakeSchedule("Friday", new[] { 5 }, new[] {
                ("assembly", "Assembly", "07:50", "08:00", (int?)null),
                ("period", "Period 1", "08:00", "08:35", 1),
                ("period", "Period 2", "08:35", "09:10", 2),
                ("break", "Short break", "09:10", "09:20", null),
                ("period", "Period 3", "09:20", "09:55", 3),
                ("period", "Period 4", "09:55", "10:30", 4)
            });

            // ---- The timetable. Draft: the Principal reviews it, then publishes. ----
            Guid tt = Guid.CreateVersion7();
            await db.ExecuteAsync(
                @"INSERT INTO timetables (id, tenant_id, campus_id, session_id, shift, version, status, effective_from, created_at, updated_at)
                  VALUES (@id, @t, @c, @s, 'morning', 1, 'draft', @f::date, now(), now())",
                new { id = tt, t = tenant, c = campus, s = sessionId, f = SchoolDates.P(effectiveFrom) });

            var entries = new Dictionary<string, Guid>();

            // ICS is two groups running the same lab in parallel;
            // everyone else shares one room per class.
            var others = sectionIds.Where(s => s != icsSectionId).ToList();

            // Rotating subjects per class so the grid looks lived-in, not copied.
            var plan = new[] { ("MATH", "maths"), ("ENG", "english"), ("URDU", "urdu"), ("ISL", "english") };

            // One classroom per section — a homeroom each.
            var homerooms = new Dictionary<int, Guid>();
            // Homerooms are named from Room 11 up (Room 11, Room 12, …), so they never share a
            // name with Room 4, 7 or 9 in the rooms map.
            for (var i = 0; i < others.Count; i++)
                homerooms[i] = await Room("Room " + (11 + i), "classroom");

            // This local function is declared after the loop that calls it, which C# allows for
            // local functions.
            async Task<Guid> Room(string name, string kind)
            {
                var rid = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO rooms (id, tenant_id, campus_id, name, kind, created_at, updated_at) VALUES (@id, @t, @c, @n, @k, now(), now())",
                    new { id = rid, t = tenant, c = campus, n = name, k = kind });
                rooms[name] = rid;
                return rid;
            }

            // d is stored as the weekday, so 1–4 fall under the Monday–Thursday schedule and 5
            // under Friday.
            for (var d = 1; d <= 5; d++)   // Monday → Friday
            {
                for (var i = 0; i < others.Count; i++)
                {
                    for (var p = 1; p <= 4; p++)
                    {
                        // This index shifts by one for each period, class and day. For example,
                        // d=1, i=0, p=1 gives (1+0+1)%4 = 2, which is URDU taught by "urdu_0".
                        // Moving to the next day shifts every class's subjects by one slot.
                        var (code, teacherKey) = plan[(p + i + d) % plan.Length];
                        // Teachers are looked up per class index, for example "maths_0". A missing
                        // key silently leaves that cell empty rather than failing.
                        if (!teachers.TryGetValue(teacherKey + "_" + i, out var teacher))
                            continue;
                        await Entry(d, p, others[i], subjects[code], teacher, homerooms[i]);
                    }
                }

                // ICS: both lab groups, every day, same period — two teachers can't
                // be in one room, so they are two rows sharing (weekday, period).
                if (icsSectionId is { } ics)
                {
                    // These lookups use the indexer, so the teacher keys "maths", "english",
                    // "lab_a" and "lab_b" must be present. Otherwise the build throws and the
                    // whole transaction rolls back. ICS uses the fixed rooms, not a homeroom.
                    await Entry(d, 1, ics, subjects["MATH"], teachers["maths"], rooms["Room 4"]);
                    await Entry(d, 2, ics, subjects["ENG"], teachers["english"], rooms["Room 7"]);
                    // Both lab groups share period 3 on the same day. The group_key is the only
                    // thing that tells the two rows apart.
                    await Entry(d, 3, ics, subjects["CSLAB"], teachers["lab_a"], rooms["Lab A"], group: "ics-lab-a");
                    await Entry(d, 3, ics, subjects["CSLAB"], teachers["lab_b"], rooms["Lab B"], group: "ics-lab-b");
                    await Entry(d, 4, ics, subjects["PHY"], teachers["maths"], rooms["Room 4"]);
                }
            }

            // The room parameter is nullable, but every call in this method passes a room.
            async Task Entry(int wd, int p, Guid section, Guid subject, Guid teacher, Guid? room, string? group = null)
            {
                var eid = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    @"INSERT INTO timetable_entries (id, tenant_id, timetable_id, weekday, period_no, section_id, group_key, subject_id, teacher_id, room_id, created_at, updated_at)
                      VALUES (@id, @t, @tt, @wd, @p, @sec, @g, @sub, @teach, @room, now(), now())",
                    new { id = eid, t = tenant, tt, wd, p, sec = section, g = group, sub = subject, teach = teacher, room });
                // The key is "weekday:period:section", plus ":group" when a group is given.
                // Without the group suffix, ics-lab-b would overwrite ics-lab-a in this map.
                entries[$"{wd}:{p}:{section}{(group == null ? "" : ":" + group)}"] = eid;
            }

            // Schedules are returned under the fixed keys "weekday" and "friday".
            return new Built(tt, entries, rooms, subjects, new Dictionary<string, Guid>
            {
                ["weekday"] = weekday, ["friday"] = friday
            });
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>What was made, by the names a guide would ask for.</summary>
    public sealed record Built(
        Guid TimetableId,
        IReadOnlyDictionary<string, Guid> Entries,
        IReadOnlyDictionary<string, Guid> Rooms,
        IReadOnlyDictionary<string, Guid> Subjects,
        IReadOnlyDictionary<string, Guid> Schedules);
}
