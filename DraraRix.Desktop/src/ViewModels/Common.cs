/*
 * Backs two settings pages: a read-only metric dictionary and a module switchboard. Each page
 * loads from the API in LoadAsync and turns an ApiException into text in Error; other exceptions
 * are not caught here. Metric rows are rebuilt from the loaded ReportMetrics on every read, with
 * labels passed through L.Instance. A module toggle sends one change, re-reads the whole list,
 * rebuilds the grouped sections and then asks the shell to refresh its sidebar.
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

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One metric in the dictionary.
/// </summary>
public sealed record MetricRow(string Key, string Name, string Definition,
    string Formula, string DateBasis, string Denominator, string Exclusions);

/// <summary>The metric dictionary, rendered for ops reports.</summary>
public sealed partial class MetricsViewModel(DraraRixApi api) : ObservableObject, IPage
{
    public string Key => "metrics";
    public string Title => "Metric dictionary";
    public string Subtitle =>
        "Every figure in DraraRix reports has exactly one definition — used on screen, in print and in exports";

    /// <summary>
    /// Setting Metrics also raises a change for Rows, because Rows is computed from it and has no
    /// field of its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Rows))]
    private ReportMetrics? _metrics;
    [ObservableProperty] private string? _error;

    /// <summary>
    /// Builds a new list on every read, and a null Metrics gives an empty list. A missing
    /// Denominator shows as a dash instead of a translated label.
    /// </summary>
    public IReadOnlyList<MetricRow> Rows => Metrics is null ? []
        : [.. Metrics.Metrics.Select(m => new MetricRow(
            m.Key,
            L.Instance.Get(m.Value.Name),
            L.Instance.Get(m.Value.Definition),
            m.Value.Formula,
            L.Instance.Get(m.Value.DateBasis),
            m.Value.Denominator is null ? "—" : L.Instance.Get(m.Value.Denominator),
            L.Instance.Get(m.Value.Exclusions)))];

    public async Task LoadAsync()
    {
        // Cleared first so that a successful retry removes an earlier error. On failure Metrics
        // keeps its previous value.
        Error = null;
        try { Metrics = await api.MetricsAsync(); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }
}

/// <summary>One module row: the API's labels with a switch.</summary>
public sealed partial class ModuleItem(ModuleRow row, string? needsName) : ObservableObject
{
    public ModuleRow Row { get; } = row;
    public string Key => Row.Key;
    public string Name => L.Instance.Get(Row.Name);
    public string Description => L.Instance.Get(Row.Description);
    /// <summary>
    /// Null when the module has no requirement, or when the required module is not in the list.
    /// </summary>
    public string? Needs => needsName is null ? null
        : L.T("Needs :module (switched on with it).", ("module", L.Instance.Get(needsName)));

    /// <summary>
    /// Starts from the API's state. ToggleAsync reads it to choose the new state, and after the
    /// change Show replaces the item rather than updating this value.
    /// </summary>
    [ObservableProperty] private bool _on = row.On;
}

public sealed record ModuleGroup(string Title, string Icon, IReadOnlyList<ModuleItem> Items);

/// <summary>
/// Switch whole parts of DraraRix on or off. After each change the screen
/// re-reads the list from the API and shows what follows.
/// </summary>
public sealed partial class ModulesViewModel(DraraRixApi api, Lazy<ShellViewModel> shell) : ObservableObject, IPage
{
    /// <summary>
    /// Fixed order and grouping of module keys. Keys the API does not return are skipped. A module
    /// that no group lists never appears in Sections, but it still counts in Summary.
    /// </summary>
    private static readonly (string Title, string Icon, string[] Keys)[] Groups =
    [
        ("Fees", "coins", ["bank", "online", "concessions", "charges"]),
        ("Students", "student", ["inquiries", "id_cards", "certificates", "board"]),
        ("Attendance & academics", "calendar-dots", ["timetable", "diary", "leave"]),
        ("Staff", "identification-badge", ["staff_attendance", "biometric", "staff_leave", "payroll", "tax_fund"]),
        ("Accounts", "scales", ["accounts", "budget_assets"]),
        ("Parents & messages", "megaphone-simple", ["portal", "messages"]),
        ("Campus services", "van", ["transport", "library", "store", "hostel"]),
        ("Colleges", "graduation-cap", ["college"]),
    ];

    public string Key => "modules";
    public string Title => "Modules";

    public string Subtitle =>
        "Switch whole parts of DraraRix on or off for this school — everyone then sees only what the school uses. Nothing is ever deleted.";

    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _mayChange;
    [ObservableProperty] private string _summary = "";
    public ObservableCollection<ModuleGroup> Sections { get; } = [];

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            var page = await api.ModulesAsync();
            Show(page);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    private void Show(ModulesPage page)
    {
        MayChange = page.MayChange;
        // Module keys must be unique, because ToDictionary throws on a duplicate.
        var byKey = page.Modules.ToDictionary(m => m.Key);
        // Cleared and refilled so that bound views pick up the new items.
        Sections.Clear();
        foreach (var (title, icon, keys) in Groups)
        {
            var items = new List<ModuleItem>();
            // Keeps the group's own key order, not the order the API returns.
            items.AddRange(keys.Where(byKey.ContainsKey).Select(k =>
                new ModuleItem(byKey[k],
                    byKey[k].Needs is { } need && byKey.TryGetValue(need, out var n) ? n.Name : null)));
            // A group whose keys are all missing is still added, with no items.
            Sections.Add(new ModuleGroup(L.Instance.Get(title), icon, [.. items]));
        }
        // For example, 12 modules with 5 switched on gives "5 of 12 modules are on".
        Summary = L.T(":on of :all modules are on",
            ("on", page.Modules.Count(m => m.On)), ("all", page.Modules.Count));
    }

    [RelayCommand]
    private async Task ToggleAsync(ModuleItem item)
    {
        // Ignores a null item, a click while an earlier toggle is still running, and any change
        // when the API said the school may not make changes.
        if (item is null || Busy || !MayChange) return;
        Busy = true;
        Error = null;
        try
        {
            // item.On still holds the state from before the click, so this inverts it.
            var turnOn = !item.On;
            await api.SetModuleAsync(item.Key, turnOn);
            // Re-read rather than trusting the switch: turning one module on can
            // bring others with it.
            var page = await api.ModulesAsync();
            Show(page);
            Status = turnOn
                ? L.T(":module is on.", ("module", item.Name))
                : L.T(":module is off. Its screens are hidden; nothing is deleted.", ("module", item.Name));
            // The sidebar shows only what is on.
            await shell.Value.RefreshModulesAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }
}
