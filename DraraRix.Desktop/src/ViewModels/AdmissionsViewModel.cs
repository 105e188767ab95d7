/*
 * Backs the admissions register: a paged, searchable list of learners, plus commands that open the
 * admission form or one learner's page in the shell. A ListPager drives every fetch through
 * FetchAsync. Each fetch sends the trimmed query along with the pager's own query state, replaces
 * Rows with wrapped rows and updates CanAdmit, which in turn refreshes the page actions. Editing
 * Query tells the pager to reset.
 */
namespace DraraRix.Desktop.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

// One learner, presentable: the "X · Roll No" line on the register.
public sealed class AdmissionRowItem(AdmissionRow r)
{
    public string Id => r.Id;
    public string AdmissionNo => r.AdmissionNo;
    public string Name => r.FullName;
    public string NameUr => r.FullNameUr;
    public string Father => r.FatherName;
    /// <summary>
    /// The roll number is appended only when it is non-empty: section "7-B" with roll "12" gives
    /// "7-B · 12", and a null or empty roll gives just "7-B".
    /// </summary>
    public string ClassText => r.Section + (r.RollNo is { Length: > 0 } r2 ? " · " + r2 : "");
    public string FamilyCode => r.FamilyCode;
    public string AdmittedText => Dates.Short(r.AdmittedOn);
    public bool Active => r.Status == "active";
    /// <summary>
    /// Status is title-cased before the lookup, so "active" is looked up as "Active".
    /// </summary>
    public string StatusText => L.Instance.Get(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(r.Status));
}

// The Admissions desk: search, register, and a way to admit.
public sealed partial class AdmissionsViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    [ObservableProperty] private bool _canAdmit;
    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _query = "";

    public string Key => "admissions";
    public string Title => "Admissions";
    public string Subtitle => "Admission register — newest first";
    /// <summary>
    /// Offered only when the last fetch reported CanAdmit; OnCanAdmitChanged raises the change
    /// notice for this list.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => CanAdmit
        ? [new PageAction("New admission", "user-plus", NewCommand, Primary: true)]
        : [];

    public ObservableCollection<AdmissionRowItem> Rows { get; } = [];

    private ListPager? _pager;
    /// <summary>
    /// Created on first use, with FetchAsync as its fetch callback.
    /// </summary>
    public ListPager Pager => _pager ??= new(FetchAsync);

    public string EmptyText => L.Instance.Get(Query.Trim().Length > 0 ? "No admissions match." : "No students admitted yet.");

    partial void OnCanAdmitChanged(bool value) => OnPropertyChanged(nameof(Actions));

    partial void OnQueryChanged(string value)
    {
        OnPropertyChanged(nameof(EmptyText));
        // The returned task is not awaited, so the setter returns before the reset finishes.
        Pager.ResetAsync();
    }

    public Task LoadAsync() => Pager.ReloadAsync();

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            // A blank or whitespace-only query is sent as null rather than as an empty filter.
            var q = string.IsNullOrWhiteSpace(Query) ? null : Query.Trim();
            var d = await api.AdmissionsAsync(Pager.Query with { Q = q }, ct);
            // A cancelled fetch leaves Rows and the pager untouched, but the finally block still
            // sets Loaded.
            if (ct.IsCancellationRequested) return;
            Pager.Apply(d.List, d.Rows.Count);
            Rows.Clear();
            foreach (var r in d.Rows) Rows.Add(new AdmissionRowItem(r));
            CanAdmit = d.CanAdmit;
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Loaded = true; }
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        var host = services.GetRequiredService<ShellViewModel>();
        await host.ShowAsync(services.GetRequiredService<AdmissionFormViewModel>());
    }

    [RelayCommand]
    private async Task OpenAsync(string id)
    {
        var host = services.GetRequiredService<ShellViewModel>();
        var page = services.GetRequiredService<AdmissionDoneViewModel>();
        // The id is assigned before the page is shown.
        page.StudentId = id;
        await host.ShowAsync(page);
    }
}
