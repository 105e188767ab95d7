/*
 * Backs the screen shown after an admission is completed. LoadAsync fetches the admission for
 * StudentId into A, and every display property (header, guardians, dues, payable amount, challan
 * state) is derived from A on each read. The commands issue or open the first challan, print
 * forms, or have ShellViewModel show the counter, a sibling or new admission form, or the student
 * profile. The records and the guardian item at the end wrap API data for list display.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;

namespace DraraRix.Desktop.ViewModels;

public sealed record GuardianLine(string Name, string Detail, string Separator);

public sealed record AdmittedDueItem(AdmittedDue D)
{
    /// <summary>
    /// Appends " · " plus the month and year when PeriodMonth parses with the invariant culture;
    /// otherwise only the head text is returned.
    /// </summary>
    public string Head
    {
        get
        {
            string main = L.Instance.Get(D.Head);
            string period = System.DateOnly.TryParse(D.PeriodMonth, System.Globalization.CultureInfo.InvariantCulture, out var pm)
                ? " · " + pm.ToString("MMM yyyy", L.Instance.Culture)
                : "";
            return main + period;
        }
    }
    /// <summary>
    /// When DueOn does not parse as a date, the raw DueOn string is used unchanged.
    /// </summary>
    public string DueText => "· " + L.T("due :date", ("date", System.DateOnly.TryParse(D.DueOn, System.Globalization.CultureInfo.InvariantCulture, out var d)
        ? d.ToString("dd MMM", L.Instance.Culture)
        : D.DueOn));
    public decimal Balance => D.Balance;
}

/// <summary>
/// Admitted — the single hub reached from a completed admission. Everything
/// done for the student afterwards begins on this screen.
/// </summary>
public sealed partial class AdmissionDoneViewModel : ObservableObject, IPage
{
    readonly DraraRixApi _api;
    readonly System.IServiceProvider _services;
    readonly DocumentPrinter _printer;

    /// <summary>System guid of the admitted student.</summary>
    public string StudentId { get; set; } = "";

    public string Key => "admissions";
    public string Title => "Admitted";
    [ObservableProperty] private AdmissionComplete? _a;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _busy;

    /// <summary>
    /// The derived properties have no backing fields, so change notifications for them are raised
    /// here. Any new property computed from A must be added to this list or its bindings will not
    /// refresh.
    /// </summary>
    partial void OnAChanged(AdmissionComplete? value)
    {
        foreach (var name in new[] { nameof(Subtitle), nameof(Initials), nameof(Meta), nameof(Guardians), nameof(HasGuardians),
                                     nameof(Dues), nameof(HasDues), nameof(Payable), nameof(HasChallan), nameof(CanIssue), nameof(OpenChallanText) })
            OnPropertyChanged(name);
    }

    public string Subtitle => A is null ? "" : A.Student.FullName + " · " + A.Student.AdmissionNo;
    /// <summary>
    /// Takes the first character of at most the first two words, so "Ab Cd Ef" gives "AC"; repeated
    /// spaces are skipped, and an empty name gives "".
    /// </summary>
    public string Initials => A is null ? "" : string.Concat(
        A.Student.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w[0]));

    public string Meta
    {
        get
        {
            if (A is not { } a) return "";
            var s = a.Student;
            // The roll segment is left out when RollNo is null or empty, and a null family code
            // becomes an empty string.
            return $"{s.AdmissionNo} · {s.Section}" +
                   (string.IsNullOrEmpty(s.RollNo) ? "" : " · " + L.Instance.Get("Roll") + " " + s.RollNo)
                 + " · " + L.T("Family :code", ("code", s.FamilyCode ?? ""));
        }
    }

    /// <summary>
    /// Every guardian except the last gets a comma separator, so three guardians give ",", "," and
    /// "". A new list is built on each read.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<GuardianLine> Guardians => A is null
        ? new System.Collections.Generic.List<GuardianLine>()
        : A.Guardians.Select((g, i) => new GuardianLine(g.FullName,
            "(" + L.Instance.Get(g.Relation) + (string.IsNullOrEmpty(g.Phone) ? "" : ", " + g.Phone) + ")",
            i < A.Guardians.Count - 1 ? "," : "")).ToList();
    public bool HasGuardians => Guardians.Count > 0;

    public System.Collections.Generic.IReadOnlyList<AdmittedDueItem> Dues => A is null
        ? new System.Collections.Generic.List<AdmittedDueItem>()
        : A.Dues.Select(d => new AdmittedDueItem(d)).ToList();
    public bool HasDues => Dues.Count > 0;

    public decimal Payable => A?.Summary.Payable ?? 0m;
    public bool HasChallan => A?.Challan is not null;
    /// <summary>
    /// Issuing needs three things: no existing challan, the CanChallan flag set on the loaded
    /// admission, and at least one due.
    /// </summary>
    public bool CanIssue => A is { Challan: null } a && a.CanChallan && HasDues;
    public string OpenChallanText => A?.Challan is not { } c ? "" : L.T("Open challan :no", ("no", c.ChallanNo));

    public AdmissionDoneViewModel(DraraRixApi api, System.IServiceProvider services, DocumentPrinter printer)
        => (_api, _services, _printer) = (api, services, printer);

    /// <summary>
    /// If the call throws ApiException, A keeps its previous value and only Error changes. Other
    /// exception types propagate to the caller.
    /// </summary>
    public async Task LoadAsync()
    {
        Error = null;
        try { A = await _api.AdmissionCompleteAsync(StudentId); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>Issues the admission's first challan and opens its printable on screen.</summary>
    [RelayCommand]
    private async Task IssueChallanAsync()
    {
        // Busy is reset in the finally block, so it clears even when the issue call fails.
        Error = null; Busy = true;
        try
        {
            var issued = await _api.FirstChallanAsync(StudentId);
            // Reloading refreshes A, so HasChallan and CanIssue change before the document window
            // opens. If the issued result has no SnapshotId, no window opens.
            await LoadAsync();   // the voucher number now reads as issued
            if (issued.SnapshotId is { } id)
                await DocumentWindow.OpenAsync(System.Windows.Application.Current.MainWindow, _printer, id);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task PrintFormAsync(string? which)
    {
        Error = null;
        // A null command parameter falls back to "both".
        try { await AdmissionFormPrint.OpenAsync(_api, _printer, StudentId, which ?? "both"); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private async Task OpenChallanAsync()
    {
        // Returns without doing anything when there is no challan or it has no SnapshotId.
        if (A?.Challan?.SnapshotId is not { } id) return;
        try { await DocumentWindow.OpenAsync(System.Windows.Application.Current.MainWindow, _printer, id); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>Opens the counter page pre-filled with the admission no,
    /// ready to receive the first payment on this student.</summary>
    [RelayCommand]
    private async Task CollectAsync()
    {
        var shell = _services.GetRequiredService<ShellViewModel>();
        await shell.OpenAsync("counter");
        // The query is set only after navigation completes, and only if the shell's current page
        // is a CounterViewModel. If A is null, the counter opens empty.
        if (shell.Page is CounterViewModel c && A is not null) c.Query = A.Student.AdmissionNo;
    }

    /// <summary>A fresh admission for the next child of this same family.</summary>
    [RelayCommand]
    private async Task SiblingAsync()
    {
        var vm = _services.GetRequiredService<AdmissionFormViewModel>();
        // When A is not loaded, FamilyCode is null and the form starts without a family.
        vm.FamilyCode = A?.Student.FamilyCode;
        await _services.GetRequiredService<ShellViewModel>().ShowAsync(vm);
    }

    /// <summary>
    /// Resolves a form from the container and sets no family code on it.
    /// </summary>
    [RelayCommand] private Task NewAdmissionAsync()
        => _services.GetRequiredService<ShellViewModel>().ShowAsync(_services.GetRequiredService<AdmissionFormViewModel>());

    /// <summary>Opens the full student profile for this admitted student.</summary>
    [RelayCommand]
    private async Task ProfileAsync()
    {
        var vm = _services.GetRequiredService<StudentViewModel>();
        vm.StudentId = StudentId;
        await _services.GetRequiredService<ShellViewModel>().ShowAsync(vm);
    }
}

public sealed record AdmissionSectionItem(AdmissionSection S)
{
    public string Id => S.Id;
    /// <summary>
    /// Only the exact value "urdu" selects the Urdu medium label. Any other value, including null,
    /// selects English medium.
    /// </summary>
    public string Label => S.Label + " · " + L.Instance.Get(S.Medium == "urdu" ? "Urdu medium" : "English medium");
    /// <summary>
    /// Returns Label, so a control that shows this item without a template displays the label text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed partial class FamilyGuardianItem : ObservableObject
{
    readonly AdmissionGuardianChoice _g;
    [ObservableProperty] private bool _on;

    /// <summary>
    /// Each guardian starts selected; On is set through the field, so no change notification is
    /// raised.
    /// </summary>
    public FamilyGuardianItem(AdmissionGuardianChoice g) { _g = g; _on = true; }

    public string Id => _g.Id;
    public string Name => _g.FullName;
    public string Meta => "· " + L.Instance.Get(_g.Relation)
                        + (string.IsNullOrEmpty(_g.Phone) ? "" : " · " + _g.Phone);
}
