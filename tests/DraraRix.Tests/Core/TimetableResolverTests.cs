using DraraRix.Core.Academics;
using Xunit;

namespace DraraRix.Tests.Core;

public class TimetableResolverTests
{
    /// <summary>
    /// These ids are shared by every test here; Lesson names a teacher "Mr Khan" only when it is
    /// Teacher, otherwise "Ms Ali".
    /// </summary>
    private static readonly Guid Teacher = Guid.NewGuid(), Cover = Guid.NewGuid();

    private static TimetableResolver.Slot Slot(int? no, string kind, string start, string end) =>
        new() { period_no = no, kind = kind, label = no is null ? kind : $"Period {no}", start = start, end = end };

    private static TimetableResolver.Entry Lesson(int period, string subject, Guid teacher, string room = "R1") =>
        new() { id = Guid.NewGuid(), period_no = period, section_id = Guid.NewGuid(), subject = subject, teacher_id = teacher,
                teacher = teacher == Teacher ? "Mr Khan" : "Ms Ali", room = room, class_name = "Class 5", section_name = "A" };

    // A small week: Monday has a full bell schedule, Friday a short one with no period 3.
    private static readonly List<TimetableResolver.Slot> Monday =
        [Slot(null, "assembly", "07:50", "08:00"), Slot(1, "period", "08:00", "08:40"), Slot(2, "period", "08:40", "09:20"),
         Slot(null, "break", "09:20", "09:40"), Slot(3, "period", "09:40", "10:20")];
    /// <summary>
    /// Friday keeps the assembly, periods 1 and 2 and the break.
    /// </summary>
    private static readonly List<TimetableResolver.Slot> Friday = [.. Monday.Where(s => s.period_no != 3)];

    [Fact]
    public void A_day_lists_the_holders_lessons_in_bell_order_with_breaks_kept()
    {
        var maths = Lesson(1, "Maths", Teacher);
        var urdu = Lesson(3, "Urdu", Teacher);
        var week = new Dictionary<string, (List<TimetableResolver.Slot> Bells, List<TimetableResolver.Entry> Lessons)>
        {
            ["mon"] = (Monday, [urdu, maths]),
            ["fri"] = (Friday, [maths, urdu]),
        };

        // Monday's lessons are given Urdu first, so this order comes from the bells, not from the
        // list. There are no substitutions and no holder here.
        var mon = TimetableResolver.Items(week["mon"].Bells, week["mon"].Lessons, [], null);
        Assert.Equal(["assembly", "Maths", "break", "Urdu"], mon.Select(i => i.subject ?? i.kind));
        Assert.Equal("Class 5 A", mon[1].@class);

        // Friday's bells have no period 3, so the Urdu lesson has no slot that day.
        var fri = TimetableResolver.Items(week["fri"].Bells, week["fri"].Lessons, [], null);
        Assert.Equal(["assembly", "Maths", "break"], fri.Select(i => i.subject ?? i.kind));
    }

    [Fact]
    public void Substitutions_show_who_covers_and_who_is_covered()
    {
        var maths = Lesson(1, "Maths", Teacher);
        var science = Lesson(2, "Science", Teacher);
        var subs = new Dictionary<Guid, TimetableResolver.Sub>
        {
            [maths.id] = new() { entry_id = maths.id, substitute_id = Cover, substitute = "Ms Ali", room = "Lab" },
            [science.id] = new() { entry_id = science.id, cancelled = true },
        };

        // Seen by the regular teacher, Maths is covered by Ms Ali, so the teacher and room shown
        // are the substitute's, with room_changed set and Mr Khan kept as regular_teacher.
        var own = TimetableResolver.Items(Monday, [maths, science], subs, Teacher);
        var m = own.Single(i => i.subject == "Maths");
        Assert.True(m.substituted && m.covered_by_other && !m.covering);
        Assert.Equal(("Ms Ali", "Mr Khan", "Lab", true), (m.teacher, m.regular_teacher, m.room, m.room_changed));
        Assert.True(own.Single(i => i.subject == "Science").cancelled);

        // Seen by the substitute, the same lesson shows as covering.
        var cover = TimetableResolver.Items(Monday, [maths], subs, Cover).Single(i => i.subject == "Maths");
        Assert.True(cover.covering && !cover.covered_by_other);

        // With no holder (null), a substitution sets neither covering nor covered_by_other.
        var student = TimetableResolver.Items(Monday, [maths], subs, null).Single(i => i.subject == "Maths");
        Assert.False(student.covering || student.covered_by_other);
    }
}
