/*
 * Loads a promotion page from the API and shows one section at a time: a pill for every section
 * and an editable row for each student in the active section. Changing Data or ActiveId rebuilds
 * Rows and Pills and raises change notifications for every computed property, because none of them
 * are stored. Saving sends the active section's choices as a map from student id to choice, then
 * reloads so the counts are fresh. Starting the new session needs the server's saved count to
 * reach the total and the typed word START. After it starts, the active section is cleared and the
 * page reloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Promotion &amp; new session. Decisions are taken class by class and saved;
/// starting the new session is a single explicit action.
/// </summary>
public sealed partial class PromotionViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;

    public string Key => "promotion";
    public string Title => "Promotion & new session";
    /// <summary>
    /// Stays empty until a page is loaded. The start date goes through Day, so an unparsable date
    /// is shown as received.
    /// </summary>
    public string Subtitle => Data is { } promo
        ? promo.Current.Name + " → " + promo.Next.Name + " " + L.T("(from :date)", ("date", Day(promo.Next.StartsOn, "dd MMM yyyy"))) + " · " +
          L.Instance.Get("plan now, start the new session when the year ends")
        : "";

    [ObservableProperty] private PromotionPage? _data;
    [ObservableProperty] private string? _activeId;      // the section being planned
    public ObservableCollection<PromotionRow> Rows { get; } = new();
    public ObservableCollection<PromotionPill> Pills { get; } = new();

    [ObservableProperty] private string? _error, _status;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _confirm = "";   // START, once everyone is decided
    [ObservableProperty] private bool _carryFees = true;

    /// <summary>
    /// Falls back to the first section when ActiveId is null or matches no section. It is null only
    /// when there is no page or the page has no sections.
    /// </summary>
    public PromotionSectionPlan? Active =>
        Data?.Sections.FirstOrDefault(s => s.Section.Id == ActiveId) ?? Data?.Sections.FirstOrDefault();

    public int Total => Data?.Sections.Sum(s => s.Students.Count) ?? 0;
    public string SavedFigure => (Data?.Saved ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string TotalFigure => " / " + Total.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Rounded to a whole number, for example 12 saved of 30 gives 40. It is 0 rather than a
    /// division by zero when there are no students.
    /// </summary>
    public double SavedPercent => Total == 0 ? 0 : Math.Round((Data?.Saved ?? 0) * 100.0 / Total);
    /// <summary>
    /// A key absent from Totals counts as 0.
    /// </summary>
    private int Count(string k) => Data?.Totals.GetValueOrDefault(k) ?? 0;
    public string PromoteFigure => Count("promote").ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string RepeatFigure => Count("repeat").ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string GraduateFigure => Count("graduate").ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string LeaveFigure => Count("leave").ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses the server's label for the key when there is one, otherwise the key itself, and passes
    /// either through localisation.
    /// </summary>
    private string Action(string k) => L.Instance.Get(Data?.Actions.GetValueOrDefault(k) ?? k);
    public string PromoteLabel => Action("promote").ToUpper(L.Instance.Culture);
    public string RepeatLabel => Action("repeat").ToUpper(L.Instance.Culture);
    public string GraduateLabel => Action("graduate").ToUpper(L.Instance.Culture);
    public string LeaveLabel => Action("leave").ToUpper(L.Instance.Culture);
    public bool CanPlan => Data?.CanPlan == true;
    public bool CanFees => Data?.CanFees == true;
    public bool HasNextClass => Active?.NextClass != null;
    /// <summary>
    /// True only when there is an active section and its TargetExists flag is false.
    /// </summary>
    public bool TargetCreated => Active is { TargetExists: false };
    public string ActiveLabel => Active?.Label ?? "";
    public string ActiveTarget => Active?.Target ?? "";
    public string SaveText => L.T("Save decisions for :section", ("section", ActiveLabel));
    public string ProposalNote => L.T("marks the proposal: pass or no result → promote, fail → repeat, final class → graduate. Saving changes nothing today — attendance, fees and timetables continue in :session.", ("session", Data?.Current.Name ?? ""));
    public string StartText => L.T("Start :session", ("session", Data?.Next.Name ?? ""));
    /// <summary>
    /// The Total &gt; 0 test keeps an empty page from ever counting as fully saved.
    /// </summary>
    public bool AllSaved => Total > 0 && (Data?.Saved ?? 0) >= Total;
    public string AllSavedText => L.T("Every student has a saved decision (:n of :total)", ("n", Data?.Saved ?? 0), ("total", Total));
    public string InOneStep => L.T("In one step: :next becomes the current session, promoted and repeating students move to their new sections with fresh roll numbers, graduates and leavers change status. Fees, receipts and results of :current stay exactly as they are.", ("next", Data?.Next.Name ?? ""), ("current", Data?.Current.Name ?? ""));
    public string CarryText => L.T("Carry this session’s fee structure over to :next (you can change amounts afterwards)", ("next", Data?.Next.Name ?? ""));
    /// <summary>
    /// Confirm must match START exactly, including case. Busy and Confirm raise this through their
    /// change hooks, and Rebuild raises it for everything else.
    /// </summary>
    public bool CanStart => AllSaved && Confirm == "START" && !Busy;

    /// <summary>
    /// Both hooks rebuild, so a new page or a different section refreshes the pills, the rows and
    /// all computed text.
    /// </summary>
    partial void OnDataChanged(PromotionPage? value) => Rebuild();
    partial void OnActiveIdChanged(string? value) => Rebuild();
    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanStart));
    partial void OnConfirmChanged(string value) => OnPropertyChanged(nameof(CanStart));
    /// <summary>
    /// Parses the date with the invariant culture and returns the input unchanged when parsing
    /// fails.
    /// </summary>
    private static string Day(string ymd, string format) =>
        System.DateOnly.TryParse(ymd, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d.ToString(format, System.Globalization.CultureInfo.InvariantCulture) : ymd;

    private void Rebuild()
    {
        Rows.Clear();
        Pills.Clear();
        if (Data is { } promo)
        {
            // Active is read once, so the pill highlight and the rows are built from the same
            // section.
            var current = Active;
            foreach (var s in promo.Sections)
            {
                // A pill is marked complete only when its section has students and all of them are
                // saved. An empty section is never marked complete.
                Pills.Add(new PromotionPill(s.Section.Id, s.Label, s.Students.Count,
                    s.Students.Count > 0 && s.Students.All(x => x.Saved), s.Section.Id == current?.Section.Id));
            }

            if (current != null)
            {
                foreach (var student in current.Students)
                {
                    // Each row is told whether a next class exists, whether planning is allowed,
                    // and which action labels to show.
                    Rows.Add(new PromotionRow(student, current.NextClass != null, promo.CanPlan, promo.Actions));
                }
            }
        }

        // Every computed property depends on Data or ActiveId, so all of them are announced after
        // each rebuild.
        foreach (var name in new[] { nameof(Subtitle), nameof(Active), nameof(Total), nameof(SavedFigure), nameof(TotalFigure),
            nameof(SavedPercent), nameof(PromoteFigure), nameof(RepeatFigure), nameof(GraduateFigure), nameof(LeaveFigure),
            nameof(PromoteLabel), nameof(RepeatLabel), nameof(GraduateLabel), nameof(LeaveLabel),
            nameof(CanPlan), nameof(CanFees), nameof(HasNextClass), nameof(TargetCreated), nameof(ActiveLabel), nameof(ActiveTarget),
            nameof(SaveText), nameof(ProposalNote), nameof(StartText), nameof(AllSaved), nameof(AllSavedText), nameof(InOneStep), nameof(CarryText), nameof(CanStart) })
        {
            OnPropertyChanged(name);
        }
    }

    public PromotionViewModel(DraraRixApi api, IServiceProvider services)
    { _api = api; _services = services; }

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // The current ActiveId is sent, which is null on the first load. The ??= keeps the
            // user's pick and adopts the server's section only when none is set. ActiveId is set
            // before Data so that the final Rebuild sees both values.
            var page = await _api.PromotionAsync(ActiveId);
            ActiveId ??= page.ActiveSectionId;
            Data = page;
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand]
    public void PickSection(string? sectionId) => ActiveId = sectionId;

    /// <summary>
    /// Replaces every visible row's choice with its proposal, including unsaved edits.
    /// </summary>
    [RelayCommand]
    private void UseProposals() { foreach (var r in Rows) r.Choice = r.S.Proposal; }

    [RelayCommand]
    private void PromoteEveryone()
    {
        // Rows that don't offer a promote option keep their current choice.
        foreach (var r in Rows.Where(r => r.Options.Any(o => o.Key == "promote"))) r.Choice = "promote";
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // With no rows there is nothing to send, so Busy and the messages stay untouched.
        if (Rows.Count == 0) return;
        Error = null; Status = null; Busy = true;
        try
        {
            // Only the active section's rows are sent. The reload then refreshes the saved counts
            // before the returned message is shown.
            var message = await _api.SavePromotionPlanAsync(Rows.ToDictionary(x => x.S.Id, x => x.Choice));
            await LoadAsync();
            Status = L.Error(message.Message, message.Template, message.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        // CanStart is checked again because the command can run without the button's state being
        // re-evaluated.
        if (!CanStart) return;
        Error = null; Status = null; Busy = true;
        try
        {
            // The typed confirmation and the carry-fees choice are sent as they are, and Confirm
            // is cleared only after success.
            var started = await _api.StartNewSessionAsync(Confirm, CarryFees);
            Confirm = "";
            ActiveId = null;      // the new current session has its own first class
            await LoadAsync();
            Status = L.Error(started.Message, started.Template, started.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task OpenStudentAsync(string? studentId)
    {
        // A StudentViewModel is taken from the container, given the student id, and shown through
        // the shell.
        var vm = _services.GetRequiredService<StudentViewModel>();
        vm.StudentId = studentId;
        await _services.GetRequiredService<ShellViewModel>().ShowAsync(vm);
    }
}
