using System.Windows.Media;
using DraraRix.Client;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

// Shared pieces of the Reports section: the tone → colour map the report compo-
// nents render with, the read-only header projection, and the page bases that own
// the period-pill bar and the save-view control.

/// <summary>A report tone, as the colours its pill, donut and bars render with.</summary>
public sealed record ReportTone(Brush Bg, Brush Fg, Brush Ring)
{
    /// <summary>The tone the API sent, as a colour set.</summary>
    public static ReportTone Of(string tone) => tone switch
    {
        "red" => new(ReportText.Brush("#FEF2F2"), ReportText.Brush("#B91C1C"), ReportText.Brush("#FEE2E2")),
        "amber" => new(ReportText.Brush("#FFFBEB"), ReportText.Brush("#B45309"), ReportText.Brush("#FEF3C7")),
        "brand" => new(ReportText.Brush("#F2F6FA"), ReportText.Brush("#1A3F63"), ReportText.Brush("#E2EBF3")),
        "teal" => new(ReportText.Brush("#EEFBFA"), ReportText.Brush("#0F6260"), ReportText.Brush("#D6F2F0")),
        "navy" => new(ReportText.Brush("#F2F6FA"), ReportText.Brush("#173C60"), ReportText.Brush("#E2EBF3")),
        _ => new(ReportText.Brush("#F0F2F6"), ReportText.Brush("#4A5568"), ReportText.Brush("#E3E7EE"))
    };
}

/// <summary>A report's response/scope header, read-only, every string final.</summary>
public sealed class ReportMetaView(ReportMeta m)
{
    public string ScopeLine => m.Scope + " · " + m.Units;
    public string PeriodLine => ReportText.Period(m.Period.Label);
    /// <summary>
    /// The filter key is shown with its first letter upper-cased before translation, e.g. "campus"
    /// becomes "Campus"; an empty key would throw here.
    /// </summary>
    public string FiltersLine => m.Filters.Count == 0 ? "" : L.Instance.Get("Filtered by:") +
        " " + string.Join(", ", m.Filters.Select(f =>
            L.Instance.Get(char.ToUpperInvariant(f.Key[0]) + f.Key[1..]) + " = " + f.Value));
    public string Generated => L.T("Generated :time", ("time", m.GeneratedAt));

    /// <summary>
    /// Only the exact value "now" counts as live; any other value is shown as a time, passed
    /// through translation first.
    /// </summary>
    public IReadOnlyList<ReportFreshLine> Freshness => m.Freshness
        .Select(f => new ReportFreshLine(f.DataCurrentAsOf == "now",
            f.Campus + ": " + (f.DataCurrentAsOf == "now" ? L.T("live from the :source", ("source", L.Instance.Get(f.Source)))
                : L.T("data current as of :time", ("time", L.Instance.Get(f.DataCurrentAsOf))))))
        .ToList();
}

/// <summary>One line of the freshness notice under a report.</summary>
public sealed record ReportFreshLine(bool Live, string Text);

/// <summary>The shared chrome of every Reports page: the error/notice state
/// and saving a view.</summary>
public abstract partial class ReportPage : ObservableObject, IPage
{
    protected DraraRix.Client.DraraRixApi Api { get; }

    /// <summary>The section each report page sits in — Reports — fixed for all.</summary>
    public string Key => "reports";
    public abstract string Title { get; }
    public virtual string Subtitle => "";
    public virtual IReadOnlyList<PageAction> Actions => System.Array.Empty<PageAction>();
    public abstract Task LoadAsync();
    protected virtual string? SaveRoute => null;
    protected virtual IReadOnlyDictionary<string, string> SaveParams => new Dictionary<string, string>();
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _notice;
    [ObservableProperty] private bool _savingView;
    [ObservableProperty] private string _viewName = "";

    /// <summary>Re-raised when the interface language changes, so the pill labels,
    /// the freshness wording and the save-view prompt retranslate at once.</summary>
    protected ReportPage(DraraRix.Client.DraraRixApi api)
    {
        Api = api;
        // A string.Empty property name tells WPF every binding on this page is stale, so a locale
        // change re-reads pills, freshness wording and prompts at once. The weak event manager
        // lets the language singleton hold no strong reference to the page.
        System.ComponentModel.PropertyChangedEventManager.AddHandler(L.Instance, (_, _) => OnPropertyChanged(string.Empty), nameof(L.Instance.Locale));
    }

    protected PageAction SaveViewAction => new("Save view", "bookmark-simple",
        ToggleSaveViewCommand, false);

    [RelayCommand]
    private void ToggleSaveView() => SavingView = !SavingView;

    [RelayCommand]
    private async Task SaveViewAsync()
    {
        // Nothing is sent when the page has no save route or the name is blank; the name is
        // trimmed before saving.
        if (SaveRoute is not { } route || string.IsNullOrWhiteSpace(ViewName))
            return;
        // The error clears before the call, and the prompt closes and the name resets only after a
        // successful save, so a failed save keeps the typed name for retry.
        Error = null;
        try
        {
            var r = await Api.SaveViewAsync(route, ViewName.Trim(), SaveParams);
            Notice = L.Error(r.Message, r.Template, r.Args);
            SavingView = false;
            ViewName = "";
        }
        catch (DraraRix.Client.Http.ApiException e)
        {
            // Only API errors are caught; any other exception propagates out of the command.
            Error = ApiErrorText.Text(e);
        }
    }

    protected void Changed(params string[] names) { foreach (var n in names) OnPropertyChanged(n); }
}

/// <summary>A report scoped by a period: the pill bar of presets and the
/// custom date range.</summary>
public abstract partial class ReportPeriodPage : ReportPage
{
    /// <summary>The presets this page offers, in the order they show. Their labels
    /// are built by <see cref="PresetLabel"/>.</summary>
    protected abstract IReadOnlyList<string> PresetKeys { get; }
    protected virtual string PresetLabel(string key) =>
        ReportText.PresetLabels.GetValueOrDefault(key, key);

    protected ReportPeriodPage(DraraRix.Client.DraraRixApi api, string preset) : base(api)
    {
        // Set through the field so constructing the page raises no change notifications.
        _preset = preset;
    }

    /// <summary>The pill bar, built fresh from this page's presets and its own
    /// current selection; rebuilt when <see cref="Preset"/> changes.</summary>
    public IReadOnlyList<ReportPill> Pills =>
        PresetKeys.Select(k => new ReportPill(k, L.Instance.Get(PresetLabel(k)), k == Preset)).ToList();

    /// <summary>
    /// A custom preset missing either date falls back to "today", so the API never gets a half-open
    /// range; the preset key sent then differs from the pill shown as selected.
    /// </summary>
    public DraraRix.Client.ReportPeriodQuery Query =>
        Preset == "custom" && From is { } f && To is { } t
            ? new(Preset, DateOnly.FromDateTime(f), DateOnly.FromDateTime(t))
            : new(Preset == "custom" ? "today" : Preset);

    /// <summary>Shows the period the API actually used (clamped, or the default for
    /// the choosable presets), so the dates fields reflect what is on screen.</summary>
    public void UsePeriod(string preset, string? from = null, string? to = null)
    {
        Preset = preset;
        // Unlike Shown, a missing or unparseable date here clears the field, so the fields match
        // exactly the period the API used.
        From = ReportText.Date(from) is { } f ? f.ToDateTime(TimeOnly.MinValue) : null;
        To = ReportText.Date(to) is { } t ? t.ToDateTime(TimeOnly.MinValue) : null;
    }

    // Shows the period a response reports, keeping any date it leaves out.
    protected void Shown(ReportPeriod p)
    {
        // A date the response leaves out keeps the field's current value instead of clearing it.
        if (ReportText.Date(p.From) is { } f)
            From = f.ToDateTime(TimeOnly.MinValue);
        if (ReportText.Date(p.To) is { } t)
            To = t.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// Dates go out as invariant yyyy-MM-dd, e.g. 2024-03-05, whatever the user's culture; a custom
    /// preset without both dates saves only the preset key.
    /// </summary>
    protected override IReadOnlyDictionary<string, string> SaveParams => Preset == "custom"
        && From is { } f && To is { } t
            ? new Dictionary<string, string>
            {
                ["preset"] = Preset,
                ["from"] = f.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["to"] = t.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            }
            : new Dictionary<string, string> { ["preset"] = Preset };

    [RelayCommand]
    private async Task PickPresetAsync(string key) { Preset = key; await LoadAsync(); }

    [RelayCommand]
    private async Task ApplyCustomAsync()
    {
        // Applying needs both dates; with either missing the preset stays as it was and nothing
        // reloads.
        if (From is null || To is null) return;
        Preset = "custom";
        await LoadAsync();
    }

    [ObservableProperty] private string _preset;
    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;
    /// <summary>
    /// Pills is computed, so it raises its own change here; without this the selected pill would
    /// not move when the preset changes.
    /// </summary>
    partial void OnPresetChanged(string value) => OnPropertyChanged(nameof(Pills));
}

public sealed partial class RoleStepItem(string key, string label) : ObservableObject
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public string Text => L.Instance.Get(Label);
    public void Relabel() => OnPropertyChanged(nameof(Text));
    [ObservableProperty] private string _state = "pending";
}
