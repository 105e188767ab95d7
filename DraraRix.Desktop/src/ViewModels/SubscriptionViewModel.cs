/*
 * Loads the institution's subscription page from the API into bindable collections and computed
 * properties, and sends plan, add-on and invoice-payment requests back. LoadAsync is the hub: it
 * rebuilds the meters, invoices, plan choices, add-ons and announcements from one
 * SubscriptionPage, stores it in Page, then raises change notifications for the derived properties
 * that read Page. RequestPlan, RequestAddonAsync and PayAsync each skip if Busy, clear Error and
 * Status, call the API, reload, and then show the server's message. Row items get PayAsync,
 * RequestAddonAsync or DismissAsync as callbacks, so their buttons route back here. UsageMeter
 * turns a count and an optional limit into a percentage and two star widths for a bar.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// The institution's subscription page — plans, usage against the plan limits,
/// recent invoices with payment reference, plan and add-on requests, and announcements.
/// </summary>
public sealed partial class SubscriptionViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    /// <summary>
    /// Only read through School, so the shell is resolved on first use rather than at construction.
    /// </summary>
    private readonly Lazy<ShellViewModel> _shell;

    public SubscriptionViewModel(DraraRixApi api, Lazy<ShellViewModel> shell)
    {
        _api = api;
        _shell = shell;
        // Starting cycle for cloud plans; LoadAsync replaces it with "lifetime" when the server
        // reports the offline edition.
        _cycle = "yearly";
        _coupon = "";
        _note = "";
    }

    public string Key => "subscription";
    public string Title => "Subscription";
    public string Subtitle => "Your plan, usage and invoices — fees, receipts and records keep working in every state";

    public ObservableCollection<UsageMeter> Meters { get; } = new();
    public ObservableCollection<InvoiceItem> Invoices { get; } = new();
    public ObservableCollection<PlanChoice> Plans { get; } = new();
    public ObservableCollection<AnnouncementItem> Announcements { get; } = new();
    public ObservableCollection<AddonChoice> Addons { get; } = new();

    // --- payment destination ---------------------------------------------

    public PayToView? PayTo => Page is { } p ? new PayToView(p.PayTo, false) : null;

    // --- view flags ------------------------------------------------------

    public string School => _shell.Value.School;

    [ObservableProperty]
    private SubscriptionPage? _page;
    [ObservableProperty]
    private string? _error;
    [ObservableProperty]
    private string? _status;
    [ObservableProperty]
    private bool _busy;

    // "monthly" or "yearly"; the Offline edition forces "lifetime".
    [ObservableProperty]
    private string _cycle;
    [ObservableProperty]
    private string _coupon;
    [ObservableProperty]
    private string _note;

    /// <summary>
    /// Generated hook for Cycle; each existing PlanChoice is given the new cycle so every row
    /// follows the selector.
    /// </summary>
    partial void OnCycleChanged(string value)
    {
        foreach (PlanChoice p in Plans) { p.Cycle = value; }
    }

    public string PlanName => Page?.Plan.Name ?? "";

    // Which edition the server says this school runs — offline or cloud.
    public bool Offline => Page?.Edition == "offline";

    public bool CloudEdition => !Offline;

    public string EditionText => L.Instance.Get(Offline ? "DraraRix Offline" : "DraraRix Cloud");

    public string EditionIcon => Offline ? "hard-drives" : "cloud";

    // Offline lifetime licence, already paid — the server's own flag.
    public bool Owned => Offline && Page?.Lifetime == true;

    public string ChangeTitle => L.Instance.Get(Owned ? "Upgrade the licence" : "Change plan");

    public string OfflineNote => L.Instance.Get(Owned
        ? "Your lifetime licence is paid. A larger plan costs only the difference."
        : "DraraRix Offline is a lifetime licence: paid once, updates included.");

    // Older servers omit the field; then there is nothing to warn about.
    public bool Reaches => Page?.Reaches ?? true;

    /// <summary>
    /// True only once a page has loaded and the server explicitly reports false; before loading, or
    /// when the field is absent, Reaches is true.
    /// </summary>
    public bool Unreached => Page is not null && !Reaches;

    public bool NoChoices => Page is not null && Plans.Count == 0;

    /// <summary>
    /// Maps the server state to a tone and an untranslated label. An unknown state is shown as its
    /// raw text with a muted tone, and no page gives an empty muted label.
    /// </summary>
    public (string Tone, string Text) Look => Page?.State switch
    {
        "trial" => ("info", "Free trial"),
        "trial_expired" => ("danger", "Trial ended"),
        "active" => ("success", "Active"),
        "past_due" => ("warning", "Payment due"),
        "cancelled" => ("muted", "Cancelled"),
        { } s => ("muted", s),
        null => ("muted", ""),
    };
    public string StateTone => Look.Tone;
    public string StateText => L.Instance.Get(Look.Text);

    /// <summary>
    /// Arms are tried in order: an offline trial is matched before the general trial, and an
    /// offline lifetime licence is matched before PaidThrough, so an owned licence never shows a
    /// paid-through date. A missing TrialDaysLeft shows as 0.
    /// </summary>
    public string PlanLine => Page switch
    {
        { State: "trial" } p when p.Edition == "offline" =>
            L.T(":n day(s) left — the Offline edition on one campus, with cloud sync to try.", ("n", p.TrialDaysLeft ?? 0)),
        { State: "trial" } p => L.T(":n day(s) left — everything in Network is unlocked while you try it.", ("n", p.TrialDaysLeft ?? 0)),
        { State: "trial_expired" } =>
            L.Instance.Get("The trial has ended. Fees, receipts and records keep working; choose a plan to admit new students."),
        { Edition: "offline", Lifetime: true } => L.Instance.Get("Lifetime licence — paid once, updates included. Each computer checks in online at least every 30 days."),
        { PaidThrough: { } through } => L.T("Paid through :date.", ("date", AutoDirection.Ltr(Date(through, "dd MMM yyyy")))),
        _ => "",
    };

    // --- page ------------------------------------------------------------

    public bool NoInvoices => Page is not null && Invoices.Count == 0;
    public bool RequestPending => Page?.Request is not null;
    /// <summary>
    /// Code of the first selected row, or null when none is selected; RequestPlan then sends an
    /// empty code.
    /// </summary>
    public string? SelectedPlan => Plans.FirstOrDefault(p => p.Selected)?.Code;

    [RelayCommand]
    private async Task RequestPlan()
    {
        if (Busy) return;
        Busy = true; Error = null; Status = null;
        try
        {
            // A blank or whitespace-only note or coupon is sent as null; otherwise the untrimmed
            // text is sent.
            OpsMessage r = await _api.RequestPlanAsync(
                SelectedPlan ?? "", Cycle,
                Note.Trim() == "" ? null : Note,
                Coupon.Trim() == "" ? null : Coupon);
            // Inputs are cleared before the reload. Status is set afterwards, so the server's
            // message stays visible even if the reload writes Error.
            Coupon = "";
            Note = "";
            await LoadAsync();
            Status = L.Error(r.Message, r.Template, r.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Cycle is set first so OnCycleChanged updates the current rows. Selection is by exact code,
    /// so an unknown plan leaves no row selected.
    /// </summary>
    internal void Choose(string plan, string cycle, string coupon, string note)
    {
        Cycle = cycle;
        foreach (PlanChoice p in Plans) { p.Selected = p.Code == plan; }
        Coupon = coupon;
        Note = note;
    }

    /// <summary>
    /// Keeps the first 10 characters, so a timestamp is reduced to its yyyy-MM-dd part before
    /// parsing. Text that does not parse is returned unchanged.
    /// </summary>
    internal static string Date(string ymd, string format)
        => DateTime.TryParseExact(ymd.Length >= 10 ? ymd[..10] : ymd, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
            ? d.ToString(format, CultureInfo.InvariantCulture) : ymd;

    /// <summary>
    /// Rounds half away from zero and groups with commas: 1234.5 becomes "1,235".
    /// </summary>
    internal static string Number(decimal n)
        => Math.Round(n, MidpointRounding.AwayFromZero).ToString("#,0", CultureInfo.InvariantCulture);

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            SubscriptionPage p = await _api.SubscriptionAsync();
            Meters.Clear();
            // Plan limits may be null, which UsageMeter shows as unlimited.
            Meters.Add(new UsageMeter("Active students", "student", p.Usage.Students, p.Plan.Students));
            Meters.Add(new UsageMeter("Campuses", "buildings", p.Usage.Campuses, p.Plan.Campuses));
            Invoices.Clear();
            foreach (SubscriptionInvoice i in p.Invoices) { Invoices.Add(new InvoiceItem(i, PayAsync)); }
            bool offline = p.Edition == "offline";
            // Leaving the offline edition moves a stale "lifetime" cycle back to "yearly".
            if (offline) { Cycle = "lifetime"; }
            else if (Cycle == "lifetime") { Cycle = "yearly"; }
            // The owner sees only the lifetime plans above the one bought.
            int? owned = offline && p.Lifetime
                ? p.Plans.FirstOrDefault(x => x.Code == p.Plan.Code)?.Lifetime : null;
            // When owned is null, every plan is kept. Otherwise only plans with a Lifetime value
            // greater than owned remain, and plans with no Lifetime value are dropped. For
            // example, with owned 500 and plans at 300, 500 and 800, only 800 is listed. If the
            // current plan code is not in the list, owned is null and all plans show.
            var choices = p.Plans
                .Where(x => owned is not { } o || (x.Lifetime is { } v && v > o))
                .ToList();
            // Preference order: a pending request's plan, then "standard" while on the trial, then
            // the current plan.
            string? wanted = p.Request?.PlanCode ?? (p.Plan.Code == "trial" ? "standard" : p.Plan.Code);
            // If the preferred plan was filtered out, the first remaining choice is selected. With
            // no choices the code is "", so no row matches.
            string chosen = choices.All(x => x.Code != wanted)
                ? (choices.FirstOrDefault()?.Code ?? "")
                : wanted!;
            Plans.Clear();
            foreach (SubscriptionPlan pl in choices)
            {
                Plans.Add(new PlanChoice(pl, Cycle, owned) { Selected = pl.Code == chosen });
            }
            Addons.Clear();
            foreach (SubscriptionAddon a in p.AddonChoices ?? Array.Empty<SubscriptionAddon>())
            {
                // Existing add-on state is looked up by code. A null dictionary or a missing key
                // passes the default instead.
                Addons.Add(new AddonChoice(a, p.Addons?.GetValueOrDefault(a.Code), RequestAddonAsync));
            }
            Announcements.Clear();
            foreach (Announcement a in p.Announcements)
            {
                Announcements.Add(new AnnouncementItem(a, DismissAsync));
            }
            // Assigned last, so Page's own notification fires after all collections are filled.
            Page = p;
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        // These properties are computed from Page and are not generated, so they are raised by
        // hand. The loop also runs after a failed load, when the previous Page is still in place.
        foreach (string n in new[] { nameof(PayTo), nameof(PlanName), nameof(StateTone), nameof(StateText), nameof(PlanLine),
                nameof(NoInvoices), nameof(RequestPending), nameof(School), nameof(Offline), nameof(CloudEdition),
                nameof(EditionText), nameof(EditionIcon), nameof(Owned), nameof(ChangeTitle), nameof(OfflineNote), nameof(Reaches), nameof(Unreached),
                nameof(NoChoices) })
        {
            OnPropertyChanged(n);
        }
    }

    /// <summary>
    /// Not guarded by Busy. The item is removed locally only after the server accepts the
    /// dismissal.
    /// </summary>
    private async Task DismissAsync(AnnouncementItem a)
    {
        try
        {
            await _api.DismissAnnouncementAsync(a.A.Id);
            Announcements.Remove(a);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    private async Task RequestAddonAsync(AddonChoice a)
    {
        if (Busy) return;
        Busy = true; Error = null; Status = null;
        try
        {
            // Add-ons go through the plan-request call, with an "addon:" prefix on the code and a
            // fixed yearly cycle.
            OpsMessage r = await _api.RequestPlanAsync("addon:" + a.A.Code, "yearly", null, null);
            await LoadAsync();
            Status = L.Error(r.Message, r.Template, r.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private static void OpenOnline()
        => SvcText.Open("https://drararix.example/app/subscription");

    /// <summary>
    /// Sends the invoice id with the payment reference typed into that invoice's row.
    /// </summary>
    private async Task PayAsync(InvoiceItem i)
    {
        if (Busy) return;
        Busy = true; Error = null; Status = null;
        try
        {
            OpsMessage r = await _api.SubmitInvoicePaymentAsync(i.I.Id, i.Reference);
            await LoadAsync();
            Status = L.Error(r.Message, r.Template, r.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }
}

/// <summary>A KPI bar against a plan limit; null max is unlimited.</summary>
public sealed class UsageMeter
{
    private readonly string _label;
    private readonly int _n;
    private readonly int? _max;

    public UsageMeter(string label, string icon, int n, int? max)
    {
        _label = label; _n = n; _max = max; Icon = icon;
    }

    /// <summary>
    /// Localised first, then uppercased with invariant rules.
    /// </summary>
    public string Label => L.Instance.Get(_label).ToUpperInvariant();
    public string Icon { get; }
    /// <summary>
    /// Rounded half away from zero and capped at 100: 45 of 50 gives 90, and 120 of 100 gives 100.
    /// A null or zero limit gives 0.
    /// </summary>
    public int Percent => _max is > 0 ? (int)Math.Min(100, Math.Round((decimal)_n * 100 / _max.Value, MidpointRounding.AwayFromZero)) : 0;
    /// <summary>
    /// For example, 45 of 50 is 90 percent and sets the warning; an unlimited meter never warns.
    /// </summary>
    public bool Warn => _max is > 0 && Percent >= 90;
    public string Count => _n.ToString("#,0", CultureInfo.InvariantCulture);
    /// <summary>
    /// A limit of zero is shown as unlimited, the same as null.
    /// </summary>
    public string Max => " / " + (_max is > 0 ? _max.Value.ToString("#,0", CultureInfo.InvariantCulture) : L.Instance.Get("unlimited"));
    public string WarnText => _max is int m
        ? L.T("Close to the plan limit — new admissions stop at :n.", ("n", m.ToString("#,0", CultureInfo.InvariantCulture)))
        : "";
    // The bar's filled and unfilled segments.
    public System.Windows.GridLength Filled => new(Percent, System.Windows.GridUnitType.Star);
    /// <summary>
    /// Filled and Rest always total 100 stars, so the filled share of the bar equals Percent.
    /// </summary>
    public System.Windows.GridLength Rest => new(100 - Percent, System.Windows.GridUnitType.Star);
}
