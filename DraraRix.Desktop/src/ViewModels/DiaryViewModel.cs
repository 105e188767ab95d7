using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One day's class diary: what the school wrote down for each section, the homework
/// among it with the day it comes due, its lines grouped under the section they were written
/// in, and the sections whose teacher has written nothing.</summary>
public sealed partial class DiaryViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;

    [ObservableProperty] private DiaryDay? _day;
    [ObservableProperty] private DateTime _date;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _sectionId;
    [ObservableProperty] private string _subjectId;
    [ObservableProperty] private string _kind;
    [ObservableProperty] private string _body;
    [ObservableProperty] private DateTime? _forDate;
    [ObservableProperty] private DateTime? _dueOn;

    private bool _loading;

    public DiaryViewModel(DraraRixApi api)
    {
        _api = api;
        _date = DateTime.Today;
        _subjectId = "";
        _kind = "homework";
        _body = "";
        _forDate = DateTime.Today;
        _dueOn = NextSchoolDay(DateTime.Today);
        Groups = [];
    }

    public string Key => "diary";
    public string Title => "Class diary";
    /// <summary>
    /// Before any day has loaded the count reads as zero entries.
    /// </summary>
    public string Subtitle => Date.ToString("dddd, d MMMM yyyy", L.Instance.Culture) + " · " + EntriesLabel(Day?.Entries.Count ?? 0);

    /// <summary>The lines of the day grouped under the section they were written in, which is
    /// all the diary shows under one name: a row can say what it wrote and when it is due,
    /// never that it belongs to a section and a subject as well. A line whose work the viewer
    /// still does carries an arm to take it back; one the teacher only observed carries none.</summary>
    public ObservableCollection<DiaryGroup> Groups { get; }
    public IReadOnlyList<SectionLabel> Sections => Day?.Sections ?? [];
    /// <summary>A blank first, for a line that belongs to the section and to none in particular.</summary>
    public IReadOnlyList<Choice> Subjects
    {
        get
        {
            var blank = new Choice("", L.Instance.Get("General (no subject)"));
            var rest = Day?.Subjects ?? [];
            return [blank, .. rest];
        }
    }

    /// <summary>The kinds as the server named them and a label for each; the label is what is
    /// said, the name is what goes up. Until a day has come back the three the registry always
    /// has stand in for it, so nothing of the form is missing while the day is still loading.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Kinds => (Day?.Kinds
        ?? new Dictionary<string, string> { ["homework"] = "Homework", ["classwork"] = "Classwork", ["note"] = "Note" })
        .Select(k => new KeyValuePair<string, string>(k.Key, L.Instance.Get(k.Value))).ToList();

    /// <summary>
    /// Writing is possible only once a day has come back with at least one section to write for.
    /// </summary>
    public bool CanWrite => Sections.Count > 0;
    public bool IsToday => Date.Date == DateTime.Today;
    public bool IsHomework => Kind == "homework";
    /// <summary>
    /// This is false while Day is still null, so the empty text does not show during the first
    /// load.
    /// </summary>
    public bool Empty => Day is { Entries.Count: 0 };
    public string EmptyText => L.T("Nothing in the diary for :day yet.", ("day", IsToday ? L.Instance.Get("today") : Date.ToString("d MMM", L.Instance.Culture)));

    /// <summary>The sections whose teacher has written nothing, each a link to be written
    /// from, named in the form's own words. Empty when every section is covered or when
    /// nothing at all has been written for the day.</summary>
    public IReadOnlyList<SectionLabel> Without => Day is { Entries.Count: > 0 } day ? day.Without : [];

    public string WithoutCount => Without.Count == 1 ? L.T(":n section", ("n", 1)) : L.T(":n sections", ("n", Without.Count));

    public static string EntriesLabel(int n) => n == 1 ? L.T(":n entry", ("n", n)) : L.T(":n entries", ("n", n));

    /// <summary>True when the line is read in Arabic and will not bear the left alignment a
    /// western line is given.</summary>
    public static bool IsRtl(string? text) => text is not null && text.Any(c => c is >= '\u0600' and <= '\u06FF');

    /// <summary>The day a piece of homework is due: the next one, skipping Sunday, on which
    /// there is no lesson.</summary>
    private static DateTime NextSchoolDay(DateTime d)
    {
        var due = d.AddDays(1);
        // Adding one day to a Saturday lands on Sunday, so two days are added instead: Saturday
        // gives Monday, while Friday gives Saturday.
        if (due.DayOfWeek == System.DayOfWeek.Sunday) due = d.AddDays(2);
        return due;
    }

    public async Task LoadAsync()
    {
        Error = null;
        _loading = true;
        var date = Date;
        try
        {
            Day = await _api.DiaryAsync(DateOnly.FromDateTime(date), null);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { _loading = false; }
        if (Date != date) await LoadAsync();
    }

    /// <summary>Step a day; the watch on <see cref="Date"/> loads again.</summary>
    [RelayCommand] private void PreviousDay() => Date = Date.AddDays(-1);
    [RelayCommand] private void NextDay() => Date = Date.AddDays(1);
    [RelayCommand] private void Today() => Date = DateTime.Today;

    /// <summary>Pick a section to write for, which is how the gap with nothing written in it
    /// is filled: the form opens dated to the day and aimed at that class.</summary>
    [RelayCommand] private void PickSection(SectionLabel s) => SectionId = s.Id;

    [RelayCommand]
    public async Task PostAsync()
    {
        // A post with no section or a blank body is dropped with no message.
        if (SectionId is null || string.IsNullOrWhiteSpace(Body)) return;
        Error = null; Status = null; Busy = true;
        try
        {
            // A due date is sent only for homework; other kinds send none even when DueOn holds a
            // value. An empty subject id goes up as null, meaning the section in general.
            var saved = await _api.PostDiaryAsync(new NewDiaryEntry(SectionId, Body.Trim(), Kind,
                string.IsNullOrEmpty(SubjectId) ? null : SubjectId,
                ForDate is { } f ? DateOnly.FromDateTime(f) : null,
                Kind == "homework" && DueOn is { } du ? DateOnly.FromDateTime(du) : null));
            // The body is cleared only after the server has accepted it, so a failed post keeps
            // the text for another try.
            Body = "";
            await LoadAsync();
            // The status is set after the reload, because LoadAsync clears Error but leaves Status
            // as it is.
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    /// <summary>The only way to take a line back is to want to first: one arm to ask, and a
    /// strip to answer with rather than a verb, since the take-back is what ends another
    /// person's homework.</summary>
    [RelayCommand] private static void AskWithdraw(DiaryItem item) => item.Confirming = true;
    [RelayCommand] private static void KeepEntry(DiaryItem item) => item.Confirming = false;

    [RelayCommand]
    private async Task WithdrawAsync(DiaryItem item)
    {
        Error = null; Status = null;
        try
        {
            var done = await _api.WithdrawDiaryAsync(item.E.Id);
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException e) { item.Confirming = false; Error = ApiErrorText.Text(e); }
    }

    partial void OnDayChanged(DiaryDay? value)
    {
        Groups.Clear();
        if (value is not null)
        {
            // Groups come in the order their section first appears among the entries, and each
            // section gets exactly one group.
            foreach (var section in value.Entries.GroupBy(e => e.Section))
            {
                var items = section
                    .Select(e => new DiaryItem(e, value.Kinds.GetValueOrDefault(e.Kind, e.Kind), value.CanAll || e.PostedBy == value.Mine))
                    .ToList();
                Groups.Add(new DiaryGroup(section.Key, EntriesLabel(items.Count), items));
            }
            // The chosen section is kept while the new day still offers it, otherwise the first
            // one is taken; with no sections it becomes null and PostAsync does nothing.
            if (SectionId is null || value.Sections.All(s => s.Id != SectionId))
                SectionId = value.Sections.FirstOrDefault()?.Id;
            // The blank subject is always first in Subjects, so resetting to it keeps the picker
            // pointing at an offered choice.
            if (value.Subjects.All(s => s.Id != SubjectId))
                SubjectId = "";
        }
        // These properties are all worked out from Day and have no backing field, so their change
        // has to be raised here whenever Day is replaced.
        foreach (var name in new[] { nameof(Sections), nameof(Subjects), nameof(Kinds), nameof(CanWrite), nameof(Empty), nameof(EmptyText), nameof(Without), nameof(WithoutCount), nameof(Subtitle) })
            OnPropertyChanged(name);
    }

    partial void OnDateChanged(DateTime value)
    {
        // The form's dates follow the day being viewed, so a line written from a past day is dated
        // to it and due the school day after.
        ForDate = value.Date;
        DueOn = NextSchoolDay(value.Date);
        OnPropertyChanged(nameof(IsToday));
        OnPropertyChanged(nameof(Subtitle));
        // While a load is running, a change of date starts no second one; the flag is set only
        // inside LoadAsync.
        if (!_loading) _ = LoadAsync();
    }

    partial void OnKindChanged(string value) => OnPropertyChanged(nameof(IsHomework));
}
