/*
 * Lists notices to parents and runs the form that publishes new ones. LoadAsync fetches a single
 * page that holds both the notice rows and the selectable sections, and wraps each in NoticeItem
 * or NoticeSectionPick for binding. New resets the form and opens it. PublishAsync sends the form
 * and, only on success, closes it, reloads the list and shows the server's message. OpenAsync
 * passes the chosen notice to the detail page through the shell.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One class on the New-notice picker, checkable.</summary>
public sealed partial class NoticeSectionPick(SectionLabel s) : ObservableObject
{
    public string Id => s.Id;
    public string Label => s.Label;
    /// <summary>
    /// This is bound to the class checkbox. PublishAsync sends the ids of sections that have it
    /// set, and New clears it.
    /// </summary>
    [ObservableProperty] private bool _picked;
}

/// <summary>One row of the notice register, condensed — the detail pane keeps the read-confirmation list.</summary>
public sealed class NoticeItem(NoticeRow r)
{
    public NoticeRow R => r;
    public Notice N => r.Notice;

    /// <summary>
    /// A missing or unparseable date gives null, so DayNumber, Month and the expiry part of Meta
    /// fall back to empty text.
    /// </summary>
    private static DateOnly? Day(string? ymd) => DateOnly.TryParse(ymd, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
    private static string Today => DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    // The portal shows a notice as a date block: day number, month, then title and audience line.
    public string DayNumber => Day(N.PublishOn)?.Day.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
    public string Month => Day(N.PublishOn)?.ToString("MMM", L.Instance.Culture).ToUpper(L.Instance.Culture) ?? "";
    /// <summary>
    /// The body is split on runs of line breaks, spaces and tabs and joined with single spaces, so
    /// "Trip\r\n\r\nMonday  9am" becomes "Trip Monday 9am".
    /// </summary>
    public string Preview => string.Join(' ', N.Body.Split(Spaces, StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// The audience is "Whole campus" for "campus", otherwise a section count that is singular only
    /// for exactly one. The author follows, then an "until" date if ExpiresOn parses.
    /// </summary>
    public string Meta =>
        (N.Audience == "campus" ? L.Instance.Get("Whole campus")
        : N.Sections.Count == 1 ? L.T(":n section", ("n", 1)) : L.T(":n sections", ("n", N.Sections.Count)))
        + " · " + r.By
        + (Day(N.ExpiresOn) is { } expires ? " · " + L.T("until :date", ("date", expires.ToString("d MMM", L.Instance.Culture))) : "");

    // "On portal" while its window is open, "Scheduled" before it opens, "Ended" after, "withdrawn" if pulled.
    private bool Live => N.Status == "published" && string.CompareOrdinal(N.PublishOn, Today) <= 0
        && (N.ExpiresOn == null || string.CompareOrdinal(N.ExpiresOn, Today) >= 0);
    /// <summary>
    /// Live compares the raw date strings ordinally against today's yyyy-MM-dd, which matches
    /// calendar order only while dates use that form. Both ends are inclusive, so a notice expiring
    /// today still counts as live.
    /// </summary>
    public string State => N.Status == "withdrawn" ? "withdrawn" : Live ? "live" : "info";
    /// <summary>
    /// Anything neither withdrawn nor live is Scheduled when its publish date is after today and
    /// Ended otherwise, which includes a published notice past its expiry. Both of these map to the
    /// "info" state.
    /// </summary>
    public string StateText => L.Instance.Get(N.Status == "withdrawn" ? "Withdrawn" : Live ? "On portal"
        : string.CompareOrdinal(N.PublishOn, Today) > 0 ? "Scheduled" : "Ended");

    public bool NeedsAck => N.NeedsAck;
    public string Acks => r.Acks.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string AckOf => " / " + r.AudienceSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + L.Instance.Get("confirmed");

    private static readonly char[] Spaces = ['\r', '\n', ' ', '\t'];
}

/// <summary>
/// Notices to parents: the register of notices with their read confirmations, and the form that
/// publishes a new one to the whole campus or to chosen classes.
/// </summary>
public sealed partial class NoticesViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    public string Key => "notices";
    public string Title => "Notices to parents";
    public string Subtitle => "What parents see on the portal and the app, and who has read it";
    public IReadOnlyList<PageAction> Actions => [new PageAction("New notice", "plus", NewCommand)];

    public ObservableCollection<NoticeItem> Rows { get; } = [];
    public ObservableCollection<NoticeSectionPick> Sections { get; } = [];

    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _composing;
    [ObservableProperty] private string _noticeTitle = "";
    [ObservableProperty] private string _body = "";
    [ObservableProperty] private bool _wholeCampus = true;
    [ObservableProperty] private bool _needsAck;
    [ObservableProperty] private DateTime? _publishOn;
    [ObservableProperty] private DateTime? _expiresOn;

    public bool Empty => Rows.Count == 0;

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            var page = await api.NoticesAsync();
            Rows.Clear();
            foreach (var r in page.Notices) Rows.Add(new NoticeItem(r));
            Sections.Clear();
            foreach (var s in page.Sections) Sections.Add(new NoticeSectionPick(s));
            // Empty is computed from Rows, so its change has to be raised by hand after the
            // refill.
            OnPropertyChanged(nameof(Empty));
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand]
    private void New()
    {
        NoticeTitle = Body = "";
        WholeCampus = true;
        NeedsAck = false;
        PublishOn = ExpiresOn = null;
        foreach (var s in Sections) s.Picked = false;
        Composing = true;
    }

    [RelayCommand] private void Cancel() => Composing = false;

    [RelayCommand]
    private async Task PublishAsync()
    {
        Error = null; Status = null;
        var picked = Sections.Where(s => s.Picked).Select(s => s.Id).ToList();
        Busy = true;
        try
        {
            // With WholeCampus on, the audience is "campus" and no section ids are sent, even if
            // some are picked. Title and body are trimmed, and picker values are cut to DateOnly,
            // dropping the time.
            var saved = await api.PublishNoticeAsync(new NewNotice(NoticeTitle.Trim(), Body.Trim(),
                WholeCampus ? "campus" : "sections", WholeCampus ? null : picked, NeedsAck,
                PublishOn is { } p ? DateOnly.FromDateTime(p) : null, ExpiresOn is { } x ? DateOnly.FromDateTime(x) : null));
            // This runs only if the call succeeds. On an ApiException the form stays open with its
            // input and the error.
            Composing = false;
            await LoadAsync();
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task OpenAsync(NoticeItem item)
    {
        var page = services.GetRequiredService<NoticeDetailViewModel>();
        // NoticeId is set before the shell gets the page, because the detail page's LoadAsync
        // reads it to fetch the notice.
        page.NoticeId = item.N.Id;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(page);
    }
}
