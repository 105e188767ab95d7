/*
 * Drives the school setup checklist page. LoadAsync fetches a SetupPage from the API, and each
 * command that changes server state (adding a section, saving bank details) replaces Setup with
 * the page the server returns. Assigning Setup runs OnSetupChanged, which refreshes every computed
 * property and copies any saved bank details into the form. API failures become Error text, except
 * IBAN-related failures on bank save, which go to IbanError. GoAsync navigates through the
 * ShellViewModel resolved from the service provider.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class SetupChecklistViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;

    public SetupChecklistViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
        // These defaults equal the values of the first entries in Mediums and Shifts, so the form
        // starts on a listed option.
        SectionName = "A"; Medium = "english"; Shift = "morning";
        BankName = ""; BranchName = ""; AccountTitle = ""; AccountNo = ""; Iban = "";
    }

    [ObservableProperty] private SetupPage? _setup;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _notice;

    // form
    [ObservableProperty] private SetupClass? _class;
    [ObservableProperty] private string _sectionName;
    [ObservableProperty] private string _medium;
    [ObservableProperty] private string _shift;

    [ObservableProperty] private string _bankName;
    [ObservableProperty] private string _branchName;
    [ObservableProperty] private string _accountTitle;
    [ObservableProperty] private string _accountNo;
    [ObservableProperty] private string _iban;
    [ObservableProperty] private string? _ibanError;

    public string Key => "setup";
    public string Title => "Set up your school";
    public string Subtitle => "Four steps to the first printed challan";

    public IReadOnlyList<SetupOption> Mediums
        => [new("english", L.Instance.Get("English")), new("urdu", L.Instance.Get("Urdu"))];
    public IReadOnlyList<SetupOption> Shifts
        => [new("morning", L.Instance.Get("Morning")), new("evening", L.Instance.Get("Evening"))];

    public IReadOnlyList<SetupClass> Classes => Setup?.Classes ?? [];

    public string DoneText => Setup is { } page
        ? L.T(":done of :total done", ("done", page.Steps.Count(x => x.Done)), ("total", page.Steps.Count))
        : "";

    /// <summary>
    /// Fraction of steps done, or 0 when there is no page or no steps, which avoids dividing by
    /// zero. For example, 3 of 4 steps done gives 0.75, so DoneW is 0.75* and LeftW is 0.25* of the
    /// bar.
    /// </summary>
    private double Share => Setup is { Steps.Count: > 0 } p ? p.Steps.Count(x => x.Done) / (double)p.Steps.Count : 0;
    public GridLength DoneW => new(Share, GridUnitType.Star);
    public GridLength LeftW => new(1 - Share, GridUnitType.Star);

    public string TrialText => Setup?.Trial is { } t ? L.T("Trial · :n days left", ("n", t.DaysLeft)) : "";

    public IReadOnlyList<SetupStepRow> Steps
    {
        get
        {
            var p = Setup; if (p is null) return [];
            // The first step not yet done is the one flagged as next, and each row also gets its
            // position in the list.
            var next = p.Steps.FirstOrDefault(x => !x.Done)?.Key;
            return p.Steps.Select((x, i) => new SetupStepRow(x, i, x.Key == next)).ToList();
        }
    }

    public string SectionsCount => L.T(":n created", ("n", Setup?.Sections.Count ?? 0));
    public string SectionsLine => Setup is null ? "" : string.Join(" · ",
        Setup.Sections.Select(x => $"{x.Label} ({L.Instance.Get(x.Medium == "urdu" ? "Urdu" : "English")})"));

    public bool HasBank => Setup?.Bank is not null;
    public string BankButton => L.Instance.Get(HasBank ? "Update bank" : "Save bank");

    partial void OnSetupChanged(SetupPage? value)
    {
        // An empty property name tells bindings that all properties changed. The computed getters
        // such as Steps, DoneText and DoneW raise no notifications of their own, so this is what
        // refreshes them.
        OnPropertyChanged(string.Empty);
        // A class the user already picked is kept across reloads; the first class is chosen only
        // when none is selected.
        Class ??= value?.Classes.FirstOrDefault();
        // The bank fields are overwritten only when the server has a bank record; otherwise
        // whatever the user typed stays.
        if (value?.Bank is { } b)
        {
            BankName = b.BankName; BranchName = b.BranchName ?? "";
            AccountTitle = b.AccountTitle; AccountNo = b.AccountNo; Iban = b.Iban ?? "";
        }
    }

    // ── data ──
    public async Task LoadAsync()
    {
        Error = null;
        try { Setup = await _api.SetupAsync(); }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand]
    private async Task AddSectionAsync()
    {
        if (Class is null || string.IsNullOrWhiteSpace(SectionName)) return;
        // Clears old messages so a stale notice or error is not shown next to the new result.
        Error = Notice = null;
        try
        {
            var r = await _api.AddSetupSectionAsync(Class.Id, SectionName.Trim(), Medium, Shift);
            Notice = L.Error(r.Message, r.Template, r.Args);
            Setup = r.Page;
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand]
    private async Task SaveBankAsync()
    {
        Error = Notice = IbanError = null;
        try
        {
            var r = await _api.SaveSetupBankAsync(new NewSetupBank(
                BankName.Trim(), AccountTitle.Trim(), AccountNo.Trim(), N(BranchName), null, N(Iban)));
            Notice = L.Error(r.Message, r.Template, r.Args);
            Setup = r.Page;
        }
        catch (ApiException e) when (e.Code.Contains("iban", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("IBAN"))
        { IbanError = L.Instance.Get("IBAN must look like PK36MEZN0001010102030405."); }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    private static string? N(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    [RelayCommand]
    private async Task GoAsync(SetupStepRow row)
    {
        var shell = _services.GetRequiredService<ShellViewModel>();
        // Only the admission-create route opens the admission form directly; any other step route
        // opens the page keyed "admissions".
        if (row.S.Route == "app.admissions.create")
            await shell.ShowAsync(_services.GetRequiredService<AdmissionFormViewModel>());
        else
            await shell.OpenAsync("admissions");
    }
}
