/*
 * Backs the certificates ledger page. A lazily built pager calls FetchAsync, which asks the API
 * for one page filtered by the chosen kind and the trimmed search text. It then rebuilds the kind
 * pills and wraps each row in a CertificateRowItem. Changing the query or picking a kind resets
 * the pager. Cancelling a row posts its trimmed reason, shows the server's message and reloads the
 * list. Row items hold each row's cancel toggle and reason, while the view model holds the
 * page-wide error and status text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Views;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One certificate on the ledger — a leaving, character or bonafide
/// certificate, with its cancel state.</summary>
public sealed partial class CertificateRowItem : ObservableObject
{
    public CertificateRowItem(CertificateRow c, string kindTitle, bool canIssue)
    {
        C = c;
        KindText = L.Instance.Get(kindTitle);
        // A row offers cancelling only when the page allows issuing and its status is exactly
        // "issued"; any other status hides the action.
        CanCancel = canIssue && c.Status == "issued";
        _reason = "";
    }

    public CertificateRow C { get; }
    public string KindText { get; }
    public bool Cancelled => C.Status == "cancelled";
    public bool CanCancel { get; }

    public string StudentMeta
    {
        get
        {
            var meta = C.AdmissionNo;
            var father = C.FatherName;
            // Joins the admission number to the father's name as " · s/o " plus the name; when
            // there is no father name, only the admission number is shown.
            return meta + (father is { Length: > 0 } ? " · " + L.Instance.Get("s/o") + " " + father : "");
        }
    }

    /// <summary>
    /// Parses the stored date with the invariant culture and reformats it in the UI culture; text
    /// that does not parse is shown as it came.
    /// </summary>
    public string Issued =>
        DateOnly.TryParse(C.IssuedOn, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d.ToString("d MMM yyyy", L.Instance.Culture)
            : C.IssuedOn;

    /// <summary>
    /// A cancelled row shows its cancel reason, or an empty reason when none is stored; otherwise a
    /// dues waiver is shown if present, else nothing.
    /// </summary>
    public string Note => Cancelled
        ? L.T("Cancelled: :reason", ("reason", C.CancelReason ?? ""))
        : (C.DuesWaiver is { Length: > 0 } w ? L.T("Dues waived: :reason", ("reason", w)) : "");

    public bool Waived => !Cancelled && C.DuesWaiver is { Length: > 0 };
    public string CancelPrompt => L.T("Why cancel :serial?", ("serial", C.SerialNo));

    [ObservableProperty] private bool _cancelling;
    [ObservableProperty]
    private string _reason;
}

public sealed record KindPill(string Key, string Text, bool Selected);

public sealed partial class CertificatesViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;
    private readonly DocumentPrinter _printer;

    public CertificatesViewModel(DraraRixApi api, IServiceProvider services, DocumentPrinter printer)
    {
        _api = api;
        _services = services;
        _printer = printer;
        Rows = [];
        Kinds = [];
        _query = "";
    }

    public string Key => "certificates";
    public string Title => "Certificates";
    public string Subtitle => "Leaving, character and bonafide certificates issued on this campus — numbered, reprintable, checkable by QR";

    public ObservableCollection<CertificateRowItem> Rows { get; }
    public ObservableCollection<KindPill> Kinds { get; }

    /// <summary>
    /// Built on first use, so the pager is bound to FetchAsync once for the life of the page.
    /// </summary>
    public ListPager Pager => _pager ??= new ListPager(FetchAsync);
    ListPager? _pager;

    [ObservableProperty] private string? _kind;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty]
    private string _query;

    partial void OnQueryChanged(string value)
    {
        OnPropertyChanged(nameof(EmptyText));
        // The reset is not awaited, so each edit restarts loading from the first page without
        // blocking the setter.
        _ = Pager.ResetAsync();
    }

    public string EmptyText => Query.Trim().Length > 0 ? L.Instance.Get("No certificates match.") : L.Instance.Get("No certificates yet. Issue one from a student’s profile (Certificate ▾).");

    public Task LoadAsync() => Pager.ReloadAsync();

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            // A blank or whitespace-only search is sent as null rather than an empty string, so
            // the server applies no text filter.
            var page = await _api.CertificatesAsync(Kind, Pager.Query with { Q = Query.Trim() is { Length: > 0 } q ? q : null }, ct);
            // A fetch that was cancelled for a newer request stops here, leaving the shown rows
            // and pills as they were.
            if (ct.IsCancellationRequested) return;

            Pager.Apply(page.List, page.Rows.Count);
            Kinds.Clear();
            // The "All" pill is selected when no kind is set; the other pills mirror the server's
            // kind list, translated.
            Kinds.Add(new("", L.Instance.Get("All"), string.IsNullOrEmpty(Kind)));
            foreach (var (key, title) in page.Kinds)
                Kinds.Add(new(key, L.Instance.Get(title), key == Kind));

            Rows.Clear();
            foreach (var r in page.Rows)
                Rows.Add(new(r, page.Kinds.GetValueOrDefault(r.Kind, r.Kind), page.CanIssue));
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand] private async Task PickKindAsync(string? key)
    {
        // An empty key means all kinds and is stored as null, so no kind filter is sent.
        Kind = string.IsNullOrEmpty(key) ? null : key;
        await Pager.ResetAsync();
    }

    [RelayCommand] private async Task PrintAsync(string? snapshotId)
    {
        try { await DocumentWindow.OpenAsync(System.Windows.Application.Current.MainWindow, _printer, snapshotId!); }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>
    /// Toggles the inline reason prompt for that row only; other rows keep their state.
    /// </summary>
    [RelayCommand] private static void StartCancel(CertificateRowItem row) => row.Cancelling = !row.Cancelling;

    [RelayCommand] private async Task CancelAsync(CertificateRowItem row)
    {
        // Both messages are cleared first so that a message from an earlier action does not linger
        // next to the new result.
        Error = Status = null;
        try
        {
            var result = await _api.CancelCertificateAsync(row.C.Id, row.Reason.Trim());
            Status = result.Message;
            await LoadAsync();
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand] private async Task OpenStudentAsync(string? id)
    {
        var profile = _services.GetRequiredService<StudentViewModel>();
        // The student is set before navigating, so the profile page knows which student to load.
        profile.StudentId = id!;
        await _services.GetRequiredService<ShellViewModel>().ShowAsync(profile);
    }
}
