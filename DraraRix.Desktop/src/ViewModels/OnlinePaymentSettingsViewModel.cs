/*
 * Loads the school's online payment gateways from the API and turns each one into a display card.
 * GatewayCard derives its label, colour tone, state, description, merchant line and last-changed
 * text from one GatewayStatus, passing most strings through the localizer. LoadAsync clears Error,
 * fetches the gateway page, replaces the Gateways contents and sets Note from the server's
 * message. If the API call throws ApiException, Error is set and the previous cards stay as they
 * were.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Client.Http;

namespace DraraRix.Desktop.ViewModels;

public sealed record GatewayCard(GatewayStatus G)
{
    public string Label => Support.L.Instance.Get(G.Label);

    /// <summary>
    /// Enabled in "live" mode gives "success" and enabled in any other mode gives "warning".
    /// Disabled gives "muted" whatever the mode.
    /// </summary>
    public string Tone => G.Enabled ? G.Mode == "live" ? "success" : "warning" : "muted";

    public string State => Support.L.Instance.Get(G.Enabled ? G.Mode == "live" ? "Live" : "Test mode" : "Off");

    public string Blurb => Support.L.Instance.Get(G.Provider switch
    {
        "jazzcash" => "Parents pay from their JazzCash wallet, a debit/credit card or a voucher. Money goes to your JazzCash merchant account.",
        "easypaisa" => "Parents pay from their Easypaisa account or card. Money goes to your Easypay store; every payment is confirmed with Easypaisa before a receipt is made.",
        _ => "Try the whole flow without a merchant account: a test page approves or declines. No real money. Switch it off before going live.",
    });

    /// <summary>
    /// The sandbox provider has no merchant account, so only the other providers show a merchant
    /// row.
    /// </summary>
    public bool HasMerchant => G.Provider != "sandbox";
    public string MerchantLabel => Support.L.Instance.Get(G.Provider == "easypaisa" ? "Store ID" : "Merchant ID");
    /// <summary>
    /// A null or empty merchant ID shows the localized "Not set" instead.
    /// </summary>
    public string Merchant => string.IsNullOrEmpty(G.MerchantId) ? SettingsWords.Get("Not set") : G.MerchantId!;

    public string ModeText => Support.L.Instance.Get(G.Mode == "live"
        ? "Live — real money" : "Test (the gateway’s sandbox)");

    /// <summary>
    /// Empty when UpdatedAt is null. Otherwise the time goes through AttendanceFormat.InKarachi and
    /// is formatted with the invariant culture, so month names stay in English.
    /// </summary>
    public string Changed => G.UpdatedAt is { } w
        ? Support.L.T("Last changed :when", ("when", AttendanceFormat.InKarachi(w)
            .ToString("d MMM yyyy, h:mm tt", System.Globalization.CultureInfo.InvariantCulture)))
        : "";

    public string Shown => Support.L.Instance.Get("Show this way of paying to parents");
}

public sealed partial class OnlinePaymentSettingsViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;

    public OnlinePaymentSettingsViewModel(DraraRixApi api)
    {
        this.api = api;
        Gateways = new ObservableCollection<GatewayCard>();
    }

    public string Key => "online-settings";
    public string Title => "Online fee payment";
    public string Subtitle => "Parents pay from the parent portal; a receipt is made only when the gateway confirms the money";

    public ObservableCollection<GatewayCard> Gateways { get; }

    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _note;

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            var page = await api.OnlineGatewaysAsync();
            // Clearing happens only after the await succeeds, so a failed fetch leaves the old
            // cards in place.
            Gateways.Clear();
            foreach (var g in page.Gateways)
            {
                Gateways.Add(new GatewayCard(g));
            }

            Note = SettingsWords.Get(page.Message);
        }
        catch (ApiException ex) { Error = Support.ApiErrorText.Text(ex); }
    }
}
