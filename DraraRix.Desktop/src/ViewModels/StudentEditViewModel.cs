/*
 * Holds an editable copy of one student's identity, taken from a StudentProfile, along with inputs
 * for moving the student to another section and for recording that they have left. Save, move and
 * leave each send one API call through Run. Run clears Error, sets Busy, awaits the call's message
 * and passes it to the saved callback. An ApiException becomes Error text instead. Before sending,
 * Blank trims text and turns blank text into null. Tab picks which part is shown, and ShowTab also
 * clears any old error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The student-edit page: identity, then moving section and leaving school.</summary>
public sealed partial class StudentEditViewModel : ObservableObject
{
    /// <summary>
    /// The empty key matches the "" the constructor stores when no gender is recorded, so such a
    /// student still selects an entry.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Genders { get; } =
    [
        new("", "—"), new("M", L.Instance.Get("Male")), new("F", L.Instance.Get("Female")),
    ];

    private readonly DraraRixApi _api;
    private readonly StudentProfile _p;
    private readonly Func<string, Task> _saved;
    [ObservableProperty] private string _tab;

    // Identity.
    [ObservableProperty] private string _fullName;
    [ObservableProperty] private string _fullNameUr;
    [ObservableProperty] private string _fatherName;
    [ObservableProperty] private string _gender;
    [ObservableProperty] private DateTime? _dateOfBirth;
    [ObservableProperty] private string _bForm;
    [ObservableProperty] private string _previousSchool;

    // Moving and leaving.
    [ObservableProperty] private SectionOption _moveTo;
    [ObservableProperty] private string _roll = "";
    [ObservableProperty] private string _moveReason = "";

    /// <summary>
    /// Leaving defaults to "withdrawn" on today's date. LastDay is cut to a DateOnly only when the
    /// call is sent.
    /// </summary>
    [ObservableProperty] private string _leaveStatus = "withdrawn";
    [ObservableProperty] private DateTime _lastDay = DateTime.Today;
    [ObservableProperty] private string _leaveReason = "";

    [ObservableProperty] private string _error;
    [ObservableProperty] private bool _busy;

    public StudentEditViewModel(DraraRixApi api, StudentProfile p, string tab,
        Func<string, Task> saved)
    {
        // The constructor assigns fields directly, so no change notifications fire during
        // construction.
        _api = api; _p = p; _saved = saved; _tab = tab;
        var s = p.Student;
        _fullName = s.FullName;
        _fullNameUr = s.FullNameUr ?? "";
        _fatherName = s.FatherName ?? "";
        _gender = s.Gender ?? "";
        _bForm = s.BFormNo ?? "";
        _previousSchool = s.PreviousSchool ?? "";
        // Parsed with the invariant culture, so "2012-03-05" gives 5 March 2012. A null or
        // unparseable date leaves DateOfBirth null.
        _dateOfBirth = DateTime.TryParse(s.DateOfBirth, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        // Drops the current section so a move cannot target it. When SectionId is null, nothing is
        // dropped.
        Sections = [.. p.Sections.Where(x => x.Id != s.SectionId)];
    }

    public string Name => _p.Student.FullName;
    public IReadOnlyList<SectionOption> Sections { get; }
    public bool Enrolled => _p.Student.Status == "active" && _p.Student.SectionId != null;
    public bool Active => _p.Student.Status == "active";
    /// <summary>
    /// The roll part is added only when RollNo is not null.
    /// </summary>
    public string NowIn => L.Instance.Get("Now in") + " " + _p.Class +
                           (_p.Student.RollNo is { } r ? ", " + L.Instance.Get("roll") + " " + r : "") + ".";

    public string StatusLine => L.T("This student’s status is :status.",
        ("status", L.Instance.Get(_p.Student.Status)));

    /// <summary>The honest warning about unpaid fees, shown only when there are some.</summary>
    public string OwedWarning
    {
        get
        {
            var f = _p.Fees;
            // Null Fees, or a Payable of zero or less, gives an empty string, which hides the
            // warning.
            return f is { Summary.Payable: > 0 }
                ? L.T(":amount is still owed and stays owed after leaving.", ("amount", Pkr.Format(f.Summary.Payable)))
                : "";
        }
    }

    [RelayCommand]
    private void ShowTab(string tab) { Tab = tab; Error = null; }

    /// <summary>
    /// _saved runs only after the call succeeds. An ApiException from either await is caught, while
    /// other exceptions propagate once Busy is reset.
    /// </summary>
    private async Task Run(Func<Task<string>> call)
    {
        Error = null; Busy = true;
        try
        {
            var message = await call();
            await _saved(message);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    /// <summary>
    /// FullName is trimmed but not blanked, so an empty name is sent as "" rather than null. The
    /// date is sent as yyyy-MM-dd.
    /// </summary>
    [RelayCommand]
    private Task SaveAsync() => Run(async () =>
        (await _api.UpdateStudentAsync(_p.Student.Id, new StudentDetails(
            FullName.Trim(), Blank(FullNameUr), Blank(FatherName), Blank(Gender),
            DateOfBirth?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Blank(BForm), Blank(PreviousSchool)))).Message);

    /// <summary>
    /// With no section chosen, it sets Error and returns a completed task without calling the API.
    /// The assignment's value becomes the task's result.
    /// </summary>
    [RelayCommand]
    private Task MoveAsync() => MoveTo is null
        ? Task.FromResult<string>(Error = L.Instance.Get("Choose a section…"))
        : Run(async () => (await _api.ChangeSectionAsync(_p.Student.Id, MoveTo.Id, Blank(Roll), MoveReason.Trim())).Message);

    [RelayCommand]
    private async Task LeaveAsync()
    {
        // Any answer but OK returns before Run, leaving Busy and Error untouched.
        if (MessageBox.Show(L.Instance.Get("Record that this student has left?"),
                "DraraRix", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await Run(async () =>
            (await _api.LeaveAsync(_p.Student.Id, LeaveStatus, DateOnly.FromDateTime(LastDay), LeaveReason.Trim())).Message);
    }

    /// <summary>
    /// Whitespace-only text becomes null and other text is trimmed, so "  Ali " becomes "Ali".
    /// </summary>
    private static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
