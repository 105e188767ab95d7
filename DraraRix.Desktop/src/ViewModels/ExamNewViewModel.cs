/*
 * Backs the form for creating an exam. LoadAsync fetches the form data once, fills the subject
 * rows, section picks and grade scale options, and preselects the first scale. The user then edits
 * name, kind, start date, pass rule and section choices; toggling AllSections sets every section
 * pick. CreateAsync checks the required fields, posts a NewExam built from the current state, and
 * opens the exam detail page through the shell with the server's message as a flash. API failures
 * land in Error rather than propagating.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class ExamNewViewModel : ObservableObject, IPage
{
    private DraraRixApi _api;
    private IServiceProvider _services;

    public string Key => "exams";
    public string Title => "New exam";

    [ObservableProperty] private NewExamForm? _form;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _kind = "term";
    [ObservableProperty] private DateTime? _startsOn;
    [ObservableProperty] private ExamScaleOption? _scale;
    [ObservableProperty] private string _passRule = "each_paper";
    [ObservableProperty] private bool _allSections = true;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _error;

    public string Subtitle => Form is null ? ""
        : L.T("Session :name · papers per section and subject; teachers are taken from the timetable", ("name", Form.Session.Name));

    public IReadOnlyList<KeyValuePair<string, string>> Kinds { get; }

    public ObservableCollection<ExamSubjectRow> Subjects { get; }

    public ObservableCollection<ExamSectionPick> Sections { get; }

    public ObservableCollection<ExamScaleOption> Scales { get; }

    public ExamNewViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
        Kinds =
        [
            new("term", L.Instance.Get("Term")),
            new("annual", L.Instance.Get("Annual")),
            new("monthly", L.Instance.Get("Monthly test")),
            new("class_test", L.Instance.Get("Class test")),
            new("supplementary", L.Instance.Get("Supplementary")),
            new("custom", L.Instance.Get("Other")),
        ];
        Subjects = new();
        Sections = new();
        Scales = new();
        _name = "";
        _kind = "term";
        // The default start is the current UTC time moved five hours ahead, cut to its date, plus
        // seven days; for example, at 20:00 UTC the shift crosses midnight, so the default is
        // eight UTC calendar days away.
        _startsOn = DateTime.UtcNow.AddHours(5).Date.AddDays(7);
        _passRule = "each_paper";
        _allSections = true;
    }

    /// <summary>
    /// Subtitle is computed from Form, so it needs an explicit change notification whenever Form is
    /// replaced.
    /// </summary>
    partial void OnFormChanged(NewExamForm? value) => OnPropertyChanged(nameof(Subtitle));

    /// <summary>
    /// Pushes the master toggle onto the picks present now; picks added later by LoadAsync are not
    /// touched by this handler.
    /// </summary>
    partial void OnAllSectionsChanged(bool value)
    {
        foreach (var s in Sections)
            s.On = value;
    }

    public async Task LoadAsync()
    {
        // Form is assigned only after a fully successful load, so an already loaded page is not
        // fetched again, while a failed load can be retried.
        if (Form is not null)
            return;
        Error = null;
        try
        {
            var loaded = await _api.NewExamFormAsync();
            Subjects.Clear();
            foreach (var s in loaded.Subjects)
                Subjects.Add(new ExamSubjectRow(s));
            Sections.Clear();
            foreach (var s in loaded.Sections)
                Sections.Add(new ExamSectionPick(s));
            Scales.Clear();
            foreach (var scale in loaded.Scales)
                Scales.Add(new ExamScaleOption(scale.Id,
                    L.Instance.Get(scale.Name) + " · " + string.Join(' ', scale.Bands.Select(b => b.Grade))));
            // This is null when the server returns no scales, which then sends a null
            // GradeScaleId.
            Scale = Scales.FirstOrDefault();
            Form = loaded;
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand] private Task EditScalesAsync() =>
        _services.GetRequiredService<ShellViewModel>().ShowAsync(_services.GetRequiredService<GradeScalesViewModel>());

    [RelayCommand]
    public async Task CreateAsync()
    {
        // Ignores a second submit while a request is still running; the finally block below clears
        // Busy on both success and failure.
        if (Busy)
            return;
        Error = null;
        // When both fields are missing, only the name message is shown.
        if (Name.Trim().Length == 0 || StartsOn is null)
        {
            Error = L.Instance.Get(Name.Trim().Length == 0 ? "The name field is required." : "The starts on field is required.");
            return;
        }
        Busy = true;
        try
        {
            var body = new NewExam(
                Name: Name.Trim(),
                Kind: Kind,
                StartsOn: DateOnly.FromDateTime(StartsOn.Value),
                SectionIds: Sections.Where(s => s.On).Select(s => s.Id).ToList(),
                Subjects: Subjects.ToDictionary(s => s.Subject.Id, s => s.Choice()),
                PassRule: PassRule,
                GradeScaleId: Scale?.Id);
            var created = await _api.CreateExamAsync(body);
            // The detail page gets the new exam's id and the localised server message before it is
            // shown.
            var detail = _services.GetRequiredService<ExamDetailViewModel>();
            detail.ExamId = created.Id;
            detail.Flash = L.Error(created.Message, created.Template, created.Args);
            await _services.GetRequiredService<ShellViewModel>().ShowAsync(detail);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }
}
