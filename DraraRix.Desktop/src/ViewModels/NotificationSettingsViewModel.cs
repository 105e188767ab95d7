using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One notification message the school switches on or off – what it says, who hears it,
/// and which channel carries it.</summary>
public sealed partial class NotificationRuleItem : ObservableObject
{
    private readonly IReadOnlyDictionary<string, string> _sample;
    private readonly MessageRates _rates;

    public NotificationRuleItem(NotificationRule r, IReadOnlyDictionary<string, string> sample,
        MessageRates rates)
    {
        R = r;
        _sample = sample;
        _rates = rates;
        // The backing fields are set directly so that no change handlers run during construction.
        // In particular, OnLanguageChanging would otherwise compare and rewrite Text before it has
        // been set.
        _on = r.Enabled;
        _channel = r.Channel;
        _language = r.Language;
        _text = r.Template;
    }

    /// <summary>The rule's factory original – the school can put its words back in either language.</summary>
    [RelayCommand]
    private void ResetWords()
        => Text = R.Defaults.GetValueOrDefault(Language) ?? Text;

    /// <summary>Shows or hides the editor for this message's wording.</summary>
    [RelayCommand]
    private void ToggleWords() => Open = !Open;

    public NotificationRule R { get; }

    public string Label => L.Instance.Get(R.Label);
    public string Description => L.Instance.Get(R.Description);

    /// <summary>Who receives the message, shown beside it.</summary>
    public string Who => "· " + (R.Audience switch
    {
        "staff" => L.Instance.Get("To staff (mobile on the staff record)"),
        "inquirer" => L.Instance.Get("To the parent who asked (mobile on the inquiry)"),
        _ => Right(R.Event) is { } right
            ? L.T("To linked guardians allowed to see :what",
                ("what", L.Instance.Get(right)))
            : L.Instance.Get("To linked guardians"),
    });

    /// <summary>
    /// This maps an event to the guardian permission named in Who. Events not listed give null, and
    /// the generic guardian wording is used.
    /// </summary>
    private static string? Right(string ev) => ev switch
    {
        "attendance.absent" or "attendance.late" => "attendance",
        "fees.received" or "fees.reminder" => "fees",
        "results.published" => "results",
        "leave.decided" => "leave requests",
        _ => null,
    };

    /// <summary>Manual messages (announcements) are sent by hand, not by an event.</summary>
    public bool Manual => R.Manual;

    /// <summary>The rule's placeholders, written as they appear in the message.</summary>
    public IReadOnlyList<string> Placeholders =>
        R.Placeholders.Select(p => "{" + p + "}").ToList();

    /// <summary>The message with the sample substituted – the same sample for every rule,
    /// so each shows what it will actually say rather than placeholders.</summary>
    public string Preview =>
        Regex.Replace(Regex.Replace(Text ?? "", @"\{(\w+)\}",
            m => _sample.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value), @"\s+", " ").Trim();

    /// <summary>English letters are 7-bit; anything beyond – Urdu or a letter outside the GSM set –
    /// makes the message go out as Unicode (70 a part) rather than GSM (160).</summary>
    public bool Unicode =>
        Regex.IsMatch(Preview, @"[^\x00-\x7F£¥èéùìòÇØøÅåÄÖÑÜäöñüà§¿¡€]");

    /// <summary>Whether the wording is in Urdu, so the box can read right to left.</summary>
    public bool IsUrdu => Language == "ur";

    /// <summary>
    /// This counts runes, not chars, so a letter outside the basic plane counts once, not as two
    /// UTF-16 halves.
    /// </summary>
    public int Letters => Preview.EnumerateRunes().Count();

    /// <summary>A message past one part's length travels as several parts, and each part is
    /// charged – so the count is shown before the school presses Save. GSM splits at 153,
    /// Unicode at 67.</summary>
    public int Parts => Unicode
        ? Letters > 70 ? (int)Math.Ceiling(Letters / 67.0) : 1
        : Letters > 160 ? (int)Math.Ceiling(Letters / 153.0) : 1;

    public string LettersText => $"{Letters} {L.Instance.Get("letters")} · "
        + L.Instance.Get(Unicode ? "Urdu (70 per SMS)" : "English (160 per SMS)");

    /// <summary>
    /// The plural "s" is added only when the interface is not in Urdu. The cost is the number of
    /// parts times the SMS rate, so 2 parts at 1.50 shows Rs 3.00, always with a dot whatever the
    /// culture.
    /// </summary>
    public string PartsText =>
        $"{Parts} {L.Instance.Get("SMS part")}{(Parts > 1 && !L.Instance.IsUrdu ? "s" : "")}"
        + $" · Rs {(Parts * _rates.Sms).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} "
        + L.Instance.Get("each time");

    /// <summary>The SMS box is not offered when the rule already chose WhatsApp.</summary>
    public bool ShowSms => Channel != "whatsapp";

    /// <summary>The WhatsApp rate is shown beside the box, so the price is visible where the
    /// channel is chosen.</summary>
    public bool ShowWhatsapp => Channel != "sms";

    public string WhatsappText => L.T("WhatsApp Rs :rate each time",
        ("rate", MessageFormat.Figure(_rates.Whatsapp)));

    public string WordsText => L.Instance.Get(Open ? "Close" : "Words");

    [ObservableProperty] private bool _on;

    [ObservableProperty] private string _channel;
    [ObservableProperty] private string _language;
    [ObservableProperty] private string _text;

    /// <summary>Whether this message's wording is open for editing. Kept here, not in the view, so
    /// the row keeps its state when the page redraws.</summary>
    [ObservableProperty] private bool _open;

    [ObservableProperty] private bool _saving;

    /// <summary>
    /// ShowSms and ShowWhatsapp both derive from Channel, so both are raised whenever it changes.
    /// </summary>
    partial void OnChannelChanged(string value)
    {
        OnPropertyChanged(nameof(ShowSms));
        OnPropertyChanged(nameof(ShowWhatsapp));
    }

    /// <summary>Wording left at the old language's default follows the switch to the new
    /// language's default; edited wording stays as it is.</summary>
    partial void OnLanguageChanging(string? oldValue, string newValue)
    {
        // This runs before Language takes the new value, so oldValue is still the language the
        // wording was written for. The comparison is trimmed, so stray spaces around an untouched
        // default still count as the default. If the new language has no default, the text is left
        // alone.
        if (oldValue is not null && R.Defaults.TryGetValue(oldValue, out var before)
            && (Text ?? "").Trim() == before.Trim() && R.Defaults.TryGetValue(newValue, out var after))
            Text = after;
    }

    /// <summary>
    /// The right-to-left layout flag follows Language.
    /// </summary>
    partial void OnLanguageChanged(string value) => OnPropertyChanged(nameof(IsUrdu));

    partial void OnTextChanged(string value)
    {
        // The generated setter raises only Text. Every value derived from the wording must be
        // raised here, or the preview and cost go stale.
        foreach (var name in new[]
                 {
                     nameof(Preview), nameof(Unicode), nameof(Letters), nameof(Parts),
                     nameof(LettersText), nameof(PartsText),
                 })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// The button caption follows Open, so it is raised whenever Open changes.
    /// </summary>
    partial void OnOpenChanged(bool value) => OnPropertyChanged(nameof(WordsText));
}

/// <summary>Notifications: which messages go out, on which channel and in which language.</summary>
public sealed partial class NotificationSettingsViewModel(DraraRixApi api, IServiceProvider services)
    : ObservableObject, IPage
{
    public string Key => "notifications";
    public string Title => "SMS & WhatsApp notifications";
    public string Subtitle => "You decide which messages go to families and staff, on which"
        + " channel and in whose words. Nothing is sent until you switch it on.";

    public IReadOnlyList<PageAction> Actions =>
        [new PageAction("Messages & credit", "chat-circle-text", OpenMessagesCommand, false)];

    public ObservableCollection<NotificationRuleItem> Rules { get; } = [];

    /// <summary>What the messaging account has been set up with. The school's switches decide what
    /// is wanted; this is what the account allows.</summary>
    private MessagingAddon? Addon => Data?.Account.Account;

    /// <summary>What is known about this school's account, in words.</summary>
    public string StateText => L.Instance.Get(Addon is { } a
        ? a.Status == "active" ? (a.Sandbox ? "Active · test mode" : "Active")
            : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(a.Status)
        : "Not set up");

    /// <summary>
    /// The tones are: active live is success, active in test mode is info, any other status is
    /// warning, and no account is muted.
    /// </summary>
    public string StateTone => Addon is { } a
        ? a.Status == "active" ? (a.Sandbox ? "info" : "success") : "warning" : "muted";

    public bool SmsOn => Addon?.SmsEnabled ?? false;

    /// <summary>How a family sees the sender. Until the account is live this is what it <i>will</i> show.</summary>
    public string SmsSender => Addon is { } a
        ? a.SmsRoute == "masked" ? a.SmsSender ?? L.Instance.Get("Brand name pending") : "+" + a.SmsSender
        : "";

    /// <summary>The SMS route, worded as what arrives on the family's phone, with its rate.</summary>
    public string SmsLine => Addon is { } a
        ? L.Instance.Get(a.SmsRoute == "masked" ? "Masked: families see your name" : "Unmasked 92 number")
          + " · " + L.T("Rs :rate per SMS", ("rate", MessageFormat.Figure(a.SmsRate)))
        : "";

    public bool WhatsappOn => Addon?.WhatsappEnabled ?? false;
    public string WhatsappNumber => "+" + Addon?.WhatsappNumber;

    public string WhatsappLine => Addon is { } a
        ? L.T("Rs :rate per message", ("rate", MessageFormat.Figure(a.WhatsappRate))) : "";

    /// <summary>The messaging credit left on the account.</summary>
    public string Balance => "Rs " + MessageFormat.Figure(Data?.Account.Balance ?? 0m);

    /// <summary>True when no credit is left.</summary>
    public bool BalanceLow => (Data?.Account.Balance ?? 0m) <= 0m;

    /// <summary>True when the page has loaded and the messaging account is not active yet.</summary>
    public bool NotActive => Data is not null && !Data.Account.Active;

    /// <summary>How long the sign-off on every SMS is, in letters.</summary>
    public string SignatureLetters => L.T(":n letters", ("n", Signature.Length));

    [ObservableProperty] private NotificationSettings? _data;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;

    /// <summary>The sign-off every SMS ends with. Shown as its own card; blank means the school's
    /// name.</summary>
    [ObservableProperty] private string _signature = "";

    public async Task LoadAsync()
    {
        Error = null;
        // A failed load leaves the previous Data and its rows in place and only sets Error.
        try { Data = await api.NotificationSettingsAsync(); }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>Rebuilds the rows from a fresh read or a save's answer. One sample, with dates
    /// computed from today, serves every message's preview.</summary>
    partial void OnDataChanged(NotificationSettings? value)
    {
        // Every row is rebuilt as a new object on each load or save, so per-row state such as Open
        // is lost. Apply restores it.
        Rules.Clear();
        if (value is not null)
        {
            // A blank sign-off falls back to the school name, and that name is also put into the
            // editable Signature.
            string school = string.IsNullOrWhiteSpace(value.Signature) ? value.SchoolName : value.Signature;
            Signature = school;
            // Sample dates use a fixed UTC+5 offset, not the machine's zone. A save at 20:00 UTC
            // on the 1st therefore shows the 2nd.
            var now = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(5));
            var sample = new Dictionary<string, string>
            {
                ["student"] = "Ayesha Khan", ["class"] = "Class 5 A",
                ["date"] = now.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                ["amount"] = "7,000", ["receipt"] = "SVG-R-000231", ["balance"] = "0",
                ["school"] = school, ["guardian"] = "Imran Khan", ["students"] = "Ayesha & Bilal",
                ["due_date"] = now.AddDays(7).ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture),
                ["exam"] = "Mid-term 2026",
                ["decision"] = "approved",
                ["dates"] = "25 Nov to 26 Nov", ["name"] = "Rabia Anwar",
                ["month"] = "October 2026", ["message"] = "School will remain closed on Friday.",
            };
            // Rules with the event "notice" get no row on this page.
            foreach (var rule in value.Rules.Where(r => r.Event != "notice"))
                Rules.Add(new NotificationRuleItem(rule, sample, value.Rates));
        }
        // These page values all read Data, so each is raised whenever Data is replaced.
        foreach (var name in new[]
                 {
                     nameof(StateText), nameof(StateTone), nameof(SmsOn), nameof(SmsSender), nameof(SmsLine),
                     nameof(WhatsappOn), nameof(WhatsappNumber), nameof(WhatsappLine), nameof(Balance),
                     nameof(BalanceLow), nameof(NotActive),
                 })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// The letter count is raised with every change to the sign-off, including the fill-in from a
    /// load.
    /// </summary>
    partial void OnSignatureChanged(string value) => OnPropertyChanged(nameof(SignatureLetters));

    /// <summary>One place the view materialises from the wire: a fresh read, or the state a save
    /// just answered with. The row that was open stays open.</summary>
    private void Apply(NotificationSettings page, string? keepOpen)
    {
        var before = new Dictionary<string, NotificationRuleItem>();
        foreach (var r in Rules) before.TryAdd(r.R.Event, r);
        Data = page;
        // A row the server left as it was keeps its open state and unsaved edits. Language is set
        // before Text so that the language switch does not replace the edited wording.
        foreach (var r in Rules)
            if (before.TryGetValue(r.R.Event, out var old))
            {
                r.Open = old.Open;
                if (Unchanged(old.R, r.R))
                {
                    r.On = old.On; r.Channel = old.Channel; r.Language = old.Language; r.Text = old.Text;
                }
            }
        // Rows are matched by event, because the open row object was discarded when Data rebuilt
        // Rules.
        if (keepOpen is not null && Rules.FirstOrDefault(r => r.R.Event == keepOpen) is { } row)
            row.Open = true;
    }

    private static bool Unchanged(NotificationRule a, NotificationRule b) =>
        a.Enabled == b.Enabled && a.Channel == b.Channel && a.Language == b.Language
        && a.Template == b.Template;

    /// <summary>Saves one message's switch, channel and language (the toggle calls this the moment it
    /// changes, so a message goes live without a separate Save button). Reports what was saved, or
    /// why not.</summary>
    [RelayCommand]
    public async Task SaveRuleAsync(NotificationRuleItem item)
    {
        // Saving is set on this row object and cleared in finally, so it is reset even when the
        // call fails.
        Error = null; Status = null; item.Saving = true;
        try
        {
            // Manual rules are always sent as enabled, whatever their switch shows.
            var saved = await api.SaveNotificationRuleAsync(
                item.R.Event, item.Manual || item.On, item.Channel, item.Language, item.Text);
            // item.Open is read before Apply replaces the rows, so it still holds the state of the
            // row that was saved.
            Apply(saved.Page, item.Open ? item.R.Event : null);
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { item.Saving = false; }
    }

    /// <summary>Saves the sign-off every SMS ends with. Blank is sent as no sign-off of the
    /// school's own.</summary>
    [RelayCommand]
    private async Task SaveSignatureAsync()
    {
        Error = null; Status = null;
        try
        {
            // Surrounding spaces are trimmed, and an all-blank sign-off is sent as null.
            var saved = await api.SaveMessageSignatureAsync(
                string.IsNullOrWhiteSpace(Signature) ? null : Signature.Trim());
            Apply(saved.Page, null);
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>Opens the messages page, where credit is added and messages are managed.</summary>
    [RelayCommand]
    private Task OpenMessagesAsync() =>
        services.GetRequiredService<ShellViewModel>().OpenAsync("messages");
}
