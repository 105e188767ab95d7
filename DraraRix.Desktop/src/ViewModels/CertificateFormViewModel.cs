/*
 * View model for the certificate form for one student. LoadAsync fetches the form for StudentId
 * and the selected Kind, copies the server's defaults into the editable fields, rebuilds the kind
 * pills and raises change notifications for every derived property. Picking a kind reloads the
 * form. IssueAsync sends the edited fields, turning blank ones into null and sending kind-specific
 * fields only for that kind, then reloads and opens the issued snapshot in a document window. API
 * failures are shown through Error rather than thrown.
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
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The certificate form for one student. After issuing, the form is reloaded
/// and the issued certificate is opened for printing.</summary>
public sealed partial class CertificateFormViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly DocumentPrinter _printer;

    /// <summary>
    /// The loaded form, null until the first successful load; every derived property below returns
    /// an empty or fallback value while it is null.
    /// </summary>
    [ObservableProperty] private CertificateForm? _f;
    /// <summary>
    /// Sent with the load request, then replaced by the kind the server returns.
    /// </summary>
    [ObservableProperty] private string _kind = "leaving";

    [ObservableProperty] private string _fatherName = "";
    [ObservableProperty] private string _classAdmitted = "";
    [ObservableProperty] private string _classLeft = "";
    [ObservableProperty] private string _session = "";
    [ObservableProperty] private string _conduct = "";
    [ObservableProperty] private DateTime? _leftOn;
    [ObservableProperty] private string _reason = "";

    /// <summary>
    /// Only used when issuing a leaving certificate for an active student; in every other case
    /// IssueAsync sends false and no LeftAs.
    /// </summary>
    [ObservableProperty] private bool _markLeft = true;
    [ObservableProperty] private string _leftAs = "withdrawn";

    /// <summary>
    /// Sent only for bonafide certificates.
    /// </summary>
    [ObservableProperty] private string _purpose = "";

    /// <summary>The optional remarks on the certificate.</summary>
    [ObservableProperty] private string _remarks = "";

    /// <summary>Why nothing is owed, when the owed balance was written off.</summary>
    [ObservableProperty] private string _duesWaiver = "";

    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    /// <summary>
    /// True while IssueAsync is running and reset in its finally block, even on failure.
    /// </summary>
    [ObservableProperty] private bool _busy;

    public CertificateFormViewModel(DraraRixApi api, DocumentPrinter printer)
    {
        _api = api;
        _printer = printer;
    }

    /// <summary>Set by the host before <see cref="LoadAsync"/> runs.</summary>
    public string StudentId { get; set; } = "";

    public ObservableCollection<KindPill> Kinds { get; } = [];

    public string Key => "certificates";

    /// <summary>
    /// The kind's label comes from F.Kinds; an unknown key is shown as the raw key.
    /// </summary>
    public string Title =>
        F is not null
            ? $"{L.Instance.Get(F.Kinds.GetValueOrDefault(Kind, Kind))} · {F.Student.FullName}"
            : L.Instance.Get("Certificates");

    /// <summary>
    /// Uses the editable ClassLeft field, not a stored value, and omits the father segment when the
    /// student has no father name.
    /// </summary>
    public string Subtitle =>
        F is not null
            ? F.Student.AdmissionNo + " · " + ClassLeft +
              (string.IsNullOrEmpty(F.Student.FatherName) ? "" : " · " + L.Instance.Get("s/o") + " " + F.Student.FatherName)
            : "";

    public bool Leaving => Kind == "leaving";
    public bool Bonafide => Kind == "bonafide";

    public bool ActiveStudent => F?.Student.Status == "active";
    public IReadOnlyList<KeyValuePair<string, string>> ConductChoices =>
        F?.Conduct.Select(c => new KeyValuePair<string, string>(c, L.Instance.Get(c))).ToList() ?? [];

    public IReadOnlyList<IssuedItem> Issued =>
        F?.Issued.Select(c => new IssuedItem(c,
            L.Instance.Get(F.Kinds.GetValueOrDefault(c.Kind, c.Kind)))).ToList() ?? [];

    public bool ShowMarkLeft => Leaving && ActiveStudent;

    public bool Owes => F is not null && F.Payable > 0m;
    public bool OwesOnLeaving => Leaving && Owes;

    /// <summary>A live SLC on file.</summary>
    public bool HasSlc =>
        F?.Issued.Any(c => c.Kind == "leaving" && c.Status == "issued") == true;

    /// <summary>
    /// Needs the server's CanIssue, and for a leaving certificate also no live SLC already issued.
    /// For example, a bonafide request depends on CanIssue alone.
    /// </summary>
    public bool CanIssueNow => (F?.CanIssue ?? false) && (!Leaving || !HasSlc);

    public bool SlcBlocked => Leaving && HasSlc;

    public string ClassLeftLabel => L.Instance.Get(Leaving ? "Class at leaving" : "Present class");
    /// <summary>
    /// The kind label is lowercased with the current UI culture before it is put into the button
    /// text.
    /// </summary>
    public string IssueText => F is null ? "" : L.T("Issue :kind", ("kind", L.Instance.Get(F.Kinds.GetValueOrDefault(Kind, Kind)).ToLower(L.Instance.Culture)));

    /// <summary>
    /// Reads the stored date with the invariant culture and shows it as day/month/year, so
    /// "2010-03-05" becomes "05/03/2010"; a missing or unparsable date shows a prompt instead.
    /// </summary>
    public string DobText =>
        DateOnly.TryParse(F?.Student.DateOfBirth, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : L.Instance.Get("Not on record — add it on the student profile");

    public string AdmittedText =>
        DateOnly.TryParse(F?.Student.AdmittedOn, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// "#,0" groups thousands and drops decimals, so 12500m is shown as "12,500".
    /// </summary>
    public string PayableHead => F is null ? "" : L.T("Rs :amount is still payable", ("amount", F.Payable.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)));
    public string FeesLine => F is null ? "" :
        Owes ? L.T("Rs :amount payable", ("amount", F.Payable.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)))
             : L.Instance.Get("Nothing payable");

    public string RecordLine => F is null ? "" :
        L.Instance.Get("B-Form") + " " + (F.Student.BFormNo ?? "—") + " · " +
        L.Instance.Get(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(F.Student.Status));

    /// <summary>
    /// The derived properties are computed getters with no backing fields, so the generated
    /// notifications for F and Kind do not reach the bindings; LoadAsync calls this after it has
    /// set F and Kind.
    /// </summary>
    private void Refresh()
    {
        foreach (var p in new[] {
            nameof(Title), nameof(Subtitle), nameof(ConductChoices), nameof(Issued), nameof(Leaving),
            nameof(Bonafide), nameof(ActiveStudent), nameof(ShowMarkLeft), nameof(Owes), nameof(OwesOnLeaving),
            nameof(HasSlc), nameof(CanIssueNow), nameof(SlcBlocked), nameof(ClassLeftLabel),
            nameof(IssueText), nameof(DobText), nameof(AdmittedText), nameof(PayableHead), nameof(FeesLine),
            nameof(RecordLine) })
            OnPropertyChanged(p);
    }

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // The requested kind decides which defaults the server returns.
            F = await _api.CertificateFormAsync(StudentId, Kind);
            Kind = F.Kind;

            var d = F.Defaults;
            FatherName = F.Student.FatherName ?? "";
            ClassAdmitted = d.ClassAdmitted;
            ClassLeft = d.ClassLeft;
            Session = d.Session;
            Conduct = d.Conduct;
            Reason = d.Reason;
            // Falls back to today when the server gives no leaving date or one that cannot be
            // parsed.
            LeftOn = DateTime.TryParse(d.LeftOn, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var dt) ? dt : DateTime.Today;

            // The pills are rebuilt on each load so that only the current kind is marked as
            // selected.
            Kinds.Clear();
            foreach (var (k, label) in F.Kinds)
                Kinds.Add(new KindPill(k, L.Instance.Get(label), k == Kind));
            Refresh();
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand]
    private async Task PickKindAsync(string key)
    {
        // Reloading replaces anything typed into the fields with the new kind's defaults.
        Kind = key;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task IssueAsync()
    {
        Error = Status = null;
        Busy = true;
        try
        {
            // Leaving-only fields are null for other kinds. MarkLeft and LeftAs follow the same
            // rule as ShowMarkLeft, so a hidden checkbox cannot mark the student as left.
            var r = await _api.IssueCertificateAsync(StudentId, new NewCertificate(
                Kind,
                Conduct: Nonzero(Conduct),
                Remarks: Nonzero(Remarks),
                FatherName: Nonzero(FatherName),
                ClassAdmitted: Nonzero(ClassAdmitted),
                ClassLeft: Nonzero(ClassLeft),
                Session: Nonzero(Session),
                LeftOn: Leaving ? LeftOn?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null,
                Reason: Leaving ? Nonzero(Reason) : null,
                DuesWaiver: Nonzero(DuesWaiver),
                MarkLeft: Leaving && ActiveStudent && MarkLeft,
                LeftAs: Leaving && ActiveStudent && MarkLeft ? LeftAs : null,
                Purpose: Bonafide ? Nonzero(Purpose) : null));

            // Set before the reload; LoadAsync clears only Error, so this message stays visible.
            Status = L.Error(r.Message, r.Template, r.Args);
            // The reload refreshes Issued and HasSlc, so the form shows the new certificate and a
            // second SLC is blocked.
            await LoadAsync();
            await DocumentWindow.OpenAsync(System.Windows.Application.Current.MainWindow!, _printer, r.SnapshotId, null, null);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task PrintAsync(string snapshotId)
    {
        try
        {
            // Reprints an earlier certificate by its snapshot id, taken from the Issued list.
            await DocumentWindow.OpenAsync(System.Windows.Application.Current.MainWindow!, _printer, snapshotId, null, null);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>
    /// Trims the value and turns an empty or whitespace-only one into null, so "  Grade 5 " becomes
    /// "Grade 5" and "   " becomes null.
    /// </summary>
    internal static string? Nonzero(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
