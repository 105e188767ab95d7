using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One student's remark controls — inputs bound to the shared row that Save reads.</summary>
public sealed partial class RemarksRow : ObservableObject
{
    public RemarksRow(RemarkStudent s, bool principal)
    {
        Student = s;
        CanPrincipal = principal;
        Conduct = s.Remarks?.Conduct ?? "";
        CoCurricular = s.Remarks?.CoCurricular ?? "";
        TeacherRemark = s.Remarks?.TeacherRemark ?? "";
        PrincipalRemark = s.Remarks?.PrincipalRemark ?? "";
    }

    public RemarkStudent Student { get; }
    public string Id => Student.Id;

    /// <summary>Whether the current user submits the principal remark for this section.</summary>
    public bool CanPrincipal { get; }

    public string NameLine =>
        (Student.RollNo is { Length: > 0 } roll ? roll + " · " : "") + Student.Name;

    /// <summary>The card's result line above the remark — the result text when there is no percentage.</summary>
    public string ResultLine => Student.Percentage is { } p
        ? p.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "% · " + L.T("Grade :g", ("g", Student.Grade))
        : ExamFormat.ResultText(Student.Result);

    public Brush ResultTone => ExamFormat.ResultTone(Student.Result);

    public bool HasAttendance => Student.Attendance is { Days: > 0 };
    /// <summary>
    /// Zero recorded days counts as no attendance, e.g. 18 of 20 days shows "18/20", 0 days shows
    /// "—".
    /// </summary>
    public string AttendanceDays => Student.Attendance is { Days: > 0 } a ? a.Present + "/" + a.Days : "—";
    public string AttendancePct => Student.Attendance is { Days: > 0, Pct: { } p }
        ? p.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%"
        : "";

    /// <summary>
    /// A missing attendance or a null Pct does not match the pattern and shows the neutral tone;
    /// only a percentage below 75 turns red.
    /// </summary>
    public Brush AttendanceTone =>
        ExamFormat.Brush(Student.Attendance is { Pct: < 75 } ? "Red700Brush" : "Ink500Brush");

    /// <summary>The principal's remark as read-only text, em-dashed when empty.</summary>
    public string PrincipalText => PrincipalRemark.Length > 0 ? PrincipalRemark : "—";

    /// <summary>The values to persist — a right-less column submits the saved text back unchanged.</summary>
    public RemarkInput Input
    {
        get
        {
            // Without the principal right, the saved principal remark is sent back as loaded, so a
            // teacher's save never changes that column; edits in the text box are ignored.
            var principal = CanPrincipal
                ? (PrincipalRemark.Trim() is { Length: > 0 } pr ? pr : null)
                : Student.Remarks?.PrincipalRemark;
            // Empty choices and blank remarks become null rather than "", so a cleared field is
            // sent as absent. Only the remarks are trimmed; the grade codes come from the picker
            // and are passed as they are.
            return new RemarkInput(
                Conduct.Length > 0 ? Conduct : null,
                CoCurricular.Length > 0 ? CoCurricular : null,
                TeacherRemark.Trim() is { Length: > 0 } t ? t : null,
                principal);
        }
    }

    [ObservableProperty] public partial string Conduct { get; set; }
    [ObservableProperty] public partial string CoCurricular { get; set; }
    [ObservableProperty] public partial string TeacherRemark { get; set; }
    [ObservableProperty] public partial string PrincipalRemark { get; set; }
}

/// <summary>
/// The remarks sheet: the section's class teacher writes the teacher's remark and conduct grades,
/// and the principal adds the principal's remark — one screen showing both columns, each writing
/// their own part of the same save.
/// </summary>
public sealed partial class RemarksViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;
    private readonly IServiceProvider services;

    public RemarksViewModel(DraraRixApi api, IServiceProvider services)
    {
        this.api = api;
        this.services = services;
        ExamId = "";
        Sections = [];
        Rows = [];
        Grades = [];
    }

    public string Key => "exams";
    public string ExamId { get; set; }
    public string? SectionId { get; set; }

    /// <summary>Canned remarks offered above the remark editor, translated.</summary>
    public static IReadOnlyList<string> Suggestions => new[]
    {
        "Hardworking and attentive in class.",
        "Keeps neat work; should read more at home.",
        "Bright and confident; keep it up.",
        "Capable of better results with regular revision.",
        "Needs to improve handwriting and spelling.",
        "Must attend school regularly.",
        "Polite and helpful to classmates.",
        "Should complete homework on time.",
    }.Select(L.Instance.Get).ToList();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(Actions), nameof(SectionLabel),
        nameof(ManySections), nameof(Principal), nameof(GradesLegend), nameof(FooterText))]
    public partial RemarksPage? Page { get; set; }

    /// <summary>Whether there's more than one section to pick between (hides the picker otherwise).</summary>
    public bool ManySections => Sections.Count > 1;

    /// <summary>The admin/principal who gets the principal's-remark column.</summary>
    public bool Principal => Page?.Sheet.Rights.Principal == true;
    public ObservableCollection<RemarksSectionChip> Sections { get; }
    public ObservableCollection<RemarksRow> Rows { get; }
    public ObservableCollection<RemarksGrade> Grades { get; }

    [ObservableProperty] public partial string? Error { get; set; }
    /// <summary>The confirmation line shown after a save.</summary>
    [ObservableProperty] public partial string? Flash { get; set; }
    [ObservableProperty] public partial bool Busy { get; set; }

    public string Title => Page != null ? L.Instance.Get("Remarks & conduct") + " · " + Page.Sheet.Exam.Name : "Remarks & conduct";
    public string Subtitle => Page != null
        ? L.T("Written by the class teacher (and the principal); printed on the result card when results are published. Attendance :from – :to.",
            ("from", ExamFormat.Date(Page.Sheet.From)), ("to", ExamFormat.Date(Page.Sheet.To)))
        : "";
    /// <summary>
    /// Both labels run the same BackCommand; only the text differs by right.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Page is { Sheet.Rights.Principal: true }
        ? [new("Exam", "arrow-left", BackCommand)]
        : [new("Exams & marks", "arrow-left", BackCommand)];
    public string SectionLabel => Page?.Section.Label ?? "";
    public string GradesLegend => Page != null
        ? L.Instance.Get("Conduct and co-curricular: A Excellent · B Good · C Satisfactory · D Needs improvement")
        : "";
    public string FooterText => Page != null
        ? L.Instance.Get(Page.Sheet.Exam.PublishedVersion > 0
            ? "Results are already published: changes appear on the card when the next version is published."
            : "Families see none of this until results are published.")
        : "";

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            var pg = await api.ResultRemarksAsync(ExamId, SectionId);
            // The server may choose the section when SectionId is null; storing its choice makes
            // later saves and reloads target the same section.
            SectionId = pg.Section.Id;
            Sections.Clear();
            foreach (var s in pg.Sections)
                Sections.Add(new(s.Id, s.Label, s.Done + "/" + s.Students, s.Id == pg.Section.Id));
            Grades.Clear();
            // The first entry has an empty code, so choosing "—" leaves the grade empty and Input
            // sends it as null.
            Grades.Add(new("", "—", ""));
            foreach (var (code, meaning) in pg.Sheet.Grades)
                Grades.Add(new(code, code, L.Instance.Get(meaning)));
            Rows.Clear();
            foreach (var st in pg.Sheet.Students)
                Rows.Add(new(st, pg.Sheet.Rights.Principal));
            // Page is assigned last so its dependent properties are refreshed only once Sections,
            // Grades and Rows are filled; ManySections reads Sections.Count.
            Page = pg;
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private Task BackAsync() => services.GetRequiredService<ShellViewModel>().BackCommand.ExecuteAsync(null);
    [RelayCommand]
    private async Task PickAsync(string id) { SectionId = id; Flash = null; await LoadAsync(); }

    /// <summary>Save the whole table — every column this user may write — then reload it.</summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        // A second click while a save is running, or a save before any section is loaded, does
        // nothing.
        if (Busy || SectionId is null) return;
        Busy = true;
        Error = null;
        try
        {
            // ToDictionary throws on a duplicate student id, which would abort the save before any
            // request is sent.
            var inputs = Rows.ToDictionary(r => r.Id, r => r.Input);
            var saved = await api.SaveResultRemarksAsync(ExamId, SectionId, inputs);
            Flash = L.Error(saved.Message, saved.Template, saved.Args);
            // Reloading rebuilds every row from the server's copy, so unsaved typing in the rows
            // is replaced by what was stored.
            await LoadAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }
}

/// <summary>A report's preset offered as a choice on its card.</summary>
public sealed record ReportCenterPreset(CatalogReport Report, string Key, string Text);

/// <summary>A catalog report card: its translated texts, its presets and whether the search shows it.</summary>
public sealed partial class ReportCenterItem : ObservableObject
{
    public ReportCenterItem(CatalogReport r)
    {
        R = r;
        Visible = true;
    }

    public CatalogReport R { get; }

    /// <summary>The report's name and description, translated.</summary>
    public string Name => L.Instance.Get(R.Name);
    public string Description => L.Instance.Get(R.Description);

    public bool Available => R.Available;

    /// <summary>
    /// An unavailable report offers no presets, which also keeps Wide false.
    /// </summary>
    public IReadOnlyList<ReportCenterPreset> Presets =>
        R.Available ? R.Presets.Select(p => new ReportCenterPreset(R, p.Key, L.Instance.Get(p.Label))).ToList() : [];

    /// <summary>More than four presets lay the card out wide.</summary>
    public bool Wide => Presets.Count > 4;

    /// <summary>
    /// Both the untranslated and translated texts are searched, so a query matches in either
    /// language; an empty query matches every card.
    /// </summary>
    public bool Matches(string q) => q.Length == 0 || (R.Name + " " + R.Description + " " + Name + " " + Description).Contains(q, StringComparison.OrdinalIgnoreCase);

    [ObservableProperty] public partial bool Visible { get; set; }
}

/// <summary>A family of catalog reports with its cards.</summary>
public sealed partial class ReportCenterFamily : ObservableObject
{
    private readonly ReportFamily family;

    public ReportCenterFamily(ReportFamily f)
    {
        family = f;
        Reports = family.Reports.Select(r => new ReportCenterItem(r)).ToList();
        Visible = true;
    }

    public string Name => L.Instance.Get(family.Name);
    /// <summary>"n available" — the family heading's right side.</summary>
    public string AvailableText => L.T(":n available", ("n", family.Reports.Count(r => r.Available)));

    public IReadOnlyList<ReportCenterItem> Reports { get; }

    [ObservableProperty] public partial bool Visible { get; set; }
}
