/*
 * Drives the result gazette page: it loads a ranked class gazette for an exam and section from the
 * API, and rebuilds the bound row, subject and section collections whenever Data is replaced.
 * OnDataChanged sets _loading while it refills those collections, so the Section assignment it
 * makes does not start another load. Picking a different section afterwards updates SectionId and
 * calls LoadAsync again. The print and result-card commands fetch documents and open them in a
 * print window, while export writes the current Data to a CSV file. Derived heading properties are
 * refreshed by name after each Data change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Application = System.Windows.Application;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class GazetteViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;

    [ObservableProperty] private GazettePage? _data;
    [ObservableProperty] private SectionLabel? _section;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _busy;
    /// <summary>
    /// True only while OnDataChanged rebuilds the collections; OnSectionChanged checks it so that
    /// refilling Sections and setting Section cannot trigger a reload.
    /// </summary>
    private bool _loading;

    public GazetteViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
    }

    public string Key => "exams";
    public string Title => "Result gazette";
    public string Subtitle => Data is { } d ? $"{d.Exam.Name} · {d.Section.Label}" : "";
    public IReadOnlyList<PageAction> Actions => Data is null
        ? Array.Empty<PageAction>()
        : new[]
        {
            new PageAction("Print", "printer", PrintCommand, Primary: true),
            new PageAction("Export CSV", "file-csv", ExportCommand),
            new PageAction("Result cards (whole class)", "files", CardsCommand)
        };

    /// <summary>
    /// Must be set before LoadAsync, which does nothing except clear Error while this is empty.
    /// </summary>
    public string ExamId { get; set; } = "";
    /// <summary>
    /// May be null for the first load; OnDataChanged overwrites it with the id of the section the
    /// server returned.
    /// </summary>
    public string? SectionId { get; set; }
    public ObservableCollection<SectionLabel> Sections { get; } = new();
    public ObservableCollection<GazetteRowItem> Rows { get; } = new();
    public ObservableCollection<GazetteSubjectItem> Subjects { get; } = new();

    /// <summary>
    /// Kept at least 1 so layouts that divide by it still work with no subjects; SubjectsWidth
    /// gives 110 per subject column.
    /// </summary>
    public int SubjectCount => Math.Max(1, Subjects.Count);
    public double SubjectsWidth => Subjects.Count * 110;
    public string SchoolName => Text(Data?.Branding, "school_name");
    /// <summary>
    /// Falls back to "S" when the branding has no school name.
    /// </summary>
    public string SchoolInitial => SchoolName.Length > 0 ? SchoolName[..1] : "S";
    public string CampusLine
    {
        get
        {
            var c = Text(Data?.Branding, "campus_name");
            var a = Text(Data?.Branding, "campus_address");
            // The address is appended only when non-empty, e.g. "North" plus "12 Road" gives
            // "North · 12 Road", but "North" alone stays "North".
            return c + (a is { Length: > 0 } ? " · " + a : "");
        }
    }
    public string SheetSub => Data is { } d ? $"{d.Exam.Name} · {d.Section.Label}" : "";
    public string FromVersion => Data is { } d ? $"From the published version {d.Exam.PublishedVersion} — exactly what families see" : "";
    public string StudentsFigure => Data?.Stats.Students.ToString(CultureInfo.InvariantCulture) ?? "";
    public string AppearedFigure => Data?.Stats.Appeared.ToString(CultureInfo.InvariantCulture) ?? "";
    public string PassedFigure => Data?.Stats.Passed.ToString(CultureInfo.InvariantCulture) ?? "";
    public string PassRateFigure => Data?.Stats.PassRate is { } p ? N((decimal)p) + "%" : "—";
    public string AverageFigure => Data?.Stats.Average is { } a ? N((decimal)a) + "%" : "—";
    public string GradesFigure => Data is { Stats.Grades.Count: > 0 }
        ? string.Join(" · ", Data.Stats.Grades.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + " " + x.Value))
        : "—";
    public string Footnote => Data is { } d
        ? $"Generated {DateTimeOffset.Now.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM yyyy, hh:mm tt", CultureInfo.InvariantCulture)} from published result cards (version {d.Exam.PublishedVersion}). Positions: competition ranking among complete results; absent counts as zero, exempt is excluded."
        : "";

    /// <summary>
    /// Returns "" unless the element is a JSON object whose named property is a string; numbers,
    /// nulls and missing properties all give "".
    /// </summary>
    static string Text(System.Text.Json.JsonElement? e, string name)
        => e is { ValueKind: System.Text.Json.JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Formats with grouping and two decimals, then strips trailing zeros and the dot: 1234.50
    /// gives "1,234.5", 80.00 gives "80", and null gives "—".
    /// </summary>
    public static string N(decimal? v) => v is decimal d ? d.ToString("#,0.00", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.') : "—";
    public static string Ucfirst(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public async Task LoadAsync()
    {
        Error = null;
        if (ExamId.Length == 0) return;
        try
        {
            // Assigning Data runs OnDataChanged; on an API error Error is set and the previous
            // Data stays in place.
            Data = await _api.GazetteAsync(ExamId, SectionId);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand]
    public async Task<ExamDocsPrintWindow?> PrintAsync()
    {
        if (Data is null) return null;
        Error = null;
        // Only printing sets Busy, and the finally block clears it on success or failure.
        Busy = true;
        try
        {
            var doc = await _api.PrintGazetteAsync(ExamId, SectionId);
            return ExamDocsPrintWindow.Open(Application.Current.MainWindow, _api, [doc], ExamDocsPrintWindow.HeadingFor(doc));
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
            return null;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    public async Task<ExamDocsPrintWindow?> CardsAsync()
    {
        if (Data is null) return null;
        Error = null;
        try
        {
            var r = await _api.ResultCardsAsync(ExamId, SectionId);
            // Opens every document the server returned in one window, headed with the localized
            // label and the response title.
            return ExamDocsPrintWindow.Open(Application.Current.MainWindow, _api, r.Documents, L.Instance.Get("Result cards") + " · " + r.Title);
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
            return null;
        }
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        // The snapshot keeps the file name tied to the Data that was current when the dialog
        // opened.
        var data = Data;
        if (data is null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = ("gazette-" + data.Exam.Name + "-" + data.Section.Label).Replace(' ', '-').ToLowerInvariant() + ".csv",
            Filter = "CSV|*.csv"
        };
        if (dlg.ShowDialog() != true) return;
        await ExportToAsync(dlg.FileName);
    }

    public async Task ExportToAsync(string path)
    {
        // The snapshot keeps a Data change during the write from mixing two gazettes.
        var data = Data;
        if (data is null) return;
        var csv = new System.Text.StringBuilder();
        // The header has four fixed columns, one column per subject labelled with its maximum,
        // then five total columns.
        csv.AppendJoin(',', new[] { "Pos.", "Roll", "Student", "Admission no" }
            .Concat(data.Subjects.Select(s => s.Subject + " / " + N(s.Max)))
            .Concat(new[] { "Total", "Max", "%", "Grade", "Result" }).Select(C)).Append('\n');
        foreach (var r in data.Rows)
        {
            var cells = new List<object?> { r.Position, r.RollNo, r.Student.Name, r.Student.AdmissionNo };
            foreach (var s in data.Subjects)
            {
                // Matches the cell logic in GazetteRowItem: the last line for the subject wins,
                // marks are preferred, then the status with underscores shown as spaces, and blank
                // when there is no line.
                var l = r.Lines.LastOrDefault(x => x.Subject == s.Subject);
                cells.Add(l is { Obtained: { } o } ? o : l is not null ? Ucfirst(l.Status.Replace('_', ' ')) : "");
            }
            cells.AddRange(new object?[] { r.Obtained, r.Max, r.Percentage, r.Grade, Ucfirst(r.Result) });
            csv.AppendJoin(',', cells.Select(C)).Append('\n');
        }
        // The footer row holds a one-decimal average and a whole-percent pass rate per subject,
        // both rounded away from zero; Sum 157 over N 2 gives "78.5", and 1 passed of 3 gives "33%
        // pass". Subjects with N 0 are left blank.
        var avg = new List<object?> { "", "", "Subject average · pass rate", "" };
        avg.AddRange(data.Subjects.Select(s => s.N > 0
            ? $"{N(Math.Round((decimal)s.Sum / s.N, 1, MidpointRounding.AwayFromZero))} ({Math.Round((decimal)s.Passed * 100 / s.N, MidpointRounding.AwayFromZero):0}% pass)"
            : ""));
        csv.AppendJoin(',', avg.Select(C)).Append('\n');
        try
        {
            // Writes UTF-8 with a BOM. I/O and permission failures are shown in Error; any other
            // exception propagates.
            await File.WriteAllTextAsync(path, csv.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            Status = L.Instance.Get("Saved") + " · " + Path.GetFileName(path) + " · " + L.Instance.Get("Excel export is a web feature; the Windows app saves CSV, which opens in Excel.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error = ex.Message; }
    }

    /// <summary>
    /// Quotes every field and doubles embedded quotes. Numbers get at most two decimals and no
    /// grouping, unlike N, so 1234.50 becomes "1234.5" and null becomes an empty quoted field.
    /// </summary>
    internal static string C(object? v)
        => "\"" + ((v is decimal d ? d.ToString("0.##", CultureInfo.InvariantCulture) : v is double d2 ? d2.ToString("0.##", CultureInfo.InvariantCulture) : v?.ToString()) ?? "").Replace("\"", "\"\"") + "\"";

    [RelayCommand]
    private Task BackAsync() => _services.GetRequiredService<ShellViewModel>().BackCommand.ExecuteAsync(null);

    partial void OnDataChanged(GazettePage? value)
    {
        // All three collections are cleared even when the new value is null, which leaves the page
        // empty.
        _loading = true;
        Rows.Clear();
        Subjects.Clear();
        Sections.Clear();
        if (value is not null)
        {
            foreach (var s in value.Sections) Sections.Add(s);
            // This assignment fires OnSectionChanged, which returns at once because _loading is
            // set.
            Section = Sections.FirstOrDefault(s => s.Id == value.Section.Id);
            SectionId = value.Section.Id;
            foreach (var s in value.Subjects)
                Subjects.Add(new GazetteSubjectItem(s.Subject, "/ " + N(s.Max), s.N > 0 ? N(Math.Round((decimal)s.Sum / s.N, 1, MidpointRounding.AwayFromZero)) : "—", s.N > 0 ? Math.Round((decimal)s.Passed * 100 / s.N, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + "% pass" : ""));
            int i = 0;
            // The pre-increment makes the first row odd, so Even is false for rows 1, 3, 5 and
            // true for rows 2, 4, 6.
            foreach (var r in value.Rows) Rows.Add(new GazetteRowItem(r, value.Subjects, ++i % 2 == 0));
        }
        _loading = false;
        // These computed properties get no generated notifications, so any new property derived
        // from Data must be added to this list.
        foreach (var p in new[] { "Subtitle", "Actions", "SubjectCount", "SubjectsWidth", "SchoolName", "SchoolInitial", "CampusLine", "SheetSub", "FromVersion", "StudentsFigure", "AppearedFigure", "PassedFigure", "PassRateFigure", "AverageFigure", "GradesFigure", "Footnote" })
            OnPropertyChanged(p);
    }

    async partial void OnSectionChanged(SectionLabel? value)
    {
        // Skips rebuilds, cleared selections and the section that is already loaded, so a load
        // happens only on a real change.
        if (_loading || value is null || value.Id == Data?.Section.Id) return;
        SectionId = value.Id;
        // Clears any earlier saved-file message before the other section loads.
        Status = null;
        await LoadAsync();
    }
}
