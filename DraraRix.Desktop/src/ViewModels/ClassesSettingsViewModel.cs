/*
 * Backs the classes-and-sections settings page: LoadAsync fetches a ClassesPage from the API, and
 * setting Page rebuilds the Running and NotRunning lists and raises notifications for the text
 * derived from it. Two forms share this view model: a section form (opened by AddSection or
 * EditSection, saved by SaveSectionAsync) and a class form (EditClass, CancelClass,
 * SaveClassAsync). Each save or delete calls the API, reloads the whole page, then shows the
 * server's message in Status, while an ApiException goes to Error instead. Removing a section is
 * two commands: AskRemove flags the row and RemoveAsync deletes it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Classes and sections — add/edit each and the class teacher.</summary>
public sealed partial class ClassesSettingsViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    public ClassesSettingsViewModel(DraraRixApi api) => _api = api;

    [ObservableProperty] private ClassesPage? _page;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _busy;

    /// <summary>The classes with a section in the current session — running.</summary>
    public ObservableCollection<ClassGroup> Running { get; } = new();

    /// <summary>The classes with no section — nothing runs in them until one is added.</summary>
    public ObservableCollection<SchoolClassRow> NotRunning { get; } = new();

    /// <summary>
    /// True only once a page is loaded and its class list is empty; a null Page gives false, so the
    /// empty state isn't shown before the first load.
    /// </summary>
    public bool NoClasses => Page is { Classes: { Count: 0 } };

    public string Key => "classes";
    public string Title => "Classes & sections";
    /// <summary>
    /// Computed from Page with no backing field, so OnPageChanged raises its change notification by
    /// hand.
    /// </summary>
    public string Subtitle =>
        (Page?.Session is { } s ? L.T("Session :name", ("name", s.Name)) : L.Instance.Get("No current session"))
        + " · " + L.Instance.Get("the class teacher takes the daily register");

    public string NotRunningCount => L.T(":n — add a section to open one", ("n", NotRunning.Count));

    /// <summary>
    /// On failure Page keeps its previous value, so the lists still show the last good load.
    /// </summary>
    public async Task LoadAsync()
    {
        // Cleared first so an old message doesn't stay up after a successful retry.
        Error = null;
        try
        {
            Page = await _api.ClassesAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Runs after each change to Page. Both lists are cleared first so repeated loads don't
    /// duplicate rows; a null page leaves them empty.
    /// </summary>
    partial void OnPageChanged(ClassesPage? value)
    {
        Running.Clear();
        NotRunning.Clear();
        if (value is not null)
        {
            foreach (var c in value.Classes)
            {
                // For example, a class with two sections becomes one ClassGroup holding two
                // ClassSectionItem entries, while a class with none goes to NotRunning.
                if (c.Sections.Count > 0)
                    Running.Add(new ClassGroup(
                        c, c.Sections.Select(s => new ClassSectionItem(c, s)).ToList()));
                else
                    NotRunning.Add(c);
            }
            // A new class is put after the last existing one.
            if (ClassId is null) Order = (value.Classes.Count + 1).ToString(CultureInfo.InvariantCulture);
        }
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(NoClasses));
        OnPropertyChanged(nameof(NotRunningCount));
        OnPropertyChanged(nameof(Teachers));
    }

    /// <summary>
    /// The first choice has an empty id and means no class teacher; SaveSectionAsync sends null for
    /// it.
    /// </summary>
    public IReadOnlyList<Choice> Teachers =>
        [new("", "—"), .. Page?.Teachers ?? []];

    public IReadOnlyList<KeyValuePair<string, string>> Mediums =>
    [
        new("english", L.Instance.Get("English")),
        new("urdu", L.Instance.Get("Urdu")),
    ];

    public IReadOnlyList<KeyValuePair<string, string>> Shifts =>
    [
        new("morning", L.Instance.Get("Morning")),
        new("evening", L.Instance.Get("Evening")),
    ];

    // ─── section form ─────────────────────────────────────

    [ObservableProperty] private bool _sectionOpen;
    [ObservableProperty] private string? _sectionId;
    [ObservableProperty] private string _sectionClassId = "";
    [ObservableProperty] private string _sectionName = "";
    [ObservableProperty] private string _capacity = "";
    [ObservableProperty] private string _medium = "english";
    [ObservableProperty] private string _shift = "morning";
    [ObservableProperty] private string _teacherId = "";

    public string SectionFormTitle =>
        L.Instance.Get(SectionId is null ? "New section" : "Edit section");

    [RelayCommand]
    public void AddSection(SchoolClassRow c)
    {
        // Every field is reset so values from an earlier edit don't carry over; a null SectionId
        // marks a new section and switches the form title.
        var classId = c.Id;
        SectionId = null;
        SectionClassId = classId;
        SectionName = "";
        Capacity = "";
        Medium = "english";
        Shift = "morning";
        TeacherId = "";
        SectionOpen = true;
    }

    [RelayCommand]
    public void EditSection(ClassSectionItem item)
    {
        var s = item.S; var cap = s.Capacity; var medium = s.Medium; var shift = s.Shift;
        var id = s.Id; var classId = s.ClassId; var name = s.Name; var teacher = s.ClassTeacherId ?? "";
        SectionId = id;
        SectionClassId = classId;
        SectionName = name;
        // A section with no capacity shows an empty box.
        Capacity = cap?.ToString(CultureInfo.InvariantCulture) ?? "";
        Medium = medium;
        Shift = shift;
        TeacherId = teacher;
        SectionOpen = true;
    }
    partial void OnSectionIdChanged(string? value) => OnPropertyChanged(nameof(SectionFormTitle));

    [RelayCommand]
    public void CloseSection() => SectionOpen = false;

    [RelayCommand]
    public async Task SaveSectionAsync()
    {
        // A blank name returns silently, without an error and without closing the form.
        var name = SectionName.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        Error = null; Status = null; Busy = true;
        try
        {
            // Text that isn't a whole number, such as "30.5" or "", becomes null and is sent as no
            // capacity; " 40 " becomes 40.
            int? cap = int.TryParse(Capacity.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var c) ? c : null;
            // The name goes out upper-cased with the invariant culture, so "b" is saved as "B".
            var result = await _api.SaveSectionAsync(SectionId, SectionClassId,
                name.ToUpperInvariant(), Medium, Shift, cap,
                string.IsNullOrEmpty(TeacherId) ? null : TeacherId);
            // Reached only after the API call succeeds; on failure the form stays open with what
            // was typed.
            SectionOpen = false;
            // LoadAsync catches its own ApiException, so a failed reload sets Error but Status is
            // still filled in.
            await LoadAsync();
            Status = L.Error(result.Message, result.Template, result.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    // Delete is two steps, shown on the row itself.
    [RelayCommand] private static void AskRemove(ClassSectionItem item) => item.Confirming = true;
    [RelayCommand] private static void KeepSection(ClassSectionItem item) => item.Confirming = false;

    [RelayCommand]
    private async Task RemoveAsync(ClassSectionItem item)
    {
        Error = null;
        Status = null;
        try
        {
            // On success the reload rebuilds every item, so Confirming needs no reset; the catch
            // resets it so the row leaves its confirm state.
            var result = await _api.DeleteSectionAsync(item.S.Id);
            await LoadAsync();
            Status = L.Error(result.Message, result.Template, result.Args);
        }
        catch (ApiException ex) { item.Confirming = false; Error = ApiErrorText.Text(ex); }
    }

    // ─── class form ───────────────────────────────────────

    [ObservableProperty] private string? _classId;
    [ObservableProperty] private string _className = "";
    [ObservableProperty] private string _classNameUr = "";
    [ObservableProperty] private string _order = "1";
    /// <summary>
    /// Plain field taken when editing starts, so the title keeps the class's stored name while
    /// ClassName is typed over.
    /// </summary>
    private string _editingName = "";

    public bool EditingClass => ClassId is not null;

    public string ClassFormTitle =>
        EditingClass
            ? L.T("Edit :name", ("name", _editingName))
            : L.Instance.Get("Add a class");

    public string ClassButton => L.Instance.Get(EditingClass ? "Save class" : "Add class");
    partial void OnClassIdChanged(string? value)
    {
        OnPropertyChanged(nameof(EditingClass));
        OnPropertyChanged(nameof(ClassFormTitle));
        OnPropertyChanged(nameof(ClassButton));
    }

    [RelayCommand]
    public void EditClass(SchoolClassRow c)
    {
        var id = c.Id; var name = c.Name; var urdu = c.NameUr ?? ""; var order = c.LevelOrder.ToString(CultureInfo.InvariantCulture);
        _editingName = name;
        ClassName = name;
        ClassNameUr = urdu;
        Order = order;
        // Set last, because its change handler raises the notifications that switch the form into
        // edit mode.
        ClassId = id;
        // Raised again because picking a class with the same id as before changes no property, and
        // so raises no notification of its own.
        OnPropertyChanged(nameof(ClassFormTitle));
    }

    [RelayCommand]
    public void CancelClass()
    {
        ClassName = "";
        ClassNameUr = "";
        // One past the class count, so with 5 classes the box shows "6", the same rule
        // OnPageChanged uses.
        Order = ((Page?.Classes.Count ?? 0) + 1).ToString(CultureInfo.InvariantCulture);
        ClassId = null;
    }

    [RelayCommand]
    private async Task SaveClassAsync()
    {
        var name = ClassName.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        Error = null; Status = null; Busy = true;
        try
        {
            // Order text that doesn't parse falls back to one past the current class count.
            var order = int.TryParse(Order.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var o) ? o : (Page?.Classes.Count ?? 0) + 1;
            var result = await _api.SaveClassAsync(ClassId, name,
                string.IsNullOrWhiteSpace(ClassNameUr) ? null : ClassNameUr.Trim(), order);
            // Resets the form before the reload; with ClassId null again, OnPageChanged then
            // recomputes Order from the new count, so after adding a sixth class it reads "7".
            CancelClass();
            await LoadAsync();
            Status = L.Error(result.Message, result.Template, result.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }
}
