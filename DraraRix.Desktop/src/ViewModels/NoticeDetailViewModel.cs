/*
 * Shows one notice with its per-student acknowledgement list and lets staff withdraw it. LoadAsync
 * fetches the notice by NoticeId, so NoticeId must be set first. Assigning Data runs
 * OnDataChanged, which rebuilds Rows and raises change events for every property computed from
 * Data or Rows. Withdrawing takes two steps: AskWithdraw raises Confirming, then WithdrawAsync
 * clears it, calls the API and reloads so the status and actions match the server.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One pinned notice with the read-confirmation list — who has acknowledged, who has not — and the
/// withdraw control that pulls it from every portal immediately.</summary>
public sealed partial class NoticeDetailViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    public string Key => "notices";
    public string NoticeId { get; set; } = "";

    [ObservableProperty] private NoticeAcknowledgements? _data;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _confirming;

    public Notice? N => Data?.Notice;
    public string Title => N?.Title ?? L.Instance.Get("Notice");
    /// <summary>
    /// PublishOn is parsed as an invariant date and shown in the UI culture as day, short month and
    /// year; a value that does not parse is shown as it came.
    /// </summary>
    public string Subtitle => N == null ? ""
        : L.T("Published :date", ("date", DateOnly.TryParse(N.PublishOn, System.Globalization.CultureInfo.InvariantCulture, out var d)
              ? d.ToString("d MMM yyyy", L.Instance.Culture) : N.PublishOn))
          + (N.Status == "withdrawn" ? " · " + L.Instance.Get("withdrawn") : "");

    /// <summary>
    /// There are no actions until a notice is loaded, and Withdraw appears only while the status is
    /// "published".
    /// </summary>
    public IReadOnlyList<PageAction> Actions => N == null ? [] :
    [
        new PageAction("Notices", "arrow-left", services.GetRequiredService<ShellViewModel>().BackCommand),
        .. N.Status == "published" ? new[] { new PageAction("Withdraw", "eye-slash", AskWithdrawCommand) } : [],
    ];

    public ObservableCollection<NoticeAckItem> Rows { get; } = [];

    public bool NeedsAck => N?.NeedsAck ?? false;
    public string ListTitle => L.Instance.Get(NeedsAck ? "Read confirmations" : "Who it reaches");
    public string Done => Rows.Count(r => r.Confirmed).ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string OfText => " " + L.T("of :n confirmed", ("n", Rows.Count));
    public string StudentsText => L.T(":n students", ("n", Rows.Count));
    public bool Rtl => DiaryViewModel.IsRtl(N?.Body);

    public async Task LoadAsync()
    {
        Error = null;
        // On an API failure Data keeps its old value, so a previously loaded notice stays on
        // screen beside the error.
        try { Data = await api.NoticeAsync(NoticeId); }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand] private void AskWithdraw() => Confirming = true;
    [RelayCommand] private void KeepNotice() => Confirming = false;

    [RelayCommand]
    private async Task WithdrawAsync()
    {
        Error = null; Status = null; Confirming = false;
        try
        {
            var r = await api.WithdrawNoticeAsync(NoticeId);
            // The reload picks up the new status and drops the Withdraw action; Status is set
            // afterwards because LoadAsync clears Error but not Status.
            await LoadAsync();
            Status = L.Error(r.Message, r.Template, r.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    partial void OnDataChanged(NoticeAcknowledgements? value)
    {
        Rows.Clear();
        // Unacknowledged rows sort first (key 0) and acknowledged ones after (key 1); OrderBy is
        // stable, so each group keeps the server's order.
        if (value != null) foreach (var r in value.Rows.OrderBy(r => r.Ack != null ? 1 : 0))
            Rows.Add(new NoticeAckItem(r));
        // These properties are computed on read and raise no events of their own, so each one is
        // raised here; without this the view keeps stale values.
        foreach (var p in new[] { nameof(N), nameof(Title), nameof(Subtitle), nameof(Actions), nameof(NeedsAck), nameof(ListTitle),
                                  nameof(Done), nameof(OfText), nameof(StudentsText), nameof(Rtl) })
            OnPropertyChanged(p);
    }
}

public sealed class NoticeAckItem(NoticeAckRow r)
{
    public NoticeAckRow R => r;
    public bool Confirmed => r.Ack != null;
    public string Who => r.Ack == null ? "" : r.Ack.Name ?? L.Instance.Get("Guardian");
    /// <summary>
    /// The acknowledgement time is moved to a fixed UTC+5 offset before formatting, whatever the
    /// machine's time zone.
    /// </summary>
    public string When => r.Ack == null ? ""
        : r.Ack.AckedAt.ToOffset(TimeSpan.FromHours(5)).ToString("d MMM, h:mm tt", L.Instance.Culture);
}
