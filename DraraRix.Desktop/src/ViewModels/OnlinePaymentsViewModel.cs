/*
 * Shows the last 30 days of online fee payments as a paged, searchable list, with totals and an
 * action that posts waiting receipts. ListPager calls FetchAsync. Changing Query resets the pager,
 * and FetchAsync sends the pager's query with Q replaced by the search text. Each fetch applies
 * the paging info, rebuilds Rows and copies the totals. The Waiting count decides whether Actions
 * offers the settle command. SettleAsync asks the server to settle, reloads the list, then reports
 * the receipt count and any errors.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;

namespace DraraRix.Desktop.ViewModels;

public sealed class OnlinePaymentItem
{
    private readonly OnlinePaymentRow row;

    public OnlinePaymentItem(OnlinePaymentRow r) => row = r;

    /// <summary>
    /// Converts to a fixed UTC+5 offset before formatting. A null CreatedAt gives an empty string.
    /// </summary>
    public string WhenText => row.CreatedAt?.ToOffset(TimeSpan.FromHours(5))
        .ToString("d MMM, h:mm tt", Support.L.Instance.Culture) ?? "";
    public string Name => row.Name;
    public string Sub => row.AdmissionNo + (row.WholeFamily
        ? " · " + Support.L.Instance.Get("whole family") : "");
    public string PaidBy => row.Parent ?? Support.L.Instance.Get("Guardian");
    public string Gateway => Support.L.Instance.Get(row.ProviderLabel);
    /// <summary>
    /// Prefers the gateway's own transaction ID and falls back to the local reference.
    /// </summary>
    public string Txn => row.ProviderTxn ?? row.TxnRef;

    /// <summary>
    /// Any status other than paid, failed or created is shown as "Abandoned".
    /// </summary>
    public string StateText => Support.L.Instance.Get(row.Status switch
    {
        "paid" => "Paid",
        "failed" => "Declined",
        "created" => "Not finished",
        _ => "Abandoned",
    });
    public string Tone => row.Status switch
    {
        "paid" => "success",
        "failed" => "danger",
        _ => "muted",
    };

    /// <summary>The gateway's refusal reason, shown only on declines.</summary>
    public string? Reason => row.Status == "failed" && row.ResponseMessage is { Length: > 0 } m ? m : null;

    /// <summary>
    /// A paid row without a receipt number yet shows "posting…". Any other row without one shows a
    /// dash.
    /// </summary>
    public string Receipt => row.ReceiptNo ?? (row.Status == "paid" ? Support.L.Instance.Get("posting…") : "—");
    /// <summary>
    /// Whole amounts drop decimals, so 1500 becomes "1,500", while 1500.5 becomes "1,500.50".
    /// </summary>
    public string AmountText => row.Amount.ToString(
        row.Amount % 1m == 0m ? "#,0" : "#,0.00", CultureInfo.InvariantCulture);
}

public sealed partial class OnlinePaymentsViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;

    public OnlinePaymentsViewModel(DraraRixApi api)
    {
        this.api = api;
        Pager = new Support.ListPager(FetchAsync);
    }

    public Support.ListPager Pager { get; }

    public ObservableCollection<OnlinePaymentItem> Rows { get; } = new();
    public string EmptyText => Support.L.Instance.Get(string.IsNullOrWhiteSpace(Query)
        ? "No online payments yet." : "No online payments match this search.");

    [ObservableProperty] private decimal _received;
    /// <summary>"4 payments". Held as text so the plural rule can differ per language.</summary>
    [ObservableProperty] private string _paymentsText = "";
    [ObservableProperty] private int _waiting;
    [ObservableProperty] private int _declined;
    [ObservableProperty] private bool _canSetup;
    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private string? _status, _error;
    [ObservableProperty] private string _query = "";

    /// <summary>
    /// The reset task is discarded, so every keystroke starts a new fetch without waiting.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = Pager.ResetAsync();

    /// <summary>
    /// Actions is computed from Waiting, so its change must be raised by hand.
    /// </summary>
    partial void OnWaitingChanged(int value) => OnPropertyChanged(nameof(Actions));

    public string Key => "online";
    public string Title => "Online payments";
    public string Subtitle => "Paid by parents from the parent portal — last 30 days";

    /// <summary>
    /// Builds a new array on each read, so bindings see the settle button appear or disappear when
    /// Waiting crosses zero.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Waiting > 0
        ? new[] { new PageAction("Post waiting receipts", "receipt", SettleCommand, true) }
        : Array.Empty<PageAction>();

    public Task LoadAsync() => Pager.ReloadAsync();

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            var f = await api.OnlinePaymentsAsync(30, Pager.Query with { Q = Query }, ct);
            // A cancelled fetch has been overtaken by a newer one, so its results must not
            // overwrite the list.
            if (ct.IsCancellationRequested) return;
            Pager.Apply(f.List, f.Rows.Count);
            // EmptyText depends on Query, so it is refreshed after every fetch.
            OnPropertyChanged(nameof(EmptyText));

            Rows.Clear();
            foreach (var r in f.Rows)
            {
                Rows.Add(new OnlinePaymentItem(r));
            }

            Received = f.Totals.Received;
            PaymentsText = Support.L.T(":n payments", ("n", f.Totals.Paid));
            Waiting = f.Totals.Waiting;
            Declined = f.Totals.Declined;
            CanSetup = f.CanSetup;
            // Set only after a successful fetch, so a failed first load leaves it false.
            Loaded = true;
        }
        catch (ApiException ex) { Error = Support.ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private async Task SettleAsync()
    {
        Error = Status = null;
        try
        {
            var r = await api.SettleOnlinePaymentsAsync();
            // Reloading first refreshes the totals. Status and Error are set afterwards because
            // FetchAsync clears Error.
            await LoadAsync();
            // The count picks the singular key only when it equals 1, so 0 gives ":n receipts".
            Status = Support.L.T(r.Receipts == 1 ? ":n receipt" : ":n receipts",
                                 ("n", r.Receipts));
            if (r.Errors.Count > 0)
            {
                // Each server error is localized and shown on its own line.
                Error = string.Join(Environment.NewLine, r.Errors.Select(Support.L.Instance.Get));
            }
        }
        catch (ApiException ex) { Error = Support.ApiErrorText.Text(ex); }
    }
}
