using DraraRix.Core.Data;

namespace DraraRix.Core.Academics;

/// <summary>The other half of the resolver: one holder's day at a given instant, from the
/// calendar, the bell schedule, the timetable in force and the day's substitutions.</summary>
public sealed partial class TimetableResolver
{
    /// <param name="entries">The holder's periods of a timetable on an ISO weekday.</param>
    /// <param name="viewer">The teacher looking, so cover duties read as covering or covered; null for a student.</param>
    /// <param name="next">Resolves another day for the same holder (next school day lookup).</param>
    private async Task<Day> ResolveAsync(Guid campusId, Guid sessionId, string shift, DateTime at,
        Func<Guid, int, Task<List<Entry>>> entries, Guid? viewer, Func<DateTime, Task<Day>> next)
    {
        var date = DateOnly.FromDateTime(at);
        var holiday = await db.ScalarAsync<string?>(
            "SELECT label FROM calendar_days WHERE campus_id = @c AND date = @d::date AND kind = 'holiday' LIMIT 1",
            new { c = campusId, d = date.P() });
        if (holiday is not null) return await ViewAsync(at, "holiday", [], holiday, next);

        var schedule = await ScheduleAsync(campusId, shift, date);
        var timetable = await TimetableAsync(campusId, sessionId, shift, date);
        if (schedule is null || timetable is null)
            return await ViewAsync(at, "no_school", [], schedule is null ? "No school today." : "No timetable is published for this date.", next);

        var slots = (await db.QueryAsync<Slot>(
            "SELECT period_no::int AS period_no, kind, label, to_char(starts_at, 'HH24:MI') AS start, to_char(ends_at, 'HH24:MI') AS \"end\"\n" +
            "FROM bell_slots WHERE schedule_id = @s ORDER BY ordinal", new { s = schedule.id })).ToList();
        var list = await entries(timetable.id, SchoolDates.IsoWeekday(date));
        if (list.Count == 0) return await ViewAsync(at, "free_day", [], "No classes today.", next, schedule);

        var subs = (await db.QueryAsync<Sub>(
            "SELECT x.entry_id, x.substitute_id, u.name AS substitute, x.cancelled, x.reason, r.name AS room\n" +
            "FROM substitutions x LEFT JOIN users u ON u.id = x.substitute_id LEFT JOIN rooms r ON r.id = x.room_id\n" +
            "WHERE x.date = @d::date AND x.entry_id = ANY(@ids)",
            new { d = date.P(), ids = list.Select(e => e.id).ToArray() })).ToDictionary(s => s.entry_id);
        return await ViewAsync(at, "school_day", Items(slots, list, subs, viewer), null, next, schedule);
    }

    /// <summary>The day's timeline: every non-period slot as it is, and each period slot once per
    /// lesson the holder has in it, with the day's substitution applied. A period with no lesson
    /// for the holder is left out.</summary>
    internal static List<Item> Items(List<Slot> slots, List<Entry> entries, Dictionary<Guid, Sub> subs, Guid? viewer)
    {
        var items = new List<Item>();
        foreach (var slot in slots)
        {
            if (slot.kind != "period" || slot.period_no is null)
            {
                items.Add(new Item { period_no = slot.period_no, kind = slot.kind, label = slot.label, start = slot.start, end = slot.end });
                continue;
            }
            foreach (var e in entries.Where(e => e.period_no == slot.period_no))
            {
                var sub = subs.GetValueOrDefault(e.id);
                var substituted = sub?.substitute_id is not null;
                items.Add(new Item
                {
                    period_no = slot.period_no, kind = slot.kind, label = slot.label, entry_id = e.id, section_id = e.section_id,
                    subject = e.subject, subject_ur = e.subject_ur, @class = (e.class_name + " " + e.section_name).Trim(), group_key = e.group_key,
                    teacher = substituted ? sub!.substitute : e.teacher, regular_teacher = substituted ? e.teacher : null, substituted = substituted,
                    room = sub?.room ?? e.room, room_changed = sub?.room is not null && sub.room != e.room, cancelled = sub?.cancelled ?? false,
                    covered_by_other = viewer is { } v && e.teacher_id == v && substituted && sub!.substitute_id != v,
                    covering = viewer is { } w && substituted && sub!.substitute_id == w && e.teacher_id != w,
                    start = slot.start, end = slot.end,
                });
            }
        }
        return items;
    }
}
