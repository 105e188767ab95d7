/*
 * Loads one day's cover data from the API for the picked date and optional teacher, and turns the
 * returned page into editable rows. Setting Page rebuilds Rows and raises change notices for the
 * derived header values. Assign, cancel and undo all share one save path: it posts the action for
 * the shown day, reloads the page, then shows the server's message. API failures land in Error
 * instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Cover for absent teachers on one day. Each lesson listed can be given a free teacher to cover it
/// and another room, or be cancelled, and a saved change can be undone. The teacher filter narrows
/// the list to one teacher.
/// </summary>
public sealed partial class SubstitutionsViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;

    [ObservableProperty] private DateTime date;
    [ObservableProperty] private string teacherId;
    [ObservableProperty] private SubstitutionsPage? page;
    [ObservableProperty] private string? error;
    [ObservableProperty] private string? status;
    [ObservableProperty] private bool busy;

    public SubstitutionsViewModel(DraraRixApi api) { this.api = api; date = DateTime.Today; teacherId = ""; }

    public string Key => "substitutions";
    public string Title => "Substitutions";
    public string Subtitle => L.T(":date — cover absent teachers, change rooms, or cancel a period",
        ("date", ShownDate.ToString("dddd, d MMMM yyyy", L.Instance.Culture)));

    /// <summary>
    /// Prefers the day the server returned, parsed with the invariant culture, so saves target the
    /// loaded day even if the picker has since moved; falls back to Date when nothing is loaded or
    /// parsing fails.
    /// </summary>
    public DateTime ShownDate => Page is not null && DateTime.TryParse(Page.Date,
        CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : Date;

    public ObservableCollection<SubstitutionItem> Rows { get; } = [];
    /// <summary>
    /// The empty id stands for no filter; LoadAsync sends it as null.
    /// </summary>
    public IReadOnlyList<Choice> Teachers => Page is null
        ? [new Choice("", L.Instance.Get("All teachers"))]
        : [new Choice("", L.Instance.Get("All teachers")), .. Page.Teachers];
    /// <summary>
    /// False before any page has loaded, so the empty notice does not show at start-up.
    /// </summary>
    public bool Empty => Page is not null && Rows.Count == 0;

    /// <summary>The period label without a number, in upper case, for the column header.</summary>
    public string PeriodHead => L.T("Period :n", ("n", "")).Trim().ToUpper(L.Instance.Culture);

    /// <summary>
    /// Rebuilds the rows so their placeholder labels follow the new language.
    /// </summary>
    public void Relocalize() => OnPageChanged(Page);

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // On failure Page keeps its previous value.
            Page = await api.SubstitutionsAsync(
                DateOnly.FromDateTime(Date), string.IsNullOrEmpty(TeacherId) ? null : TeacherId);
        }
        catch (ApiException error) { Error = ApiErrorText.Text(error); }
    }

    [RelayCommand]
    public async Task ShowAsync()
    {
        Status = null;
        await LoadAsync();
    }

    private async Task SaveAsync(SubstitutionItem item, string action)
    {
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            // Substitute and room are sent only for assign, and only when set; an empty id is the
            // placeholder choice. A blank reason becomes null.
            var reply = await api.SaveSubstitutionAsync(item.E.Id, DateOnly.FromDateTime(ShownDate), action,
                action == "assign" && item.SubstituteId.Length > 0 ? item.SubstituteId : null,
                action == "assign" && item.RoomId.Length > 0 ? item.RoomId : null,
                string.IsNullOrWhiteSpace(item.Reason) ? null : item.Reason.Trim());
            await LoadAsync();
            // Set after the reload, so the message sits beside the refreshed rows.
            Status = L.Error(reply.Message, reply.Template, reply.Args);
        }
        catch (ApiException error) { Error = ApiErrorText.Text(error); }
        finally { Busy = false; }
    }

    [RelayCommand] public Task AssignAsync(SubstitutionItem item) => SaveAsync(item, "assign");
    [RelayCommand] private Task CancelPeriodAsync(SubstitutionItem item) => SaveAsync(item, "cancel");
    [RelayCommand] private Task UndoAsync(SubstitutionItem item) => SaveAsync(item, "clear");

    /// <summary>
    /// Maps null back to empty, the all-teachers value; the nested change then stops here.
    /// </summary>
    partial void OnTeacherIdChanged(string? value) { if (value is null) TeacherId = ""; }

    partial void OnPageChanged(SubstitutionsPage? value)
    {
        Rows.Clear();
        if (value is not null)
        {
            var rooms = new List<Choice> { new("", L.Instance.Get("Same room")) };
            rooms.AddRange(value.Rooms);
            foreach (var entry in value.Entries)
            {
                var free = new List<Choice> { new("", L.Instance.Get("Free teacher…")) };
                // Free is keyed by period number as invariant text, so period 3 looks up "3"; a
                // period without a key only gets the placeholder.
                if (value.Free.TryGetValue(entry.PeriodNo.ToString(CultureInfo.InvariantCulture), out var list))
                    free.AddRange(list.Select(t => new Choice(t.Id, t.Name)));
                Rows.Add(new SubstitutionItem(entry, free, rooms));
            }
        }
        // A binding on the replaced Teachers list can reset the selection, so the filter is kept
        // and restored afterwards.
        var team = TeacherId;
        foreach (var name in new[] { nameof(Subtitle), nameof(ShownDate), nameof(Teachers), nameof(Empty), nameof(PeriodHead) })
            OnPropertyChanged(name);
        TeacherId = team;
    }
}
