/*
 * Drives the support page in two modes: a paged ticket list and one open ticket's thread, chosen
 * by whether Thread is null. The list is filled through the pager's fetch callback FetchAsync,
 * which also rebuilds the categories, contact lines and announcements. Opening, sending, replying
 * and resolving all end in ShowTicketAsync, which reloads the thread and sets Thread. Many
 * displayed properties are computed with no backing field, so Refresh raises their change
 * notifications by hand after each load. Busy keeps the sending, replying and resolving commands
 * from overlapping, and failures land in Error rather than escaping.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Win32;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Support tickets: the list, a new ticket's form, and one ticket's thread
/// with its replies, attachments and resolve/reopen.
/// </summary>
public sealed partial class SupportViewModel : ObservableObject, IPage
{
    public SupportViewModel(DraraRixApi api) => _api = api;

    private readonly DraraRixApi _api;

    public string Key => "support";

    /// <summary>The ticket in the heading's subject.</summary>
    public string Title => Thread is SupportThread thread
        ? "#" + thread.Ticket.Number.ToString(CultureInfo.InvariantCulture) + " · " + thread.Ticket.Subject
        : "Help & support";

    /// <summary>The heading's sub — whose ticket, in which subject, when.</summary>
    public string Subtitle => Thread is SupportThread thread
        ? CategoryText(thread.Ticket.Category, thread.Categories) + " · "
        + L.T("opened by :name", ("name", thread.Ticket.Opener)) + " · "
        + (thread.Ticket.CreatedAt is { } created
            ? AutoDirection.Ltr(AttendanceFormat.InKarachi(created)
                .ToString("d MMM yyyy, h:mm ", CultureInfo.InvariantCulture) + AmPm(created))
            : "")
        : "Ask Fenrelia a question or report a problem; the answer comes back here";

    /// <summary>The open ticket's way back to the list.</summary>
    public IReadOnlyList<PageAction> Actions => Thread is not null
        ? [new PageAction("All tickets", "arrow-left", AllTicketsCommand)]
        : [];

    public bool InList => Thread is null;

    public bool InThread => Thread is not null;

    [ObservableProperty]
    private SupportThread? _thread;

    /// <summary>
    /// Counts the pager's total, not the rows on this page; "#,0" groups thousands, so 1234 shows
    /// as "1,234".
    /// </summary>
    public string TicketCount => Pager.Total.ToString("#,0", CultureInfo.InvariantCulture);

    public bool NoTickets => Tickets.Count == 0;

    public ObservableCollection<SupportTicketItem> Tickets { get; } = [];

    public ObservableCollection<SupportMessageItem> Messages { get; } = [];

    /// <summary>
    /// Created lazily because a field initializer cannot refer to the instance method FetchAsync.
    /// </summary>
    public ListPager Pager => _pager ??= new ListPager(FetchAsync);

    private ListPager? _pager;

    /// <summary>
    /// Whitespace-only search text counts as no search, matching how FetchAsync treats the query.
    /// </summary>
    public string EmptyText => L.Instance.Get(Query.Trim().Length > 0
        ? "No tickets match."
        : "No tickets yet. Ask anything — setting up fees, a printer, a report.");

    [ObservableProperty]
    private string _category = "technical";

    public ObservableCollection<CategoryChoice> Categories { get; } = [];

    public ObservableCollection<ContactLine> ContactLines { get; } = [];

    public ObservableCollection<AnnouncementItem> Announcements { get; } = [];

    // Shows the announcements, each one dismissible.
    internal void ShowAnnouncements(IReadOnlyList<Announcement> list)
    {
        // The collection is cleared before adding, so each call replaces the previous
        // announcements instead of appending to them.
        Announcements.Clear();
        foreach (var a in list)
            Announcements.Add(new AnnouncementItem(a, DismissAsync));
    }

    /// <summary>Dismisses one announcement and drops it from the list.</summary>
    private async Task DismissAsync(AnnouncementItem item)
    {
        try
        {
            // The item is removed only after the server accepts the dismissal; on failure it stays
            // visible and Error explains why.
            await _api.DismissAnnouncementAsync(item.A.Id);
            Announcements.Remove(item);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    [ObservableProperty]
    private string _subject = "";

    [ObservableProperty]
    private string _body = "";

    [ObservableProperty]
    private bool _urgent;

    public string FileName => FilePath is null
        ? L.Instance.Get("No file chosen")
        : Path.GetFileName(FilePath);

    public string ReplyFileName => ReplyFilePath is null
        ? L.Instance.Get("No file chosen")
        : Path.GetFileName(ReplyFilePath);

    [ObservableProperty]
    private string? _filePath;

    [ObservableProperty]
    private string _reply = "";

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private string? _replyFilePath;

    [ObservableProperty]
    private string _query = "";

    /// <summary>
    /// Resolved is only true for the exact status string "resolved"; Open is true only while a
    /// ticket is shown and not resolved, so the list view has both false.
    /// </summary>
    public bool Resolved => Thread?.Ticket.Status == "resolved";

    public bool Open => Thread is not null && !Resolved;

    /// <summary>
    /// Look returns a pair: Item1 is the badge tone and Item2 the label that is translated here.
    /// </summary>
    public string StatusText => Thread is null
        ? ""
        : L.Instance.Get(SupportTicketItem.Look(Thread.Ticket.Status).Item2);

    public string StatusTone => Thread is null
        ? "info"
        : SupportTicketItem.Look(Thread.Ticket.Status).Item1;

    /// <summary>
    /// When ResolvedAt is missing, the "when" part is left empty rather than dropping the sentence.
    /// </summary>
    public string ResolvedText => Thread?.Ticket is { } ticket
        ? L.T("Resolved :when. Still a problem?",
            ("when", ticket.ResolvedAt is { } resolved ? AttendanceFormat.Ago(resolved) : ""))
        : "";

    /// <summary>
    /// Setting Thread is what switches the page between list and thread, so every computed binding
    /// is redrawn at once.
    /// </summary>
    partial void OnThreadChanged(SupportThread? value) => Refresh();

    partial void OnCategoryChanged(string value)
    {
        // Keeps exactly the choices whose key equals the new category marked selected; this also
        // runs when a choice's own callback sets Category.
        foreach (var choice in Categories)
            choice.Selected = choice.Key == value;
    }

    partial void OnFilePathChanged(string? value) => base.OnPropertyChanged(nameof(FileName));

    partial void OnReplyFilePathChanged(string? value) => base.OnPropertyChanged(nameof(ReplyFileName));

    partial void OnQueryChanged(string value)
    {
        // EmptyText depends on Query, so its change is raised here, then the pager is reset so the
        // list follows the new search.
        base.OnPropertyChanged(nameof(EmptyText));
        Pager.ResetAsync();
    }

    // A category's label by its key.
    internal static string CategoryText(string key, IReadOnlyList<SupportCategory> categories)
    {
        // An unknown key falls back to the raw key instead of failing.
        var category = categories.FirstOrDefault(c => c.Key == key);
        return category is null ? key : L.Instance.Get(category.Label);
    }

    // `am`/`pm` by the clock in Karachi — never the reception's own.
    internal static string AmPm(DateTimeOffset t)
        => AttendanceFormat.InKarachi(t).Hour >= 12 ? "pm" : "am";

    [RelayCommand]
    private Task OpenTicket(SupportTicketItem item)
    {
        // Clears the last action's message so it does not show on a different ticket.
        Status = null;
        return ShowTicketAsync(item.T.Id);
    }

    public async Task LoadAsync()
    {
        // An open ticket reloads its own thread, not the list.
        if (Thread is { } thread)
        {
            await ShowTicketAsync(thread.Ticket.Id);
            return;
        }

        await Pager.ReloadAsync();
    }

    // One page of tickets, with the categories, contact lines and announcements that come with it.
    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        var term = Query.Trim();
        // A blank or whitespace search becomes null, so no search term is sent rather than an
        // empty one.
        var query = Pager.Query with { Q = term.Length > 0 ? term : null };
        try
        {
            var page = await _api.SupportAsync(query, ct);
            // A cancelled fetch returns before touching any collection or calling Refresh, so a
            // stale response cannot overwrite newer results.
            if (ct.IsCancellationRequested) return;
            Pager.Apply(page.List, page.Tickets.Count);
            Tickets.Clear();
            foreach (var ticket in page.Tickets)
                Tickets.Add(new SupportTicketItem(ticket, page.Categories));

            Categories.Clear();
            // Each choice is marked selected if it matches the current Category, so a chosen
            // category survives a reload.
            foreach (var category in page.Categories)
                Categories.Add(new CategoryChoice(category.Key, category.Label, k => Category = k)
                {
                    Selected = category.Key == Category,
                });

            ContactLines.Clear();
            // A contact line is added only when its value is non-empty; the WhatsApp line is gated
            // on the link but shows the number text.
            if (page.Contact.Phone != "") ContactLines.Add(new ContactLine("phone", page.Contact.Phone));
            if (page.Contact.WhatsappLink != "")
                ContactLines.Add(new ContactLine("whatsapp-logo", page.Contact.Whatsapp));
            if (page.Contact.Email != "")
                ContactLines.Add(new ContactLine("envelope-simple", page.Contact.Email));
            if (page.Contact.OfficeHours != "")
                ContactLines.Add(new ContactLine("clock", page.Contact.OfficeHours));

            ShowAnnouncements(page.Announcements);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }

        // Runs after success and after an API error, so the counts and empty state always match
        // the collections.
        Refresh();
    }

    // Redraws every binding that follows the open ticket or the list.
    private void Refresh()
    {
        // Each listed property is derived from Thread, the pager or the collections, so none of
        // them would update by itself.
        foreach (var name in (string[])[
            nameof(Title), nameof(Subtitle), nameof(Actions), nameof(InList), nameof(InThread),
            nameof(TicketCount), nameof(NoTickets), nameof(Resolved), nameof(Open),
            nameof(StatusText), nameof(StatusTone), nameof(ResolvedText), nameof(FileName), nameof(ReplyFileName),
        ]) base.OnPropertyChanged(name);
    }

    public async Task ShowTicketAsync(string id)
    {
        Error = null;
        try
        {
            // The thread is fetched before anything is cleared; if it fails, the previous messages
            // and Thread stay as they were.
            var thread = await _api.TicketAsync(id);
            Messages.Clear();
            foreach (var message in thread.Messages)
                Messages.Add(new SupportMessageItem(message, OpenAttachmentAsync));

            // A reply drafted for one ticket must not carry over to another.
            Reply = "";
            // Cleared before Thread is set, so the new thread never shows the previous ticket's
            // draft.
            ReplyFilePath = null;
            Thread = thread;
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }

        Refresh();
    }

    [RelayCommand]
    private async Task AllTickets()
    {
        // Thread is cleared first so LoadAsync takes the list path instead of reloading this
        // ticket.
        Thread = null;
        Status = null;
        Messages.Clear();
        await LoadAsync();
    }

    // A local file becomes the ticket's file — a screenshot or a PDF, nothing else.
    private static string? ChooseFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Screenshot or PDF|*.png;*.jpg;*.jpeg;*.webp;*.pdf",
            Multiselect = false,
        };
        // A cancelled dialog returns null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    [RelayCommand]
    private void ChooseAttachment() => FilePath = ChooseFile() ?? FilePath;

    [RelayCommand]
    private void ChooseReplyAttachment() => ReplyFilePath = ChooseFile() ?? ReplyFilePath;

    // The picked file, read off disk, its bare name kept.
    private static async Task<SupportFile?> ReadFileAsync(string? path)
        => path is null ? null : new SupportFile(await File.ReadAllBytesAsync(path), Path.GetFileName(path));

    [RelayCommand]
    private async Task Send()
    {
        // Ignores a second press while a request is in flight, avoiding a duplicate ticket.
        if (Busy) return;
        Busy = true;
        Error = null;
        try
        {
            // Reading the file can throw IOException, caught below, so a bad path leaves the form
            // filled for another try.
            var opened = await _api.OpenTicketAsync(
                Subject,
                Category,
                Urgent,
                Body,
                await ReadFileAsync(FilePath));
            // The form is reset only after the server accepts the ticket; the category goes back
            // to the same default the field starts with.
            Subject = "";
            Body = "";
            Urgent = false;
            FilePath = null;
            Category = "technical";
            // Straight into the new ticket's thread.
            await ShowTicketAsync(opened.Id);
            // Set after ShowTicketAsync so the server's confirmation shows on the new thread.
            Status = L.Error(opened.Message, opened.Template, opened.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        catch (IOException ex)
        {
            Error = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task SendReply()
    {
        // Needs an open thread; with no ticket shown or a request running, the command does
        // nothing.
        if (Busy || Thread is not { } thread) return;
        Busy = true;
        Error = null;
        try
        {
            var reply = await _api.ReplyTicketAsync(
                thread.Ticket.Id,
                Reply,
                await ReadFileAsync(ReplyFilePath));
            // The thread is reloaded, which also clears the reply text and its file.
            await ShowTicketAsync(thread.Ticket.Id);
            Status = L.Error(reply.Message, reply.Template, reply.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        catch (IOException ex)
        {
            Error = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private Task Resolve() => SetResolvedAsync(false);

    [RelayCommand]
    private Task Reopen() => SetResolvedAsync(true);

    private async Task SetResolvedAsync(bool reopen)
    {
        if (Busy || Thread is not { } thread) return;
        Busy = true;
        Error = null;
        try
        {
            // The thread is reloaded afterwards so Resolved, Open and the status badge reflect the
            // server's new status.
            var outcome = await _api.ResolveTicketAsync(thread.Ticket.Id, reopen);
            await ShowTicketAsync(thread.Ticket.Id);
            Status = L.Error(outcome.Message, outcome.Template, outcome.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task OpenAttachmentAsync(SupportMessageItem item)
    {
        try
        {
            var bytes = await _api.SupportAttachmentAsync(item.M.Id);
            // A null result is shown as a not-found error and nothing is written.
            if (bytes is null)
            {
                Error = L.Instance.Get("Not found.");
                return;
            }

            // The kind by its first bytes: PDF, PNG, JPEG, otherwise WebP.
            var extension = bytes.Length > 4 && bytes[0] == '%' && bytes[1] == 'P'
                ? ".pdf"
                : bytes.Length > 3 && bytes[0] == 0x89 ? ".png"
                : bytes.Length > 3 && bytes[0] == 0xFF ? ".jpg"
                : ".webp";
            // Named by message id, so opening the same attachment again overwrites the same
            // temporary file.
            var file = Path.Combine(Path.GetTempPath(), "drararix-support-" + item.M.Id + extension);
            await File.WriteAllBytesAsync(file, bytes);

            // Opened in whatever the system uses for that kind of file.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            Error = ex.Message;
        }
    }

    /// <summary>What the portal brings over — a topic, its words, whether it is urgent.</summary>
    internal void Fill(string category, string subject, string body, bool urgent)
        => (Category, Subject, Body, Urgent) = (category, subject, body, urgent);
}
