using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One of the teacher's section classes, as a tile on the home screen — and whether today's register
/// has been taken.
/// </summary>
public sealed class TeacherDayClass(MyClassRegister c)
{
    /// <summary>The section id — what the shell's model and the register bind to.</summary>
    public string Id => c.Id;
    /// <summary>What the class is called.</summary>
    public string Label => c.Label;
    /// <summary>Whether today's register has been taken for this class.</summary>
    public bool Submitted => c.Status == "submitted";
    /// <summary>What the tile says about the register — in the teacher's own words.</summary>
    public string StateText => L.Instance.Get(c.Status switch
    {
        "submitted" => "Submitted — open to request a correction",
        "draft" => "Saved as draft — finish and submit",
        _ => "Not taken yet today",
    });

    /// <summary>"Take register" on the tile — there is nothing to view until today's has been taken.</summary>
    public string ButtonText => L.Instance.Get(Submitted ? "View" : "Take register");
}

/// <summary>
/// One of the two glance cards on My day — "Now" or "Up next". An empty one still holds its place, so
/// the two stay side by side either way.
/// </summary>
public sealed class TeacherDaySlot(string label, TimetableItem? i)
{
    /// <summary>"NOW" or "UP NEXT", as the card labels it — upper-cased for that display.</summary>
    public string Label => L.Instance.Get(label).ToUpper(L.Instance.Culture);
    /// <summary>Whether this card is the "Now" card with something in it. Never true for an empty slot.</summary>
    public bool IsNow => label == "Now" && i is not null;
    /// <summary>Whether there is anything to show here — a free period has nothing in either card.</summary>
    public bool Has => i is not null;
    /// <summary>What the empty card says.</summary>
    public string Empty => L.Instance.Get(label == "Now" ? "Nothing right now" : "Nothing more today");
    /// <summary>The hours the item falls in.</summary>
    public string Times => i is null ? "" : $"{AttendanceFormat.Clock(i.Start)}–{AttendanceFormat.Clock(i.End)}{(i.Kind == "period" ? " · " + TeacherDayRow.PeriodLabel(i) : "")}";
    /// <summary>The subject and room for a lesson, or what a bell is called — nothing when the slot is empty.</summary>
    public string Line => i is null ? "" : i.Kind == "period" ? i.Subject + (string.IsNullOrEmpty(i.Room) ? "" : " · " + i.Room) : L.Instance.Get(i.Label);
    /// <summary>Whether the item falls on a lesson rather than a break — only a lesson names a class, subject and room.</summary>
    public bool IsPeriod => i?.Kind == "period";
    /// <summary>The class that lesson is for — nothing for a break or an empty slot.</summary>
    public string? Class => i?.Class;
    /// <summary>Whether this lesson is taken over for someone else. False for a break or an empty slot.</summary>
    public bool Covering => i?.Covering ?? false;
    /// <summary>Whether that lesson is somewhere else today. False for a break or an empty slot.</summary>
    public bool RoomChanged => i?.RoomChanged ?? false;
}

/// <summary>
/// One bell — a break, a lunch — or one lesson, as a row on My day. Marked now so you can see where you
/// are. A lesson also carries its register status, and its link opens that class's register. A lesson
/// nobody has to teach is there, just marked, with no register to open.
/// </summary>
public sealed class TeacherDayRow(TimetableItem i, bool isNow, string? register, bool periodRegisters = true)
{
    /// <summary>"Period 3" — or what the bell is called when the item has no period number.</summary>
    public static string PeriodLabel(TimetableItem i) =>
        i.PeriodNo is { } n ? L.T("Period :n", ("n", n)) : L.Instance.Get(i.Label);

    /// <summary>The item itself — a lesson opens on the one class it is for, a bell just reads.</summary>
    public TimetableItem Item => i;
    /// <summary>Whether the item falls on a break or a bell.</summary>
    public bool IsBell => i.Kind != "period";
    /// <summary>Whether the item falls on a lesson rather than a break.</summary>
    public bool IsPeriod => i.Kind == "period";

    /// <summary>The time it spans ("08:30–09:00").</summary>
    public string Span      => $"{AttendanceFormat.Clock(i.Start)}–{AttendanceFormat.Clock(i.End)}";
    /// <summary>What a bell is called — translated.</summary>
    public string BellLabel => L.Instance.Get(i.Label);
    /// <summary>When a lesson starts, for its own column.</summary>
    public string Start     => AttendanceFormat.Clock(i.Start);
    /// <summary>"P3 · 09:30" under a lesson's start time — the period number and when it ends.</summary>
    public string Sub       => $"P{i.PeriodNo} · {AttendanceFormat.Clock(i.End)}";
    /// <summary>The class a lesson is for, bolded.</summary>
    public string Class     => i.Class;
    /// <summary>The lesson's subject, after the class.</summary>
    public string Subject   => "· " + i.Subject;
    /// <summary>The lesson's room — a lesson with no room says so rather than going blank.</summary>
    public string Room      => i.Room ?? L.Instance.Get("No room");

    /// <summary>Whether the item is happening right now.</summary>
    public bool IsNow       => isNow;
    /// <summary>A lesson nobody has to teach — someone else is covering it, or it has been cancelled. Greyed out, and with nothing to take.</summary>
    public bool Off         => i.CoveredByOther || i.Cancelled;
    /// <summary>Whether there is a register to take or open on this row. False for a lesson nobody has to teach, and when registers are not taken per lesson.</summary>
    public bool CanTake     => !Off && periodRegisters;

    /// <summary>Whether this lesson is somewhere other than its section's own room today.</summary>
    public bool RoomChanged   => i.RoomChanged;
    /// <summary>Whether this lesson is one you are taking over for someone else.</summary>
    public bool Covering      => i.Covering;
    /// <summary>"Covering for …" — the regular teacher's name.</summary>
    public string CoveringText => L.T("Covering for :name", ("name", i.RegularTeacher));

    /// <summary>Whether this lesson is someone else's, today.</summary>
    public bool CoveredByOther => i.CoveredByOther;
    /// <summary>"Covered by …" — who has it instead.</summary>
    public string CoveredText => L.T("Covered by :name", ("name", i.Teacher));

    /// <summary>Whether this lesson has been cancelled for the day — shown struck through, greyed out.</summary>
    public bool Cancelled => i.Cancelled;

    /// <summary>Whether this lesson's register has been taken.</summary>
    public bool Taken => register == "submitted";

    /// <summary>The primary button is for the lesson on now, while it has not been taken yet.</summary>
    public bool Primary     => !Taken && isNow;
    /// <summary>The outline button for a lesson not yet taken that is not on now.</summary>
    public bool Outline     => !Taken && !isNow;
    /// <summary>"Finish attendance" while a draft is saved, "Take attendance" otherwise.</summary>
    public string TakeText  => L.Instance.Get(register == "draft" ? "Finish attendance" : "Take attendance");
}

/// <summary>
/// The teacher's own home screen — what they are on now and next, their timetable for the day, and
/// their classes. Every class they teach gets its own tile.
/// </summary>
public sealed partial class TeacherDayViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    /// <summary>The day being shown, as the server sent it.</summary>
    [ObservableProperty] private TeacherDayView? _data;
    /// <summary>What went wrong loading the day, if anything.</summary>
    [ObservableProperty] private string? _error;
    /// <summary>A status line for the page.</summary>
    [ObservableProperty] private string? _status;

    /// <inheritdoc />
    public string Key      => "today";
    /// <inheritdoc />
    public string Title    => "My day";
    /// <inheritdoc />
    public string Subtitle => Data is { } d
        ? AttendanceFormat.LongDate(d.Day.Date) + (d.Day.Schedule is { } s ? " · " + L.T(":name bells", ("name", s)) : "")
        : "";
    /// <summary>Which day to show — today when null, or an earlier one.</summary>
    public DateTime? At { get; set; }

    /// <summary>Every section class this teacher teaches — one tile each on My day, in their own order.</summary>
    public ObservableCollection<TeacherDayClass> Classes { get; } = [];

    /// <summary>Whether to show the class tiles — on a school weekday where registers are taken per class.</summary>
    public bool    ShowClasses => Classes.Count > 0 && Data?.Weekend == false && Data.Mode != "period";

    /// <summary>Whether to show the note that attendance is registered against each lesson instead.</summary>
    public bool    ShowPeriodNote => Classes.Count > 0 && Data?.Mode == "period";

    /// <summary>
    /// "End of school" / "Term starts in 11 days" / "Holiday until 09 Sep" — null while school is running.
    /// The phase is translated; the date inside it is not, so this has to be built from the day rather
    /// than sent across as text.
    /// </summary>
    public string? Headline => Data?.Day is { Headline: { } h } d
        ? L.Error(h, d.HeadlineTemplate!, d.HeadlineArgs)
        : null;

    /// <summary>The glyph that goes with <see cref="Headline" /> — matches the phase.</summary>
    public string HeadlineIcon => Data?.Day.Phase switch
    {
        "holiday"      => "sun",
        "after_school" => "moon-stars",
        _              => "alarm",
    };

    /// <summary>"Next school day: Monday, 16 Sep, from 08:30" — null when the server names none.</summary>
    public string? NextDay
    {
        get
        {
            // No next school day from the server means no line at all, not an empty one.
            if (Data?.Day.NextSchoolDay is not { } d)
                return null;

            string day   = AttendanceFormat.Format(d.Date, "dddd, dd MMM");
            // The time is wrapped in Unicode directional isolates (LRI before, PDI after), so it
            // still reads left to right inside a right-to-left translation.
            string start = d.Starts is { } s ? ", " + L.T("from :time", ("time", "\u2066" + AttendanceFormat.ClockAmPm(s) + "\u2069")) : "";
            return L.T("Next school day: :day", ("day", day)) + start;
        }
    }

    /// <summary>The two glance cards — "Now" then "Up next", always as a pair, or none at all.</summary>
    public ObservableCollection<TeacherDaySlot> Slots { get; } = [];

    /// <summary>Every bell and lesson of the day, in order.</summary>
    public ObservableCollection<TeacherDayRow> Rows { get; } = [];

    /// <summary>Whether there is anything to glance at in <see cref="Slots" />.</summary>
    public bool HasSlots => Slots.Count > 0;

    /// <summary>
    /// Whether the glance block is on screen at all — the two slots OR the phase headline, which is the
    /// whole main column once there is nothing left to teach.
    /// </summary>
    public bool ShowCard => HasSlots || Headline != null;

    /// <summary>Whether the day being shown is a school day.</summary>
    public bool SchoolDay => Data?.Day.Status == "school_day";

    /// <summary>"3 to teach" — the lessons actually on a register, so a class someone else took today is not counted.</summary>
    public string ToTeach => L.T(":n to teach", ("n", Rows.Count(r => r.IsPeriod && !r.Off)));

    /// <summary>
    /// None of these properties are observable in their own right; each is worked out from Data, so
    /// each is raised here by hand for its bindings to re-read.
    /// </summary>
    partial void OnDataChanged(TeacherDayView? value)
    {
        // Keep this list in step with the properties that read Data, Rows or Classes. A new one
        // left off it will show stale values after a reload.
        foreach (string name in new[] { "Subtitle", "ShowClasses", "ShowPeriodNote", "Headline", "HeadlineIcon", "NextDay", "HasSlots", "ShowCard", "SchoolDay", "ToTeach" })
            OnPropertyChanged(name);
    }

    /// <inheritdoc />
    public async Task LoadAsync()
    {
        // Clears any earlier failure, so a successful reload leaves no error behind.
        Error = null;
        try
        {
            // A null At asks for today.
            var d = await api.TeacherTodayAsync(At);
            // The collections are cleared only after the fetch succeeds. A failed load keeps the
            // previous day's tiles and rows on screen beside the error.
            Classes.Clear();
            foreach (var c in d.Classes)
                Classes.Add(new TeacherDayClass(c));

            Slots.Clear();
            // Both slots or neither — they sit side by side and an empty one keeps its place.
            if (d.Day.Current is not null || d.Day.Next is not null)
            {
                // The labels must be exactly "Now" and "Up next". The slot compares against "Now"
                // to decide IsNow and which empty text to show.
                Slots.Add(new TeacherDaySlot("Now", d.Day.Current));
                Slots.Add(new TeacherDaySlot("Up next", d.Day.Next));
            }

            Rows.Clear();
            foreach (var i in d.Day.Items)
            {
                // Only a lesson is marked now, and only when its entry id matches the current
                // item's. A bell, or a lesson with no entry id, is never marked now.
                bool isNow = i.Kind == "period" && d.Day.Current?.EntryId is { } id && id == i.EntryId;
                // The register status is looked up by entry id. With no entry id, or no register
                // recorded, it is null, which reads as not taken. Lessons offer a register only
                // when the day's mode is "period".
                Rows.Add(new TeacherDayRow(i, isNow, i.EntryId is { } lid ? d.Registers.GetValueOrDefault(lid) : null, d.Mode == "period"));
            }

            // Data is set last, after Classes, Slots and Rows are refilled. Its change
            // notification then makes ShowClasses and ToTeach count the new items, not the old
            // ones.
            Data = d;
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Opens the register for one lesson — which is already that class's own register, chosen on the server,
    /// so nothing here needs to know how a timetable slot maps to a section. The date is passed on so a
    /// lesson taken off a picked day is still the day being taken.
    /// </summary>
    [RelayCommand]
    private async Task OpenPeriodAsync(TeacherDayRow? row)
    {
        // Does nothing for a row with no entry id, or before any day has loaded, since there is no
        // register to open.
        if (row?.Item.EntryId is not { } id || Data is null)
            return;

        var vm = services.GetRequiredService<RegisterViewModel>();
        vm.EntryId = id;
        // The date comes from the day on screen, not the clock. Opening a lesson on an earlier
        // picked day takes that day's register.
        vm.Date    = AttendanceFormat.Date(Data.Day.Date);
        await services.GetRequiredService<ShellViewModel>().ShowAsync(vm);
    }

    /// <summary>Opens the daily register for one of the teacher's classes.</summary>
    [RelayCommand]
    private async Task OpenDailyAsync(TeacherDayClass? c)
    {
        // Does nothing without a class or before any day has loaded.
        if (c is null || Data is null)
            return;

        var vm = services.GetRequiredService<RegisterViewModel>();
        // The daily register is opened by section, not by timetable entry. The date again comes
        // from the day shown.
        vm.SectionId = c.Id;
        vm.Date      = AttendanceFormat.Date(Data.Day.Date);
        await services.GetRequiredService<ShellViewModel>().ShowAsync(vm);
    }
}
