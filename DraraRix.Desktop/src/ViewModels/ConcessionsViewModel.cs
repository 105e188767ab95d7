using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class ConcessionsViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;
    private readonly IServiceProvider services;

    public ConcessionsViewModel(DraraRixApi api, IServiceProvider services)
    {
        this.api = api;
        this.services = services;
        Pager = new ListPager(FetchAsync);
    }

    public string Key => "concessions";
    public string Title => "Concessions";
    public string Subtitle =>
        "Sibling, staff-child and scholarship discounts — applied when dues are raised, every one with a reason and who approved it";

    public ObservableCollection<ConcessionItem> Rows { get; } = [];
    public ObservableCollection<Choice> Heads { get; } = [];
    public ObservableCollection<StudentHit> StudentResults { get; } = [];
    public ListPager Pager { get; }

    public string EmptyText => L.Instance.Get(
        string.IsNullOrWhiteSpace(Query) ? "No concessions yet." : "No concessions match this search.");

    /// <summary>The kinds of concession the clerk can grant.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Kinds =>
        Page?.Kinds.Select(k => new KeyValuePair<string, string>(k.Key,
            L.Instance.Get(k.Value))).ToList() ?? [];

    /// <summary>Families with more than one child at the school.</summary>
    public IReadOnlyList<SiblingSuggestion> Siblings => Page?.Siblings ?? [];
    public bool CanGrant => Page?.CanGrant ?? false;

    /// <summary>
    /// The list heading, translated.
    /// </summary>
    public string ListTitle => L.Instance.Get(ShowEnded ? "All concessions" : "Concessions in force");
    public string ToggleText => L.Instance.Get(ShowEnded ? "Only those in force" : "Include ended");

    public Task LoadAsync() => Pager.ReloadAsync();

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            // The ended filter belongs to these rows, not to the search box,
            // so it travels as an argument rather than being appended to Q.
            var page = await api.ConcessionsAsync(ShowEnded, Pager.Query with { Q = Query }, ct);
            // A reload that was overtaken must not overwrite the rows or the page state of the
            // newer request.
            if (ct.IsCancellationRequested) return;
            Pager.Apply(page.List, page.Rows.Count);
            Page = page;
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Flipping whether ended rows are shown fetches the other page of
    /// results, so the pager has to go back to page one rather than ask for
    /// a page number that may not exist in that set.
    /// </summary>
    [RelayCommand]
    private async Task ToggleEndedAsync()
    {
        ShowEnded = !ShowEnded;
        await Pager.ResetAsync();
    }

    [RelayCommand]
    private void PickStudent(StudentHit hit)
    {
        // Clearing the query after the pick empties the results again through the change handler,
        // since an empty query is under the two-character minimum.
        Student = new ConcessionStudent(hit.Id, hit.Name, hit.Class);
        StudentResults.Clear();
        StudentQuery = "";
    }

    [RelayCommand]
    private void ClearStudent() => Student = null;

    [RelayCommand]
    public void PickSibling(SiblingSuggestion s)
    {
        Student = new ConcessionStudent(s.Id, s.Name, s.Class);
        StudentResults.Clear();
        StudentQuery = "";
        Kind = "sibling";
        // Picking a sibling also fills in the kind and the reason, overwriting anything the clerk
        // typed there.
        Reason = "Sibling — " + s.Family;
    }

    // Parsed rather than bound, for the reason the finance entry forms carry
    // the rule: a weak binding makes the .NET default value look like input.
    // A number in either culture reaches the server the same way.
    private static decimal? Number(string text) =>
        decimal.TryParse(text.Trim(),
            System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
            System.Globalization.CultureInfo.CurrentCulture, out var n)
        || decimal.TryParse(text.Trim(),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out n)
            ? n : null;

    [RelayCommand]
    public async Task SaveAsync()
    {
        // Without a student and a head there is nothing to grant, so saving quietly does nothing.
        if (Student is null || Head is null) return;
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            // Only the field that matches the chosen basis is sent; the other goes as null, so a
            // stale figure typed under the other basis never reaches the server.
            var n = await api.GrantConcessionAsync(new NewConcession(
                Student.Id, Head.Id, Kind,
                Basis == "percent" ? Number(Percent) : null,
                Basis == "amount" ? Number(Amount) : null,
                Reason.Trim(),
                DateOnly.FromDateTime(From),
                ApplyToRaised));
            // The form is cleared only after the grant succeeded; on failure everything typed
            // stays for correction. Kind, Basis, Head and From are left as they were for the next
            // entry.
            Student = null;
            Percent = "";
            Amount = "";
            Reason = "";
            // Reloading keeps the current page and search, so the new concession shows only if it
            // falls within them.
            await LoadAsync();
            Status = L.Error(n.Message, n.Template, n.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private static void AskEnd(ConcessionItem item) => item.Confirming = true;

    [RelayCommand]
    private static void KeepConcession(ConcessionItem item) => item.Confirming = false;

    [RelayCommand]
    private async Task EndAsync(ConcessionItem item)
    {
        Error = null;
        Status = null;
        try
        {
            // From today: dues raised while it ran keep their discount, and
            // dues raised from now on no longer carry it.
            var n = await api.EndConcessionAsync(item.R.Id);
            await LoadAsync();
            Status = L.Error(n.Message, n.Template, n.Args);
        }
        catch (ApiException ex)
        {
            // On failure the row goes back to its normal state; on success the reload replaces the
            // row anyway.
            item.Confirming = false;
            Error = ApiErrorText.Text(ex);
        }
    }

    [RelayCommand]
    private async Task OpenStudentAsync(string studentId)
    {
        var page = services.GetRequiredService<StudentViewModel>();
        page.StudentId = studentId;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(page);
    }

    [ObservableProperty] public partial string Query { get; set; } = "";
    [ObservableProperty] public partial ConcessionsPage? Page { get; set; }
    [ObservableProperty] public partial bool ShowEnded { get; set; }
    [ObservableProperty] public partial string? Error { get; set; }
    [ObservableProperty] public partial string? Status { get; set; }
    [ObservableProperty] public partial bool Busy { get; set; }

    [ObservableProperty] public partial string StudentQuery { get; set; } = "";
    [ObservableProperty] public partial ConcessionStudent? Student { get; set; }

    [ObservableProperty] public partial string Kind { get; set; } = "sibling";
    [ObservableProperty] public partial Choice? Head { get; set; }
    [ObservableProperty] public partial string Basis { get; set; } = "percent";
    [ObservableProperty] public partial string Percent { get; set; } = "";
    [ObservableProperty] public partial string Amount { get; set; } = "";
    [ObservableProperty] public partial string Reason { get; set; } = "";
    /// <summary>
    /// Starts on the first of the current month, for example a form opened on the 17th starts on
    /// the 1st.
    /// </summary>
    [ObservableProperty] public partial DateTime From { get; set; } = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] public partial bool ApplyToRaised { get; set; } = true;

    private CancellationTokenSource? _find;

    /// <summary>
    /// A new search restarts at page one.
    /// </summary>
    partial void OnQueryChanged(string value) => Pager.ResetAsync();

    partial void OnPageChanged(ConcessionsPage? value)
    {
        Rows.Clear();
        if (value is not null)
        {
            foreach (var row in value.Rows) Rows.Add(new ConcessionItem(row, value.CanGrant));
            // Keep the clerk's pick rather than defaulting back to the first
            // head every reload, so the form does not reset mid-entry.
            var keep = Head?.Id;
            Heads.Clear();
            foreach (var h in value.Heads) Heads.Add(h);
            // When the kept head is gone from the new list, or nothing was picked yet, the first
            // head is chosen; Head stays null only when the list is empty, and then saving does
            // nothing.
            Head = Heads.FirstOrDefault(h => h.Id == keep) ?? Heads.FirstOrDefault();
        }
        // These are computed from Page, so the view learns of their new values only through these
        // explicit notifications.
        foreach (var p in new[] { nameof(Kinds), nameof(Siblings), nameof(CanGrant), nameof(ListTitle),
            nameof(ToggleText), nameof(EmptyText) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// 200 ms of quiet between keystrokes before a request goes out, so a
    /// fast typist sends one search rather than one per letter.
    /// </summary>
    partial void OnStudentQueryChanged(string value)
    {
        // Cancelling first means a shorter query, or one of under two characters, also stops a
        // search still waiting or in flight, so a late reply cannot refill the list after it was
        // cleared.
        _find?.Cancel();
        // Under two characters no request is made and the list is emptied.
        if (value.Trim().Length < 2) { StudentResults.Clear(); return; }

        // The field always holds the newest source; each debounce keeps its own token, so only the
        // latest keystroke's search can get past the cancellation check.
        var cts = _find = new CancellationTokenSource();
        _ = DebounceAsync(value, cts.Token);
    }

    private async Task DebounceAsync(string q, CancellationToken ct)
    {
        try
        {
            await Task.Delay(200, ct);
            var hits = await api.SearchAsync(q.Trim(), ct);
            StudentResults.Clear();
            // At most eight suggestions are shown, whatever the server returns.
            foreach (var h in hits.Take(8)) StudentResults.Add(h);
        }
        catch (OperationCanceledException) { } // Typed on; this request lost.
        catch (ApiException)
        {
            // A failed search leaves the previous suggestions in place.
        }
    }
}
