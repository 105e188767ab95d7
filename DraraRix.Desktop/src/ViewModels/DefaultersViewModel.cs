/*
 * Loads the overdue-balances report from the API one page at a time, shows it as rows and
 * per-bucket totals, and can export every page of it as CSV. Loading, searching, regrouping and
 * changing section all go through the ListPager, which is given FetchAsync as its fetch callback.
 * FetchAsync fills the section list on the first load, fetches the page and assigns Report.
 * Assigning Report rebuilds Rows and Totals and raises change notices for the text properties that
 * read it. The export fetches every page again using the shown report's date and grouping, then
 * writes a header, one line per row and a totals line.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Money page — who still owes, and how late. A family/student grouping the accountant flips, a section filter,
/// a search, and a drill-down to any student's ledger. The aging buckets arrive as totals from the server.
/// </summary>
public sealed partial class DefaultersViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;
    private readonly IServiceProvider services;

    public ObservableCollection<DefaulterItem> Rows { get; } = [];
    public ObservableCollection<DefaulterBucket> Totals { get; } = [];
    public ObservableCollection<SectionOption> Sections { get; } = [];
    /// <summary>
    /// Its Id is empty, and SectionId turns an empty Id into null, so choosing it sends no section
    /// filter.
    /// </summary>
    private readonly SectionOption AllSections = new("", L.Instance.Get("All sections"));

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private DateTime? _asOf = DateTime.Today;
    [ObservableProperty] private bool _byFamily;
    /// <summary>
    /// Stays null until the first FetchAsync assigns it with ??=; that assignment's change handler
    /// is silenced by _quiet.
    /// </summary>
    [ObservableProperty] private SectionOption _section = null!;
    [ObservableProperty] private DefaultersReport? _report;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _loaded;
    /// <summary>
    /// True while FetchAsync fills Sections, so the Section assignment there does not call Reload
    /// and reset the pager from inside its own fetch.
    /// </summary>
    private bool _quiet;

    public DefaultersViewModel(DraraRixApi api, IServiceProvider services)
    {
        this.api = api;
        this.services = services;
        Pager = new ListPager(FetchAsync);
    }

    public ListPager Pager { get; }

    /// <summary>"Nobody had an overdue balance on this date." / "No defaulters match this search."</summary>
    public string EmptyText => L.Instance.Get(string.IsNullOrWhiteSpace(Query)
        ? "Nobody had an overdue balance on this date."
        : "No defaulters match this search.");

    public string Key => "monthly";
    public string Title => "Defaulters & overdue aging";
    public string Subtitle => "Overdue balances by age, as of a date — oldest debts first";

    public IReadOnlyList<PageAction> Actions =>
    [
        new PageAction("Export CSV", "file-csv", ExportCommand)
    ];

    /// <summary>Everything overdue as of the date, PKR.</summary>
    public decimal TotalOverdue => Report?.Totals.GetValueOrDefault("overdue") ?? 0;
    /// <summary>"3 families" / "3 students".</summary>
    public string CountText => Report is { } r ? L.T(r.ByFamily ? ":n families" : ":n students", ("n", r.Count)) : "";
    /// <summary>FAMILY / STUDENT.</summary>
    public string NameHead => L.Instance.Get(Report?.ByFamily == true ? "Family" : "Student").ToUpperInvariant();
    /// <summary>CHILDREN · CLASSES / CLASS — the cell carries both, so the head says both.</summary>
    public string ClassHead => L.Instance.Get(Report?.ByFamily == true ? "Children · classes" : "Class").ToUpperInvariant();
    /// <summary>The four aging column heads, from the server's own labels.</summary>
    public IReadOnlyList<string> BucketHeads =>
        (Report?.Buckets.Values.ToList() ?? ["1–30 days", "31–60 days", "61–90 days", "Over 90 days"])
        .Select(b => L.Instance.Get(b).ToUpperInvariant()).ToList();
    /// <summary>Campus · "overdue as of 13 Sep 2026" · PKR · generated dd/MM/yyyy hh:mm tt · live from the campus ledger.</summary>
    public string MetaText => Report is { } r
        ? string.Join(" · ",
            r.Campus,
            L.T("overdue as of :date", ("date", DateOnly.ParseExact(r.AsOf, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                .ToString("dd MMM yyyy", L.Instance.Culture))),
            "PKR",
            L.T("generated :time", ("time", DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(5))
                .ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture))),
            L.Instance.Get("live from the campus ledger"))
        : "";

    partial void OnQueryChanged(string value)
    {
        Pager.ResetAsync();
    }

    /// <summary>Flipping family↔student re-renders from the server — a different count, a different cell.</summary>
    partial void OnByFamilyChanged(bool value) => Reload();
    partial void OnSectionChanged(SectionOption value) => Reload();

    /// <summary>
    /// Buckets maps a bucket key to its label; a key missing from Totals or from a row counts as 0.
    /// Each row gets its own list in the report's bucket order, so its cells line up with
    /// BucketHeads. For example, a row holding only d90p = 5000 gets four cells, 0, 0, 0 and 5000,
    /// and only the last is flagged as over 90 days.
    /// </summary>
    partial void OnReportChanged(DefaultersReport? value)
    {
        Rows.Clear();
        Totals.Clear();
        if (value is not null)
        {
            foreach (var (key, label) in value.Buckets)
                Totals.Add(new DefaulterBucket(label, value.Totals.GetValueOrDefault(key), key == "d90p"));
            foreach (var row in value.Rows)
                Rows.Add(new DefaulterItem(row,
                    value.Buckets.Select(b => new DefaulterBucket(b.Value, row.Buckets.GetValueOrDefault(b.Key), b.Key == "d90p")).ToList(),
                    value.ByFamily));
        }
        // These properties are computed from Report and have no backing fields, so the view only
        // rereads them when notified here.
        foreach (var name in new[] { nameof(EmptyText), nameof(TotalOverdue), nameof(CountText), nameof(NameHead),
                     nameof(ClassHead), nameof(BucketHeads), nameof(MetaText) })
            OnPropertyChanged(name);
    }

    private void Reload()
    {
        // Skipped during the first section load; see _quiet.
        if (!_quiet)
        {
            Pager.ResetAsync();
        }
    }

    public Task LoadAsync() => Pager.ReloadAsync();

    /// <summary>
    /// A cleared date picker sends no date at all.
    /// </summary>
    private DateOnly? AsOfDate => AsOf is { } d ? DateOnly.FromDateTime(d) : null;
    private string? SectionId => Section?.Id is { Length: > 0 } id ? id : null;

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            // Runs only while the list is empty. If the class list can't be read, only "All
            // sections" is added, the count becomes 1, and the list is not requested again.
            if (Sections.Count == 0)
            {
                _quiet = true;
                Sections.Add(AllSections);
                try { foreach (var s in await api.SectionsAsync()) Sections.Add(s); }
                catch (ApiException) { /* Classes unreadable — report over everyone */ }
                Section ??= AllSections;
                _quiet = false;
            }
            // Takes the pager's page settings and replaces only the search text with the current
            // Query.
            var data = await api.DefaultersAsync(AsOfDate, ByFamily, SectionId, Pager.Query with { Q = Query }, ct);
            // If the token was cancelled while the call ran, the result is dropped and the pager,
            // Report and Loaded stay as they were.
            if (ct.IsCancellationRequested) return;
            Pager.Apply(data.List, data.Rows.Count);
            Report = data;
            Loaded = true;
        }
        catch (ApiException e)
        {
            // Only API failures are caught here; any other exception leaves the method.
            Error = ApiErrorText.Text(e);
        }
        finally
        {
            _quiet = false;
        }
    }

    [RelayCommand] private Task ApplyAsync() => Pager.ResetAsync();
    /// <summary>
    /// Any argument other than "family" switches to the per-student grouping.
    /// </summary>
    [RelayCommand] private void Group(string by) => ByFamily = by == "family";

    [RelayCommand]
    private async Task OpenAsync(string? studentId)
    {
        if (studentId is null) return;
        var student = services.GetRequiredService<StudentViewModel>();
        // The id is set before the page is shown, so the student page already knows which ledger
        // to load when it opens.
        student.StudentId = studentId;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(student);
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        // The export writes the report on screen, every page of it.
        if (Report is not { } shown) return;
        var dialog = new SaveFileDialog
        {
            FileName = "defaulters-" + (shown.ByFamily ? "families-" : "") + shown.AsOf + ".csv",
            Filter = "CSV|*.csv",
        };
        if (dialog.ShowDialog() != true) return;

        var all = new List<DefaulterRow>();
        // Ends up holding the last page fetched; its Buckets and Totals supply the header columns
        // and the totals line.
        DefaultersReport r;
        try
        {
            // Asks for 100 rows per page, starting at page 1, and stops once page reaches
            // List.Pages. For example, 250 rows give 3 pages and 3 calls; a report with 0 pages
            // stops after the first call. The date and grouping come from the shown report, while
            // the section and search are the current ones.
            for (var page = 1; ; page++)
            {
                r = await api.DefaultersAsync(
                    DateOnly.ParseExact(shown.AsOf, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    shown.ByFamily, SectionId, new PageQuery(page, 100, null, null, Query));
                all.AddRange(r.Rows);
                if (page >= r.List.Pages) break;
            }
        }
        catch (ApiException fail) { Error = ApiErrorText.Text(fail); return; }

        var csv = new StringBuilder();
        // Grouped by student, the header is student, admission_no, class, months, the bucket
        // labels, overdue, advance_held, oldest_days. Grouped by family, the null entry becomes a
        // children column after family_code; nulls are removed by the Where.
        csv.AppendJoin(',', new object?[] { r.ByFamily ? "family" : "student",
            r.ByFamily ? "family_code" : "admission_no", r.ByFamily ? "children" : null,
            "class", "months" }.Where(h => h is not null).Concat(r.Buckets.Values).Concat<object?>(["overdue", "advance_held", "oldest_days"])
            .Select(Cell)).Append('\n');
        foreach (var d in all)
        {
            // Cells are added in the same order as the header, with the children list only when
            // grouped by family.
            List<object?> line = [d.Name, d.Ref];
            if (r.ByFamily) line.Add(string.Join(", ", d.Students));
            line.Add(d.Section);
            line.Add(string.Join(", ", d.Months));
            line.AddRange(r.Buckets.Keys.Select(k => (object?)d.Buckets.GetValueOrDefault(k)));
            line.AddRange([d.Overdue, d.Advance, d.OldestDays]);
            csv.AppendJoin(',', line.Select(Cell)).Append('\n');
        }
        // Blank cells pad out the name, ref, optional children, class and months columns, so each
        // bucket total lands under its bucket column. Only overdue is totalled; advance and oldest
        // days stay blank.
        List<object?> totals = ["Total", ""]; if (r.ByFamily) totals.Add("");
        totals.AddRange(["", ""]);
        totals.AddRange(r.Buckets.Keys.Select(k => (object?)r.Totals.GetValueOrDefault(k)));
        totals.AddRange([r.Totals.GetValueOrDefault("overdue"), "", ""]);
        csv.AppendJoin(',', totals.Select(Cell)).Append('\n');

        // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs detect
        // UTF-8 for non-ASCII names.
        try { await File.WriteAllTextAsync(dialog.FileName, csv.ToString(), new UTF8Encoding(true)); }
        catch (Exception fail) when (fail is IOException or UnauthorizedAccessException) { Error = fail.Message; }
    }

    /// <summary>RFC 4180: every cell quoted; quotes doubled.</summary>
    private static string Cell(object? v)
    {
        // Decimals are formatted with the invariant culture and at most two decimals, so 1234.5
        // becomes 1234.5 and 1200.00 becomes 1200, with no group separators to clash with the
        // commas.
        var s = v switch
        {
            null => "",
            decimal d => d.ToString("0.##", CultureInfo.InvariantCulture),
            _ => v.ToString() ?? "",
        };
        // A value He said "hi" is written as "He said ""hi""".
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
