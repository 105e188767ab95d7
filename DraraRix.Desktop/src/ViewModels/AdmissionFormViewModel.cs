/*
 * Drives the new-admission screen. LoadAsync fetches the form data (sections, an optional family
 * with its guardians and siblings, and the server's date) for the current FamilyCode and rebuilds
 * the bound lists. AdmitAsync packs the entered fields into a NewAdmission request, clears most
 * inputs, and hands the returned student id to a done page through the shell. Family lookup goes
 * through AskFamily and UseFamilyAsync, which set FamilyCode before reloading. Changes to Section
 * or Family raise notifications for the computed properties that depend on them.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>New admission — the student is enrolled into a section, may join
/// an existing family and its guardians, and may get a new guardian entered
/// by hand.</summary>
public sealed partial class AdmissionFormViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;

    public AdmissionFormViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
        // The first entry has an empty key and shows "—"; on submit, Blank turns that empty gender
        // into null.
        Genders = new[]
        {
            new KeyValuePair<string, string>("", "—"),
            new KeyValuePair<string, string>("F", L.Instance.Get("Girl")),
            new KeyValuePair<string, string>("M", L.Instance.Get("Boy")),
        };
        Relations = new[]
        {
            new KeyValuePair<string, string>("father", L.Instance.Get("Father")),
            new KeyValuePair<string, string>("mother", L.Instance.Get("Mother")),
            new KeyValuePair<string, string>("guardian", L.Instance.Get("Guardian")),
            new KeyValuePair<string, string>("other", L.Instance.Get("Other")),
        };
        // Each right is built with true; AdmitAsync sends the Key of every right whose On is set.
        Rights = new[]
        {
            new RightChoice("can_view_attendance", "See attendance", true),
            new RightChoice("can_view_fees", "See fees & receipts", true),
            new RightChoice("can_view_results", "See results", true),
            new RightChoice("can_pay", "Pay fees", true),
            new RightChoice("can_apply_leave", "Apply for leave", true),
        };
    }

    public string Key => "admissions";
    public string Title => "New admission";
    public string Subtitle => "A child needs no phone, email or login. Guardians are linked explicitly — never by phone number.";

    public string? FamilyCode { get; set; }
    public ObservableCollection<AdmissionSectionItem> Sections { get; } = new();

    /// <summary>Guardians already attached to the looked-up family — pick any
    /// of them so the admitted student is reachable with nothing new to press.</summary>
    public ObservableCollection<FamilyGuardianItem> FamilyGuardians { get; } = new();

    public IReadOnlyList<KeyValuePair<string, string>> Genders { get; }
    public IReadOnlyList<KeyValuePair<string, string>> Relations { get; }
    public IReadOnlyList<RightChoice> Rights { get; }

    public bool HasFamily => Family is not null;

    /// <summary>The family's existing guardians, to attach the new child to.</summary>
    public bool HasFamilyGuardians => FamilyGuardians.Count > 0;

    /// <summary>The subject groups offered by the chosen section.</summary>
    public IReadOnlyList<string> Groups => Section?.S.Groups ?? System.Array.Empty<string>();

    /// <summary>
    /// Adds a "None" entry with an empty key before the section's groups, so ["Science", "Arts"]
    /// gives three choices. The list is rebuilt on each read, so OnSectionChanged must raise it.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> GroupChoices => new[] { new KeyValuePair<string, string>("", L.Instance.Get("None")) }
        .Concat(Groups.Select(g => new KeyValuePair<string, string>(g, g))).ToList();

    public bool HasGroups => Groups.Count > 0;

    /// <summary>
    /// Empty when no family is loaded. Sibling names come from _form, which is null before the
    /// first load, so an empty list is joined then.
    /// </summary>
    public string JoiningText =>
        Family is null ? "" : L.T("Joining :family (:code) with :siblings.", ("family", Family.Name),
            ("code", Family.FamilyCode), ("siblings", string.Join(", ", _form?.Siblings.Select(s => s.FullName) ?? new string[0])))
        + " " + L.Instance.Get("One family payment can cover all children.");

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // FamilyCode may be null, which requests the form without a family.
            var f = await _api.AdmissionFormAsync(FamilyCode);
            _form = f;
            // The selected section id is kept across reloads. Section becomes the matching new
            // item, or null if none matches; a change also clears SubjectGroup through
            // OnSectionChanged.
            var keep = Section?.Id;
            Sections.Clear();
            foreach (var s in f.Sections) Sections.Add(new AdmissionSectionItem(s));
            Section = Sections.FirstOrDefault(s => s.Id == keep);
            FamilyGuardians.Clear();
            foreach (var g in f.Guardians) FamilyGuardians.Add(new FamilyGuardianItem(g));
            // HasFamilyGuardians reads the collection count, and Clear/Add do not raise it, so it
            // is raised by hand.
            OnPropertyChanged(nameof(HasFamilyGuardians));
            Family = f.Family;
            // The server date replaces AdmittedOn only while AdmittedOn still equals the local
            // today. A date the user already picked is kept, and an unparsable server date changes
            // nothing.
            if (DateTime.TryParse(f.Today, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var t) && AdmittedOn == DateTime.Today)
                AdmittedOn = t;
            // Raised even when Family is unchanged, because the sibling list in _form may differ.
            OnPropertyChanged(nameof(JoiningText));
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Each call toggles the lookup panel and empties its input.
    /// </summary>
    [RelayCommand] private void AskFamily() => (AskingFamily, FamilyCodeInput) = (!AskingFamily, "");
    [RelayCommand] private async Task UseFamilyAsync()
    {
        // Blank or whitespace-only input is ignored and leaves the panel open.
        if (string.IsNullOrWhiteSpace(FamilyCodeInput)) return;
        FamilyCode = FamilyCodeInput.Trim();
        AskingFamily = false;
        await LoadAsync();
    }
    [RelayCommand] private Task CancelAsync() => _services.GetRequiredService<ShellViewModel>().OpenAsync("admissions");

    [RelayCommand]
    private async Task AdmitAsync()
    {
        Error = null;
        // No request is sent without a section; the error is shown instead.
        if (Section is null) { Error = L.Instance.Get("The section id field is required."); return; }
        Busy = true;
        try
        {
            // Attached existing guardians on a family, or a brand-new guardian
            // by hand. Both optional: a child without them is still enrolled.
            var ids = Family is null ? null : FamilyGuardians.Where(g => g.On).Select(g => g.Id).ToList();
            // A new guardian is built only when a name is given. Phone and CNIC become null when
            // blank.
            var guardian = string.IsNullOrWhiteSpace(GuardianName) ? null
                : new AdmissionGuardian(GuardianName.Trim(), GuardianRelation, Blank(GuardianPhone), Blank(GuardianCnic));
            // Dates go out as yyyy-MM-dd in invariant culture. FamilyName is sent only when no
            // family is loaded. GuardianIds is null when no family is loaded or no guardian is
            // ticked.
            var r = await _api.AdmitAsync(new NewAdmission(
                FullName.Trim(), Section.Id,
                FullNameUr: Blank(FullNameUr), FatherName: Blank(FatherName),
                Gender: Blank(Gender), DateOfBirth: DateOfBirth?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                BFormNo: Blank(BForm), PreviousSchool: Blank(PreviousSchool),
                RollNo: Blank(Roll), SubjectGroup: Blank(SubjectGroup),
                AdmittedOn: AdmittedOn?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                FamilyId: Family?.Id,
                FamilyName: Family is null ? Blank(FamilyName) : null,
                GuardianIds: ids is { Count: > 0 } ? ids : null,
                Guardian: guardian,
                Rights: Rights.Where(n => n.On).Select(n => n.Key).ToList()));
            // Fresh entry for the next child.
            FullName = FullNameUr = FatherName = Gender = "";
            // Section, SubjectGroup, AdmittedOn, the family and the rights are not reset, so they
            // carry over to the next entry.
            DateOfBirth = null;
            BForm = PreviousSchool = Roll = FamilyName = "";
            // The relation goes back to "father", matching its field's initial value.
            GuardianName = ""; GuardianRelation = "father"; GuardianPhone = ""; GuardianCnic = "";
            var done = _services.GetRequiredService<AdmissionDoneViewModel>();
            // StudentId is set before the page is shown.
            done.StudentId = r.StudentId;
            await _services.GetRequiredService<ShellViewModel>().ShowAsync(done);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Trims optional text and maps empty or whitespace-only text to null: "  Ali " gives "Ali",
    /// and "   " gives null.
    /// </summary>
    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _fullNameUr = "";
    [ObservableProperty] private string _fatherName = "";
    [ObservableProperty] private string _gender = "";
    [ObservableProperty] private DateTime? _dateOfBirth;
    [ObservableProperty] private string _bForm = "";
    [ObservableProperty] private string _previousSchool = "";
    [ObservableProperty] private AdmissionSectionItem? _section;
    [ObservableProperty] private string _roll = "";
    [ObservableProperty] private string _subjectGroup = "";
    /// <summary>
    /// A new section may offer other groups, so the old SubjectGroup is cleared. The derived group
    /// properties are also raised.
    /// </summary>
    partial void OnSectionChanged(AdmissionSectionItem? value)
    {
        SubjectGroup = "";
        OnPropertyChanged(nameof(Groups));
        OnPropertyChanged(nameof(GroupChoices));
        OnPropertyChanged(nameof(HasGroups));
    }
    /// <summary>
    /// Starts at the local today; LoadAsync compares against this value to decide whether to apply
    /// the server date.
    /// </summary>
    [ObservableProperty] private DateTime? _admittedOn = DateTime.Today;
    [ObservableProperty] private AdmissionFamily? _family;
    /// <summary>
    /// HasFamily and JoiningText are computed from Family, so they are raised here.
    /// </summary>
    partial void OnFamilyChanged(AdmissionFamily? value)
    {
        OnPropertyChanged(nameof(HasFamily));
        OnPropertyChanged(nameof(JoiningText));
    }

    [ObservableProperty] private string _familyName = "";
    [ObservableProperty] private string _guardianName = "";
    [ObservableProperty] private string _guardianRelation = "father";
    [ObservableProperty] private string _guardianPhone = "";
    [ObservableProperty] private string _guardianCnic = "";
    [ObservableProperty] private bool _askingFamily;
    [ObservableProperty] private string _familyCodeInput = "";
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _busy;

    /// <summary>
    /// The last loaded form, kept so JoiningText can read its siblings.
    /// </summary>
    private AdmissionForm? _form;
}
