using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Where the school's notices and fee reminders go: what went out and what it cost. While a
/// message is being written, this shows who will receive it, in how many parts it will be sent
/// and what that is worth from the school's credit, and nothing is sent until the operator has
/// seen that figure and said yes. It also keeps the credit orders and their payments.
/// </summary>
public sealed partial class MessagesViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    public string Key => "messages";
    public string Title => "SMS & WhatsApp";
    public string Subtitle => "Notices and fee reminders to families and staff · automatic alerts as you set them · every message and its cost";

    /// <summary>
    /// The notifications action is offered only to those who can manage the account.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Data?.CanManage == true ? [new("Automatic notifications", "bell-ringing", OpenNotificationsCommand)] : [];
    public IReadOnlyList<SvcOption> OutboxChannels { get; } =
    [
        new("", "SMS and WhatsApp"),
        new("sms", "SMS"),
        new("whatsapp", "WhatsApp"),
    ];

    /// <summary>
    /// One page of these at a time, so a school that has been sending messages since 2022 holds
    /// only the page on screen in memory. Next/Prev calls <see cref="FetchAsync"/> again to fetch the next page.
    /// </summary>
    public ListPager Pager => _pager ??= new ListPager(FetchAsync);
    public ObservableCollection<MessageSectionItem> Sections { get; } = [];
    /// <summary>
    /// Every message within the filter, most recent first. The list to scroll through when
    /// something did not arrive: it shows the phone number that was aimed at, and the reason in
    /// words when the carrier refused it. The server pages it; one page is all this holds.
    /// </summary>
    public ObservableCollection<MessageOutboxItem> Outbox { get; } = [];
    /// <summary>
    /// The sends that went out together, so a notice that hit three hundred phones reads as one
    /// line rather than three hundred of them.
    /// </summary>
    public ObservableCollection<MessageBatchItem> Batches { get; } = [];
    /// <summary>
    /// What has been spent, largest cost first.
    /// </summary>
    public ObservableCollection<MessageSpendItem> Spent { get; } = [];
    /// <summary>
    /// What has been ordered, and the code to quote if the bank transfer is asked about.
    /// </summary>
    public ObservableCollection<MessageOrderItem> Orders { get; } = [];
    public ObservableCollection<MessageFilter> Filters { get; } = [];

    [ObservableProperty] private MessagesPage? _data;
    /// <summary>
    /// The account every payment goes to, fetched once from the cloud.
    /// </summary>
    [ObservableProperty] private PayToView? _payTo;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    /// <summary>
    /// Why a message was <i>not</i> sent, where retrying will not help. Shown at the point it
    /// happened, rather than translated into a message about the screen.
    /// </summary>
    [ObservableProperty] private string? _refusal;
    /// <summary>
    /// The icon that goes with the refusal: different when the add-on has been switched off
    /// than when nobody would receive the message.
    /// </summary>
    [ObservableProperty] private string _refusalIcon = "warning";
    /// <summary>
    /// What was just sent, and to how many, right here rather than in the shell's status bar:
    /// after a notice has gone out, the notice itself is in front of you, and that is where
    /// you are looking for the answer to "did it go?".
    /// </summary>
    [ObservableProperty] private string? _sentText;

    [ObservableProperty] private string _audience = "all";
    [ObservableProperty] private string _channel = "sms";
    [ObservableProperty] private string _messageTitle = "";
    [ObservableProperty] private string _text = "";
    /// <summary>
    /// The fee reminder, kept apart from the notice text; its starting wording comes with the
    /// first page loaded.
    /// </summary>
    [ObservableProperty] private string _reminder = "";
    [ObservableProperty] private MessageEstimate? _estimate;
    [ObservableProperty] private string? _estimateError;
    [ObservableProperty] private bool _counting;
    [ObservableProperty] private bool _confirming;
    [ObservableProperty] private bool _sending;

    /// <summary>
    /// Which kind of message is being shown in <see cref="Outbox"/>, by the delivery status
    /// the carrier reported. <see langword="null"/> is every message.
    /// </summary>
    [ObservableProperty] private string? _filter;
    /// <summary>
    /// A send whose messages are being shown on their own, by that send's own name. Setting
    /// either filter clears the other: the two ask different questions of the same list.
    /// </summary>
    [ObservableProperty] private string? _batchId;
    /// <summary>
    /// The word typed above the message list, sent to the server together with <see cref="Filter"/>.
    /// The page is set back to the first one when this changes, so a match is never one of a list
    /// that was going to be abandoned.
    /// </summary>
    [ObservableProperty] private string _outboxQuery = "";
    [ObservableProperty] private string _outboxChannel = "";
    private ListPager? _pager;

    /// <summary>
    /// How much credit to request, as typed.
    /// </summary>
    [ObservableProperty] private string _creditAmount = "5000";

    /// <summary>
    /// The estimate is recalculated after the last character is typed, rather than after every one,
    /// by cancelling the one that is still waiting the moment another change comes in.
    /// </summary>
    private CancellationTokenSource? _estimateCts;

    public async Task LoadAsync() => await Pager.ReloadAsync();

    /// <summary>
    /// Fetches one page of messages. Called by <see cref="Pager"/> each time the operator moves between pages.
    /// </summary>
    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        // Data is still null only before the first page has arrived, so this marks the one fetch
        // that also sets up the reminder wording, the channel and the first estimate.
        var first = Data == null;
        try
        {
            // A blank or all-space search goes as null rather than as an empty word, and the empty
            // channel option ("SMS and WhatsApp") also goes as null, meaning both channels.
            var page = await api.MessagesAsync(Filter, BatchId, 1, ct, Pager.Query with
            {
                Q = OutboxQuery.Trim() is { Length: > 0 } q ? q : null
            },
            OutboxChannel.Length > 0 ? OutboxChannel : null);
            // A fetch overtaken by a newer one returns here before touching the pager or Data, so
            // an older page can never replace the one the operator asked for last.
            if (ct.IsCancellationRequested)
            {
                return;
            }
            Pager.Apply(page.List, page.List.Items.Count);
            Data = page;

            // PayTo stays null if this call fails, so a failure is simply tried again on the next
            // page fetch; it is never fetched again once it has arrived.
            if (PayTo == null)
            {
                try
                {
                    var pay = await api.PayToAsync();
                    PayTo = new PayToView(pay, false);
                }
                catch (ApiException)
                {
                }
            }
            if (first)
            {
                Reminder = Data.Reminder;
                // WhatsApp is preselected only when SMS is off and WhatsApp is on; every other
                // combination, including no add-on at all, starts on SMS.
                Channel = Data.Account.Account is { SmsEnabled: false, WhatsappEnabled: true } ? "whatsapp" : "sms";
                await EstimateNowAsync();
            }
        }
        catch (ApiException ex) when (!ct.IsCancellationRequested)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    /// <summary>
    /// The estimate and the send both build the draft from the same current fields, so the figure
    /// confirmed is for exactly what goes out.
    /// </summary>
    private MessageDraft Draft() => new(
        Audience,
        Channel,
        IsDues ? Reminder : Text,
        string.IsNullOrWhiteSpace(MessageTitle) ? null : MessageTitle.Trim(),
        Audience == "sections" ? Sections.Where(s => s.On).Select(s => s.S.Id).ToList() : []);

    /// <summary>
    /// Waits for the operator to stop typing before asking what the message will cost. An estimate
    /// that has been cancelled (a new one started in its place) simply does nothing, because the
    /// figure it was fetching is no longer the one the screen is showing.
    /// </summary>
    private async void QueueEstimate()
    {
        // Any edit withdraws a confirmation already on screen, because its figure no longer
        // matches the message.
        Confirming = false;
        _estimateCts?.Cancel();
        // The new source is stored before the delay, so a change arriving during the 250 ms wait
        // cancels this one, and the delay throws and is caught below.
        var cts = _estimateCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(250, cts.Token);
            await EstimateCoreAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Asks what the message will cost right now, for actions (choosing who receives it, or choosing
    /// the channel) that should not have to wait for the operator to type a key first.
    /// </summary>
    public async Task EstimateNowAsync()
    {
        _estimateCts?.Cancel();
        var cts = _estimateCts = new CancellationTokenSource();
        try
        {
            await EstimateCoreAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task EstimateCoreAsync(CancellationToken ct)
    {
        Counting = true;
        try
        {
            Estimate = await api.EstimateMessageAsync(Draft(), ct);
            // A request overtaken while it was in flight leaves EstimateError as it stood.
            ct.ThrowIfCancellationRequested();
            EstimateError = null;
        }
        catch (ApiException ex)
        {
            // A refusal that arrives after this estimate was overtaken is dropped, so it cannot
            // replace the newer estimate's result.
            if (ct.IsCancellationRequested)
            {
                return;
            }
            Estimate = null;
            EstimateError = ApiErrorText.Text(ex);
        }
        finally
        {
            // Only the estimate still current clears Counting; an overtaken one leaves it set for
            // the newer call, which clears it when it finishes.
            if (!ct.IsCancellationRequested)
            {
                Counting = false;
            }
        }
    }

    [RelayCommand]
    private void SetAudience(string audience) => Audience = audience;

    [RelayCommand]
    private void SetChannel(string channel) => Channel = channel;

    [RelayCommand]
    private void AskSend()
    {
        // The command can run while sending is not allowed (no recipients, inactive account, a
        // send under way), so it checks again here.
        if (!CanSend)
        {
            return;
        }
        Refusal = null;
        Status = null;
        SentText = null;
        // The cost may have changed since the estimate was last shown, so the question is
        // refreshed just before it appears.
        OnPropertyChanged(nameof(ConfirmText));
        Confirming = true;
    }

    [RelayCommand]
    private void KeepEditing() => Confirming = false;

    /// <summary>
    /// Sends the message. Once it is queued, the list goes back to the first page of every message,
    /// where its delivery appears; if it is refused, the reason is shown with an icon that fits it.
    /// </summary>
    [RelayCommand]
    public async Task SendAsync()
    {
        Confirming = false;
        Refusal = null;
        Error = null;
        Status = null;
        SentText = null;
        Sending = true;
        try
        {
            var sent = await api.SendMessageAsync(Draft());
            // Counts use invariant grouping, for example 1234 messages reads "1,234".
            SentText = L.T(":messages message(s) to :recipients recipient(s) are on their way. Delivery appears below as it happens.",
                ("messages", sent.Messages.ToString("#,0", CultureInfo.InvariantCulture)), ("recipients", sent.Recipients.ToString("#,0", CultureInfo.InvariantCulture)));
            MessageTitle = "";
            Text = "";
            // Both filters are cleared so that the first page of every message, where the new send
            // appears, is what comes back.
            Filter = null;
            BatchId = null;
            await Pager.ResetAsync();
        }
        catch (ApiException ex)
        {
            // Known refusal codes get their own icon; any other code falls back to the general
            // warning.
            RefusalIcon = ex.Code switch
            {
                "addon_inactive" => "plugs",
                "channel_off" => "chat-circle-dots",
                "nobody" => "users-three",
                "no_credit" => "wallet",
                _ => "warning",
            };
            // The server's reason is shown as it stands, in place of a general error.
            Refusal = ApiErrorText.Text(ex);
        }
        finally
        {
            Sending = false;
        }
    }

    [RelayCommand]
    private async Task FilterAsync(MessageFilter f)
    {
        var next = f.Status;
        Filter = next;
        // Choosing a status clears the batch filter; the two are never both set by these commands.
        BatchId = null;
        await Pager.ResetAsync();
    }

    /// <summary>
    /// Open one send's own messages rather than every message the school has sent.
    /// </summary>
    [RelayCommand]
    public async Task OpenBatchAsync(MessageBatchItem b)
    {
        var next = b.B.Id;
        // Opening a batch clears the status filter, for the same reason.
        Filter = null;
        BatchId = next;
        await Pager.ResetAsync();
    }

    [RelayCommand]
    private async Task RetryAsync(MessageOutboxItem m)
    {
        Error = null;
        Status = null;
        try
        {
            var done = await api.RetryMessageAsync(m.M.Id);
            // The page is reloaded before the server's answer is shown, and Status is set after
            // the reload; the fetch clears Error but leaves Status untouched.
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    /// <summary>
    /// Stop sending a message that is still waiting. The list is reloaded afterwards, so the
    /// message shows as it now stands.
    /// </summary>
    [RelayCommand]
    private async Task CancelMessageAsync(MessageOutboxItem m)
    {
        Error = null;
        Status = null;
        try
        {
            var done = await api.CancelMessageAsync(m.M.Id);
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    /// <summary>
    /// The preset amounts offered by the credit page. The amount is still typed freely below them.
    /// </summary>
    [RelayCommand]
    private void PickAmount(string amount) => CreditAmount = amount;

    /// <summary>
    /// Orders credit for the amount typed; an amount that cannot be read goes as zero, for the
    /// server to answer.
    /// </summary>
    [RelayCommand]
    private async Task OrderCreditAsync()
    {
        Error = null;
        Status = null;
        // The amount is read with invariant rules, so "5,000" and "5000.50" parse, while text such
        // as "5.000,00" fails and is sent as zero.
        if (!decimal.TryParse(CreditAmount.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount))
        {
            amount = 0;
        }
        try
        {
            var done = await api.RequestCreditAsync(amount);
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    /// <summary>
    /// Hands in the reference of the transfer that paid for an order. Nothing is sent while the
    /// reference is blank.
    /// </summary>
    [RelayCommand]
    private async Task SubmitPaymentAsync(MessageOrderItem o)
    {
        Error = null;
        Status = null;
        // A blank or all-space reference returns without calling the server, and without any
        // message.
        if (string.IsNullOrWhiteSpace(o.Reference))
        {
            return;
        }
        try
        {
            var done = await api.SubmitCreditPaymentAsync(o.O.Id, o.Reference.Trim());
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    /// <summary>
    /// Automatic notifications (which events, which days) live on their own page, because
    /// what went out, what it cost and who has been asked to pay live here. Deliberately via
    /// the shell, which lists and activates pages for us, rather than by reaching for the screen.
    /// </summary>
    [RelayCommand]
    private Task OpenNotificationsAsync() => services.GetRequiredService<ShellViewModel>().OpenAsync("notifications");

    partial void OnDataChanged(MessagesPage? value)
    {
        // Every list is emptied first so that a reload never doubles its rows; when Data is null
        // they stay empty.
        Outbox.Clear();
        Batches.Clear();
        Spent.Clear();
        Orders.Clear();
        Filters.Clear();
        if (value != null)
        {
            foreach (var message in value.Outbox.Messages)
            {
                Outbox.Add(new MessageOutboxItem(message, value.Events));
            }
            foreach (var batch in value.Batches)
            {
                // The batch currently opened is marked, so the selection survives a reload.
                Batches.Add(new MessageBatchItem(batch, batch.Id == BatchId));
            }
            foreach (var spend in value.Account.Spent.OrderByDescending(x => x.Cost))
            {
                Spent.Add(new MessageSpendItem(spend, value.Events));
            }
            foreach (var order in value.Account.Orders)
            {
                Orders.Add(new MessageOrderItem(order));
            }
            // "All" is marked only when neither a status nor a batch is chosen; its count is
            // always 0.
            Filters.Add(new MessageFilter(null, "All", 0, Filter == null && BatchId == null));
            foreach (var (status, label) in new[] { ("sent", "Sent"), ("queued", "Waiting"), ("held", "Held"), ("failed", "Failed") })
            {
                // A status the server sends no count for shows 0.
                Filters.Add(new MessageFilter(status, label, value.Account.Counts.GetValueOrDefault(status), Filter == status));
            }
            // Sections are built only once, so the operator's ticks survive reloads and paging;
            // each tick change asks for a new estimate.
            if (Sections.Count == 0)
            {
                foreach (var section in value.Sections)
                {
                    var item = new MessageSectionItem(section);
                    item.PropertyChanged += (_, _) => QueueEstimate();
                    Sections.Add(item);
                }
            }
        }
        // The derived figures read Data and the lists, so each is raised by name here.
        foreach (var name in new[]
        {
            nameof(Balance), nameof(BalanceLow), nameof(AddonLine), nameof(SentCount), nameof(SpentText), nameof(SpentTotal),
            nameof(Waiting), nameof(Held), nameof(Failed), nameof(HeldAny), nameof(FailedAny), nameof(Active), nameof(CanManage),
            nameof(NoMessages), nameof(NoMessagesText), nameof(NothingSpent), nameof(CreditHint), nameof(Actions), nameof(CanSend),
        })
        {
            OnPropertyChanged(name);
        }
    }

    partial void OnAudienceChanged(string value)
    {
        OnPropertyChanged(nameof(IsDues));
        OnPropertyChanged(nameof(TitlePlaceholder));
        QueueEstimate();
    }

    partial void OnChannelChanged(string value)
    {
        OnPropertyChanged(nameof(ShowParts));
        QueueEstimate();
    }

    partial void OnTextChanged(string value) => QueueEstimate();

    partial void OnReminderChanged(string value) => QueueEstimate();

    partial void OnEstimateChanged(MessageEstimate? value)
    {
        foreach (var name in new[] { nameof(Recipients), nameof(PartsText), nameof(CostText), nameof(SampleUrdu), nameof(CanSend), nameof(ConfirmText) })
        {
            OnPropertyChanged(name);
        }
    }

    partial void OnSendingChanged(bool value) => OnPropertyChanged(nameof(CanSend));

    /// <summary>
    /// Changing the search word or channel goes back to the first page; the reset is started and
    /// not awaited.
    /// </summary>
    partial void OnOutboxQueryChanged(string value) => _ = Pager.ResetAsync();

    partial void OnOutboxChannelChanged(string value) => _ = Pager.ResetAsync();

    partial void OnCreditAmountChanged(string value) => OnPropertyChanged(nameof(CreditHint));

    // From here is what the screen shows, not what is stored.

    public string Balance => Pkr.Format(Account?.Balance ?? 0);
    /// <summary>
    /// A balance at zero or below counts as low, and so does having no account at all.
    /// </summary>
    public bool BalanceLow => (Account?.Balance ?? 0) <= 0;
    private MessagingAccount? Account => Data?.Account;
    private MessagingAddon? Addon => Data?.Account.Account;

    public string AddonLine
    {
        get
        {
            if (Addon is not { } a)
            {
                return L.Instance.Get("SMS & WhatsApp add-on not set up yet");
            }
            // Any status other than "active" is shown as a line of its own, in place of the
            // channel details.
            if (a.Status != "active")
            {
                return L.Instance.Get("Add-on " + a.Status);
            }
            var parts = new List<string>();
            if (a.SmsEnabled)
            {
                parts.Add(a.SmsRoute == "masked"
                    ? L.T("SMS as :sender", ("sender", a.SmsSender))
                    : L.T("SMS from +:sender", ("sender", a.SmsSender)));
            }
            if (a.WhatsappEnabled)
            {
                parts.Add(L.T("WhatsApp +:number", ("number", a.WhatsappNumber)));
            }
            var line = string.Join(" · ", parts);
            if (a.Sandbox)
            {
                line += " · " + L.Instance.Get("test mode");
            }
            // The cloud note appears only when the account is relayed and a sync time is known.
            if (Account?.Relayed == true && a.RemoteSyncedAt is { } synced)
            {
                line += " · " + L.T("via DraraRix cloud, balance as of :when", ("when", MessageFormat.When(synced)));
            }
            return line;
        }
    }

    public string SentCount => (Account?.SentCount ?? 0).ToString("#,0", CultureInfo.InvariantCulture);
    public string SpentText => L.T("Rs :amount spent", ("amount", MessageFormat.Figure(Account?.SpentTotal ?? 0)));
    public string SpentTotal => "Rs " + MessageFormat.Figure(Account?.SpentTotal ?? 0);

    private int Count(string status) => Account?.Counts.GetValueOrDefault(status) ?? 0;
    /// <summary>
    /// Messages being sent count as waiting, alongside queued ones.
    /// </summary>
    public int Waiting => Count("queued") + Count("sending");
    public int Held => Count("held");
    public int Failed => Count("failed");
    public bool HeldAny => Held > 0;
    public bool FailedAny => Failed > 0;
    public bool Active => Account?.Active == true;
    public bool CanManage => Data?.CanManage == true;

    public bool NoMessages => Data is not null && Outbox.Count == 0;
    /// <summary>
    /// Why the list is empty: with a search or a channel chosen, "no messages match" and
    /// "no messages yet" are different things.
    /// </summary>
    public string NoMessagesText => L.Instance.Get((OutboxQuery.Trim().Length > 0 || OutboxChannel.Length > 0) ? "No messages match." : "No messages yet. Switch on automatic notifications or send a notice above.");
    public bool NothingSpent => Data is not null && Spent.Count == 0;

    /// <summary>
    /// What a given amount of credit is roughly worth in English SMS from this account, so the
    /// figure they are typing is not a bare number.
    /// </summary>
    public string CreditHint
    {
        get
        {
            // The hint stays empty without an add-on, with a rate of zero or below (which also
            // avoids dividing by zero), or with an amount that does not parse.
            if (Addon is not { } a || a.SmsRate <= 0 || !decimal.TryParse(CreditAmount, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount))
            {
                return "";
            }
            // This rounds down to whole messages, for example 5000 at a rate of 3 gives 1666.67,
            // shown as "1,666".
            var texts = Math.Floor(amount / a.SmsRate);
            return L.T("About :n English SMS at Rs :rate.", ("n", texts.ToString("#,0", CultureInfo.InvariantCulture)), ("rate", MessageFormat.Figure(a.SmsRate)));
        }
    }

    public bool IsDues => Audience == "dues";
    public string TitlePlaceholder => L.Instance.Get(IsDues ? "November fee reminder" : "Parent-teacher meeting");
    public string Recipients => Estimate?.Recipients.ToString("#,0", CultureInfo.InvariantCulture) ?? "";
    public string PartsText => Estimate is { } e ? e.Parts + " · " + L.T(":n letters", ("n", e.Chars)) : "";
    /// <summary>
    /// Cost is shown with grouping and two decimals, for example 1234.5 reads "Rs 1,234.50".
    /// </summary>
    public string CostText => Estimate is { } e ? "Rs " + e.Cost.ToString("#,0.00", CultureInfo.InvariantCulture) : "";
    /// <summary>
    /// Parts are shown only for SMS.
    /// </summary>
    public bool ShowParts => Channel != "whatsapp";
    /// <summary>
    /// A message in Urdu is sent as Unicode, which is what this is here for showing: it is carried
    /// in far fewer letters per part than an English one, and the school is charged the same per
    /// part either way.
    /// </summary>
    public bool SampleUrdu => Estimate?.Unicode == true;
    /// <summary>
    /// Sending needs an estimate that reaches at least one recipient, an active account, and no
    /// send already under way.
    /// </summary>
    public bool CanSend => Estimate is { Recipients: > 0 } && Active && !Sending;

    /// <summary>
    /// A cost of zero or less asks without a price; otherwise the price has two decimals and no
    /// grouping, for example 1234.5 reads "1234.50".
    /// </summary>
    public string ConfirmText => Estimate is { } e
        ? (e.Cost <= 0
            ? L.T("Send to :n recipient(s)?", ("n", e.Recipients.ToString("#,0", CultureInfo.InvariantCulture)))
            : L.T("Send to :n recipient(s) for about Rs :cost?", ("n", e.Recipients.ToString("#,0", CultureInfo.InvariantCulture)), ("cost", e.Cost.ToString("0.00", CultureInfo.InvariantCulture))))
        : "";
}
