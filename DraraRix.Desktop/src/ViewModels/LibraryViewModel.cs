/*
 * A view model for one library page that runs in two modes: the circulation desk (issue, return,
 * mark lost, loan rules) and a paged title catalogue with search and category filters, plus a
 * drawer for adding titles or copies and withdrawing a copy. Desk data arrives in Desk, and
 * OnDeskChanged rebuilds the overdue and recent lists, the proposed return date and the rule text
 * boxes, then raises change notices for every counter derived from Desk. Each desk action clears
 * Error and Status, calls the API, shows the server's message, clears its inputs and fetches the
 * desk again. The catalogue is reached by setting Mode to "catalogue" on the instance the service
 * provider returns and showing it through the shell. Its Pager pulls pages through
 * FetchCatalogueAsync, and a search or category change resets the pager unless a fetch is applying
 * its results.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The college library — the desk by default, the title catalogue when asked for.</summary>
public sealed partial class LibraryViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    public string Key => "library";

    /// <summary>"desk" for the circulation desk; "catalogue" for the titles, opened from the desk
    /// through <see cref="CatalogueCommand"/>.</summary>
    [ObservableProperty, NotNull] private string _mode = "desk";
    /// <summary>
    /// Error carries the text ApiErrorText makes from a failed call or a validation message; Status
    /// carries the server's success message.
    /// </summary>
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;

    /// <summary>
    /// Resolved from the provider on every read rather than kept in a field.
    /// </summary>
    private ShellViewModel Shell => services.GetRequiredService<ShellViewModel>();

    public string Title => Mode == "catalogue" ? "Library catalogue" : "Library";

    /// <summary>
    /// Example in catalogue mode: Total 1234 with Search " tagore " reads "1,234 titles matching
    /// “tagore”", and the invariant culture keeps the comma separator. Both modes give "" until
    /// their first load.
    /// </summary>
    public string Subtitle => Mode == "catalogue"
        ? _catalogue is null ? "" :
            L.T(Pager.Total == 1 ? ":n title" : ":n titles", ("n", Pager.Total.ToString("#,0", CultureInfo.InvariantCulture)))
            + (Search.Trim() is { Length: > 0 } q ? " " + L.T("matching “:q”", ("q", q)) : "")
        : Desk is null ? ""
        : L.T(":titles titles · :copies copies · :out out now", ("titles", Desk.Counts.Titles),
            ("copies", Desk.Counts.Copies), ("out", Desk.Counts.Issued));

    /// <summary>
    /// A new list is built on each read, so Refresh must raise Actions whenever Mode changes.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Mode != "catalogue"
        ? new[] { new PageAction("Catalogue", "books", CatalogueCommand) }
        : new PageAction[]
        {
            new("Desk", "arrow-left", Shell.BackCommand),
            new("Add books", "plus", AddBookCommand, Primary: true),
        };

    /// <summary>
    /// Title, Subtitle and Actions are computed from Mode, so bound views only update after this
    /// notice.
    /// </summary>
    partial void OnModeChanged(string value) => Refresh();

    /// <summary>
    /// Raises change notices for the computed header properties; it is called after Mode, Desk or a
    /// catalogue page changes.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(Actions));
    }

    /// <summary>
    /// Catalogue mode reloads the pager's current page, and desk mode fetches the desk. Only
    /// ApiException becomes Error, so any other exception reaches the caller.
    /// </summary>
    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            if (Mode == "catalogue") { await Pager.ReloadAsync(); return; }
            Desk = await api.LibraryDeskAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    // === The desk

    [ObservableProperty] private LibraryDesk? _desk;

    /// <summary>
    /// The same collection instances stay bound, and OnDeskChanged refills them in place.
    /// </summary>
    public ObservableCollection<LibraryOverdueItem> Overdue { get; } = new();
    public ObservableCollection<LibraryRecentItem> Recent { get; } = new();

    /// <summary>
    /// A null desk empties both lists but keeps the previous ReturnBy and rule fields.
    /// </summary>
    partial void OnDeskChanged(LibraryDesk? value)
    {
        Overdue.Clear();
        Recent.Clear();
        if (value is not null)
        {
            foreach (var loan in value.Overdue) Overdue.Add(new LibraryOverdueItem(loan));
            foreach (var loan in value.Recent) Recent.Add(new LibraryRecentItem(loan));
            // With LoanDays 14, the issue form proposes today plus 14 days, and every desk reload
            // resets it.
            ReturnBy = SvcText.Today.AddDays(value.Rules.LoanDays);
            (LoanDays, MaxBooks, FinePerDay, FineCap) = (value.Rules.LoanDays.ToString(SvcText.En),
                value.Rules.MaxBooks.ToString(SvcText.En), value.Rules.FinePerDay.ToString(SvcText.En),
                value.Rules.FineCap.ToString(SvcText.En));
        }
        // These properties read Desk directly, so they need explicit notices when it changes.
        foreach (var n in new[] { nameof(OverdueCount), nameof(DueTodayText), nameof(Issued), nameof(ShelvesText),
                     nameof(FinesText), nameof(LostCount), nameof(FineRule) })
            OnPropertyChanged(n);
        Refresh();
    }

    /// <summary>
    /// Each desk counter below falls back to 0 while Desk is null.
    /// </summary>
    public int OverdueCount => Desk?.Overdue.Count ?? 0;
    public string DueTodayText => L.T(":n due back today", ("n", Desk?.DueToday.Count ?? 0));
    public int Issued => Desk?.Counts.Issued ?? 0;
    public string ShelvesText => L.T(":n on the shelves", ("n", Desk?.Counts.Available ?? 0));
    public string FinesText => SvcText.Rs(Desk?.FinesMonth ?? 0);
    public int LostCount => Desk?.Counts.Lost ?? 0;
    public string FineRule
    {
        get
        {
            var r = Desk?.Rules;
            if (r is null) return "";
            // A cap of 0 or less drops the cap clause. FinePerDay 5 with FineCap 100 gives "Rs 5 a
            // day, at most Rs 100".
            return r.FineCap > 0
                ? L.T("Late by students: Rs :fine a day, at most Rs :cap, added to their fees. Staff pay no fines.",
                    ("fine", r.FinePerDay), ("cap", r.FineCap))
                : L.T("Late by students: Rs :fine a day, added to their fees. Staff pay no fines.",
                    ("fine", r.FinePerDay));
        }
    }

    /// <summary>
    /// Set by ShowTab from the command parameter as given, with no check of the value.
    /// </summary>
    [ObservableProperty, NotNull] private string _tab = "issue";
    public string LostTabText => L.Instance.IsUrdu ? L.Instance.Get("Lost book") : "Lost";

    [ObservableProperty, NotNull] private string _issueAccession = "";
    [ObservableProperty, NotNull] private string _borrower = "";
    [ObservableProperty] private DateTime? _returnBy;

    [RelayCommand]
    private void ShowTab(string tab) => Tab = tab;

    /// <summary>
    /// Trims spaces and then every leading '#', so "#1024" gives 1024. Input such as "0", "-3" or
    /// "abc" fails and sets Error.
    /// </summary>
    private bool Accession(string text, out int no)
    {
        if (int.TryParse(text.Trim().TrimStart('#'), out no) && no > 0) return true;
        Error = L.Instance.Get("Enter the accession number written in the book.");
        return false;
    }

    [ObservableProperty, NotNull] private string _returnAccession = "";
    [ObservableProperty] private bool _waive;
    [ObservableProperty, NotNull] private string _waiveReason = "";

    [ObservableProperty, NotNull] private string _lostAccession = "";
    [ObservableProperty, NotNull] private string _lostAmount = "";
    /// <summary>
    /// Arms the two-press confirmation in LostAsync; KeepLost disarms it.
    /// </summary>
    [ObservableProperty] private bool _confirmLost;

    /// <summary>
    /// The rule inputs are kept as text for the text boxes and are filled from the desk rules in
    /// OnDeskChanged.
    /// </summary>
    [ObservableProperty, NotNull] private string _loanDays = "";
    [ObservableProperty, NotNull] private string _maxBooks = "";
    [ObservableProperty, NotNull] private string _finePerDay = "";
    [ObservableProperty, NotNull] private string _fineCap = "";

    [RelayCommand]
    private async Task IssueAsync()
    {
        Error = Status = null;
        if (!Accession(IssueAccession, out var no)) return;
        try
        {
            // ReturnBy is sent as SvcText.Ymd text, and an empty result is sent as null.
            var done = await api.IssueBookAsync(no, Borrower.Trim(), SvcText.Ymd(ReturnBy) is { Length: > 0 } at ? at : null);
            Status = SvcText.Msg(done.Message, done.Template, done.Args);
            IssueAccession = "";
            Borrower = "";
            Desk = await api.LibraryDeskAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private async Task ReturnAsync()
    {
        Error = Status = null;
        if (!Accession(ReturnAccession, out var no)) return;
        try
        {
            // The reason goes only when Waive is ticked and the trimmed reason is non-blank, so a
            // ticked box with a blank reason sends null.
            var done = await api.ReturnBookAsync(no, Waive && WaiveReason.Trim() is { Length: > 0 } why ? why : null);
            Status = SvcText.Msg(done.Message, done.Template, done.Args);
            ReturnAccession = "";
            Waive = false;
            WaiveReason = "";
            Desk = await api.LibraryDeskAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private async Task LostAsync()
    {
        Error = Status = null;
        if (!Accession(LostAccession, out var no)) return;
        // The accession is checked on both presses. The first press only arms the confirmation,
        // and the second disarms it and sends the request.
        if (!ConfirmLost) { ConfirmLost = true; return; }     // the second press confirms
        ConfirmLost = false;
        try
        {
            // A blank amount is sent as null.
            var saved = await api.BookLostAsync(no, LostAmount.Trim() is { Length: > 0 } amt ? amt : null);
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            LostAccession = "";
            LostAmount = "";
            Desk = await api.LibraryDeskAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private void KeepLost() => ConfirmLost = false;

    /// <summary>
    /// Unparsable or blank text gives 0: " 14 " becomes 14, but "14.5" becomes 0, so a bad rule
    /// entry is saved as 0.
    /// </summary>
    internal static int Num(string s) => int.TryParse(s.Trim(), out var n) ? n : 0;

    [RelayCommand]
    private async Task SaveRulesAsync()
    {
        Error = Status = null;
        try
        {
            var done = await api.SaveLibraryRulesAsync(new LibraryRules(
                Num(LoanDays), Num(MaxBooks), Num(FinePerDay), Num(FineCap)));
            Status = SvcText.Msg(done.Message, done.Template, done.Args);
            Desk = await api.LibraryDeskAsync();  // the rule line above reads these back
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private async Task CatalogueAsync()
    {
        // Switches the returned view model into catalogue mode before the shell shows it, so its
        // OnModeChanged notices fire first.
        var page = services.GetRequiredService<LibraryViewModel>();
        page.Mode = "catalogue";
        await Shell.ShowAsync(page);
    }

    // === The catalogue

    /// <summary>The titles on the current page of <see cref="Pager"/>.</summary>
    public ObservableCollection<LibraryBookItem> Books { get; } = new();

    /// <summary>
    /// Filled once from the first fetched page, with an empty-key entry first that means no filter.
    /// </summary>
    public ObservableCollection<SvcOption> Categories { get; } = new();
    /// <summary>
    /// Rebuilt from the catalogue's language map on each read and empty before the first fetch;
    /// OpenDrawer raises its notice.
    /// </summary>
    public IReadOnlyList<SvcOption> Languages => _catalogue is null
        ? new List<SvcOption>() : _catalogue.Languages.Select(l => new SvcOption(l.Key, l.Value)).ToList();

    public IReadOnlyList<string> CategoryNames => _catalogue?.Categories ?? Array.Empty<string>();
    [ObservableProperty, NotNull] private string _search = "";
    [ObservableProperty] private SvcOption? _category;
    public string EmptyText => L.Instance.Get(Search.Trim().Length > 0 ? "No books match." : "No books yet.");

    /// <summary>The catalogue comes page by page from the server, filtered there by the search
    /// and the category.</summary>
    public ListPager Pager => _pager ??= new(FetchCatalogueAsync);
    private ListPager? _pager;

    /// <summary>
    /// Sends the trimmed search or null, the category key or null, the token and the pager's query.
    /// After cancellation an ApiException is not caught here and goes to the pager's caller.
    /// </summary>
    private async Task FetchCatalogueAsync(CancellationToken ct)
    {
        Error = null;
        LibraryCatalogue list;
        try
        {
            var q = Search.Trim();
            list = await api.LibraryCatalogueAsync(q.Length > 0 ? q : null,
                string.IsNullOrEmpty(Category?.Key) ? null : Category!.Key, ct, Pager.Query);
        }
        catch (ApiException ex) when (!ct.IsCancellationRequested) { Error = ApiErrorText.Text(ex); return; }
        // Results that arrive after cancellation are dropped so they cannot overwrite a newer
        // page.
        if (ct.IsCancellationRequested) return;

        // The flag keeps OnSearchChanged and OnCategoryChanged from resetting the pager while
        // Category is set below, and finally clears it even when applying the page throws.
        _loading = true;
        try
        {
            _catalogue = list;
            Pager.Apply(list.List, list.Books.Count);
            Books.Clear();
            foreach (var book in list.Books) Books.Add(new LibraryBookItem(book, list.Languages));
            // Filled only while the list is empty, so the chosen category survives later pages and
            // searches.
            if (Categories.Count == 0)
            {
                Categories.Add(new SvcOption("", "All categories"));     // this page's own name for no filter
                foreach (var c in list.Categories) Categories.Add(new SvcOption(c, c));
                Category = Categories[0];
            }
        }
        finally { _loading = false; }
        OnPropertyChanged(nameof(EmptyText));
        Refresh();
    }
    private LibraryCatalogue? _catalogue;
    private bool _loading;

    /// <summary>
    /// In desk mode these inputs do nothing, so a desk instance never fetches catalogue pages.
    /// </summary>
    partial void OnSearchChanged(string value) { if (!_loading && Mode == "catalogue") Pager.ResetAsync(); }
    partial void OnCategoryChanged(SvcOption? value) { if (!_loading && Mode == "catalogue") Pager.ResetAsync(); }

    // === Adding books

    [ObservableProperty] private string? _bookId;       // null — a new title
    [ObservableProperty, NotNull] private string _bookTitle = "";
    [ObservableProperty, NotNull] private string _author = "";
    [ObservableProperty, NotNull] private string _publisher = "";
    [ObservableProperty, NotNull] private string _isbn = "";
    [ObservableProperty, NotNull] private string _bookCategory = "";
    [ObservableProperty, NotNull] private string _language = "en";
    [ObservableProperty, NotNull] private string _shelf = "";
    [ObservableProperty, NotNull] private string _price = "";
    [ObservableProperty, NotNull] private string _copies = "1";
    /// <summary>
    /// True for a new title, where the drawer shows the full form; false when only copies are added
    /// to BookId.
    /// </summary>
    public bool NewBook => BookId is null;
    public string DrawerTitle => BookId is not null
        ? L.T("More copies of :title", ("title", BookTitle)) : L.Instance.Get("Add a book");

    [RelayCommand]
    private void AddBook() => OpenDrawer(null, "");

    [RelayCommand]
    private void AddCopies(LibraryBookItem b) => OpenDrawer(b.B.Id, b.B.Title);

    /// <summary>
    /// Resets every form field, including the withdraw inputs and FormError, so a reopened drawer
    /// never shows an earlier entry. Languages and CategoryNames read a plain field, so they get
    /// explicit notices. The drawer binds to this view model.
    /// </summary>
    private void OpenDrawer(string? id, string title)
    {
        BookId = id; BookTitle = title;
        Author = Publisher = Isbn = BookCategory = Shelf = Price = "";
        Language = "en"; Copies = "1";
        WithdrawAccession = WithdrawReason = "";
        FormError = null;
        foreach (var n in new[] { nameof(Languages), nameof(CategoryNames), nameof(NewBook), nameof(DrawerTitle) })
            OnPropertyChanged(n);
        Shell.Drawer = new Views.LibraryBookDrawer { DataContext = this };
    }

    [RelayCommand]
    private void PickCategory(string c) => BookCategory = c;

    [ObservableProperty] private string? _formError;

    [RelayCommand]
    private async Task SaveBooksAsync()
    {
        FormError = null;
        // A failed parse leaves n at 0, and that count is still sent.
        int.TryParse(Copies.Trim(), out var n);
        try
        {
            // A new title sends every field, with blanks as null; more copies of an existing title
            // send only the count and BookId.
            var done = BookId is null
                ? await api.AddBooksAsync(new LibraryNewBook(Blank(BookTitle), n, null, Blank(Author), Blank(Publisher),
                    Blank(Isbn), Blank(BookCategory), Language, Blank(Shelf), Blank(Price)))
                : await api.AddBooksAsync(new LibraryNewBook(null, n, BookId));
            // The drawer closes only on success. Failures stay in the open drawer through
            // FormError.
            Shell.Drawer = null;
            Status = SvcText.Msg(done.Message, done.Template, done.Args);
            // Reloads whichever mode this instance is in.
            await LoadAsync();
        }
        catch (ApiException ex) { FormError = ApiErrorText.Text(ex); }
    }

    [ObservableProperty, NotNull] private string _withdrawAccession = "";
    [ObservableProperty, NotNull] private string _withdrawReason = "";

    [RelayCommand]
    private async Task WithdrawAsync()
    {
        FormError = null;
        // Reports into FormError rather than Error so the message shows inside the drawer.
        if (!int.TryParse(WithdrawAccession.Trim().TrimStart('#'), out var no))
        { FormError = L.Instance.Get("Enter the accession number written in the book."); return; }
        try
        {
            // The trimmed reason is sent even when it is empty.
            var done = await api.WithdrawCopyAsync(no, WithdrawReason.Trim());
            Shell.Drawer = null;
            Status = SvcText.Msg(done.Message, done.Template, done.Args);
            await LoadAsync();
        }
        catch (ApiException ex) { FormError = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// "  " gives null and " Tagore " gives "Tagore", so optional fields are sent as absent rather
    /// than blank.
    /// </summary>
    internal static string? Blank(string s) => s.Trim() is { Length: > 0 } t ? t : null;
}
