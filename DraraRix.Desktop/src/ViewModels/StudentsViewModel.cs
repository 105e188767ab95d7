/*
 * Drives a paged student list. Changes to the query, class, sort or overdue filter call Refilter,
 * which resets the ListPager built with FetchAsync as its fetch callback. FetchAsync builds
 * StudentFilters from the current state, loads one page and refills Rows, Statuses, CanFees and,
 * on the first load only, Sections. _loading stops Refilter from firing while FetchAsync or
 * ClearAsync writes filter properties itself. Export walks every page, 100 rows at a time, with
 * the same filters and writes one CSV file. Opening a student or admitting one goes through the
 * ShellViewModel taken from the service provider.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The Students directory: a paged roll with search, class, sort, status and overdue filters, status tabs
/// with counts, and CSV export. Any filter change refetches from the first page; the fees column shows only when
/// the server allows it.</summary>
public sealed partial class StudentsViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Its empty Id is what Filters and Filtered read as "no class filter".
    /// </summary>
    private static readonly SectionOption AllClasses = new("", L.Instance.Get("All classes"), null);

    private readonly DraraRixApi api;
    private readonly IServiceProvider services;
    /// <summary>
    /// Stays null until the first successful fetch, so Subtitle is empty until then.
    /// </summary>
    private StudentList? _list;

    [ObservableProperty]
    private string _query = "";
    [ObservableProperty]
    private SectionOption? _section;
    [ObservableProperty]
    private string _sort = "class";
    [ObservableProperty]
    private bool _owes;

    [ObservableProperty]
    private string _status = "active";

    [ObservableProperty]
    private bool _canFees;

    [ObservableProperty]
    private string? _error;

    private bool _loading;

    public StudentsViewModel(DraraRixApi api, IServiceProvider services)
    {
        this.api = api;
        this.services = services;
        Pager = new ListPager(FetchAsync);
    }

    public string Key => "students";
    public string Title => "Students";
    /// <summary>
    /// For example, a Total of 1234 with Status "active" fills ":n active students" with "1,234".
    /// </summary>
    public string Subtitle => _list is null ? "" : L.T(
        Status == "all" ? ":n students" : ":n " + Status + " students",
        ("n", _list.Total.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture))) +
            (Owes ? " " + L.Instance.Get("with overdue fees") : "") +
            " · " + L.Instance.Get("click a student for the full profile");

    public IReadOnlyList<PageAction> Actions =>
        [new PageAction("Admit student", "user-plus", AdmitCommand, Primary: true)];

    public IReadOnlyList<KeyValuePair<string, string>> Sorts { get; } =
    [
        new("class", L.Instance.Get("Class & roll")),
        new("name", L.Instance.Get("Name")),
        new("admission", L.Instance.Get("Admission no")),
        new("newest", L.Instance.Get("Newest admissions")),
    ];

    public ObservableCollection<StudentRowItem> Rows { get; } = new();
    public ObservableCollection<SectionOption> Sections { get; } = new();
    public ObservableCollection<StatusTab> Statuses { get; } = new();
    public ListPager Pager { get; }

    /// <summary>
    /// A zero width hides the fees column when the server does not allow fees.
    /// </summary>
    public GridLength FeesWidth => CanFees ? new GridLength(1.1, GridUnitType.Star) : new GridLength(0);

    /// <summary>Whether the search, the class or the overdue filter narrows the roll.</summary>
    public bool Filtered => Query.Length > 0 || !string.IsNullOrEmpty(Section?.Id) || Owes;

    partial void OnQueryChanged(string value) => Refilter();
    partial void OnSectionChanged(SectionOption? value) => Refilter();
    partial void OnSortChanged(string value) => Refilter();
    partial void OnOwesChanged(bool value) => Refilter();
    partial void OnCanFeesChanged(bool value) => OnPropertyChanged(nameof(FeesWidth));

    private void Refilter()
    {
        // Skips property writes made by FetchAsync or ClearAsync, such as Section ??= AllClasses
        // on the first load, which would otherwise start another reset.
        if (_loading) return;
        OnPropertyChanged(nameof(Filtered));
        _ = Pager.ResetAsync();
    }

    /// <summary>Reloads the current page.</summary>
    public Task LoadAsync() => Pager.ReloadAsync();

    /// <summary>
    /// A blank query and an empty section id are sent as null. The third filter is always null
    /// here.
    /// </summary>
    private StudentFilters Filters(int page, int perPage)
    {
        var q = Query.Trim();
        return new StudentFilters(
            q.Length > 0 ? q : null,
            string.IsNullOrEmpty(Section?.Id) ? null : Section!.Id,
            null,
            Status,
            Owes,
            Sort,
            page,
            perPage);
    }

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            var list = await api.StudentsAsync(Filters(Pager.Page, Pager.PerPage), ct);
            // Dropping a cancelled answer keeps it from overwriting the results of a newer
            // request.
            if (ct.IsCancellationRequested) return;

            _loading = true;
            _list = list;
            CanFees = list.CanFees;
            // Sections are filled only once. Later answers' section lists are ignored.
            if (Sections.Count == 0)
            {
                Sections.Add(AllClasses);
                foreach (var s in list.Sections) Sections.Add(s);
                Section ??= AllClasses;
            }

            Pager.Apply(list.List, list.Rows.Count);
            Rows.Clear();
            foreach (var row in list.Rows) Rows.Add(new StudentRowItem(row));

            // The tabs' counts come from the same answer as the list; "all" has no bucket of its own and sums the rest.
            Statuses.Clear();
            foreach (var (key, label) in new[]
                     {
                         ("active", "Active"), ("withdrawn", "Withdrawn"),
                         ("transferred", "Transferred"), ("graduated", "Graduated"), ("all", "All"),
                     })
            {
                // GetValueOrDefault gives 0 for statuses missing from Counts. Counts {active:120,
                // withdrawn:5} show All 125 and Transferred 0.
                Statuses.Add(new StatusTab(
                    key,
                    label,
                    key == "all" ? list.Counts.Values.Sum() : list.Counts.GetValueOrDefault(key),
                    key == Status));
            }

            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(Filtered));
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
        finally
        {
            // Reset even on error, or later filter changes would never refetch.
            _loading = false;
        }
    }

    [RelayCommand]
    private Task StatusAsync(string key)
    {
        // Status has no change hook calling Refilter, so the reset is made here.
        Status = key;
        return Pager.ResetAsync();
    }

    [RelayCommand]
    private Task ClearAsync()
    {
        // While loading, the three writes don't refilter; a single reset follows.
        _loading = true;
        (Query, Section, Owes) = ("", AllClasses, false);
        _loading = false;
        return Pager.ResetAsync();
    }

    [RelayCommand]
    private async Task OpenAsync(string id)
    {
        // A fresh StudentViewModel is resolved, and its StudentId is set before it is shown.
        var page = services.GetRequiredService<StudentViewModel>();
        page.StudentId = id;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(page);
    }

    [RelayCommand]
    private Task AdmitAsync() => services.GetRequiredService<ShellViewModel>().OpenAsync("admissions");

    [RelayCommand]
    private async Task ExportAsync()
    {
        // The status is part of the suggested name, for example "students-active.csv".
        var dialog = new SaveFileDialog { FileName = "students-" + Status + ".csv", Filter = "CSV|*.csv" };
        if (dialog.ShowDialog() != true) return;

        var sb = new StringBuilder(
            "admission_no,full_name,full_name_ur,father_name,gender,class,roll_no,family_code,status,admitted_on,guardian,phone,attendance" +
            (CanFees ? ",overdue,outstanding" : "") + "\n");
        try
        {
            // Stops once the page reaches list.List.Pages. With zero pages it still stops after
            // page 1. There is no cancellation.
            for (var page = 1;; page++)
            {
                var list = await api.StudentsAsync(Filters(page, 100));
                foreach (var r in list.Rows)
                {
                    sb.AppendJoin(',', new object?[]
                    {
                        r.AdmissionNo, r.FullName, r.FullNameUr, r.FatherName, r.Gender, r.Class, r.RollNo, r.FamilyCode,
                        r.Status, r.AdmittedOn, r.Guardian, r.Phone, r.Attendance,
                    }.Select(CsvField));
                    // Fees columns are added only when CanFees is set, matching the header. The
                    // value comes from the last list fetch, not from the export pages.
                    if (CanFees)
                        sb.Append(',').Append(CsvField(r.Overdue)).Append(',').Append(CsvField(r.Outstanding));
                    sb.Append('\n');
                }
                if (page >= list.List.Pages) break;
            }
            // The whole file is built in memory first, so a failing page writes nothing.
            // UTF8Encoding(true) emits a byte-order mark.
            await File.WriteAllTextAsync(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = e.Message;
        }
    }

    /// <summary>
    /// Every field is quoted, with inner quotes doubled, so Ali "B" becomes "Ali ""B""". Null
    /// becomes "".
    /// </summary>
    private static string CsvField(object? v) => "\"" + (v?.ToString() ?? "").Replace("\"", "\"\"") + "\"";
}
