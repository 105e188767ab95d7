namespace DraraRix.Core.Settings;

using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;

/// <summary>Which online payment gateways this campus has switched on. The campus
/// copy is a cache the cloud wrote when the campus owner saved the gateways — the
/// campus app never takes a merchant key, it only routes fee receipts and shows the
/// parent the buttons that are live.</summary>
public sealed class OnlineGatewayStatus(CampusSession db)
{
    private readonly CampusSession db = db;

    public const string Note =
        "Online payment gateways and their keys are set up in DraraRix online "
        + "(Settings → Online fee payment); the keys never come to the campus computer. "
        + "Paid online fees arrive here as receipts.";

    /// <summary>Every gateway we know the way the cloud labels it; a gateway the
    /// campus owner has not yet switched on comes back as a disabled card instead of
    /// leaving a hole in the list.</summary>
    public async Task<IReadOnlyList<Gateway>> GatewaysAsync()
    {
        // Only settings.manage is checked here; roles.manage alone does not open the gateway list.
        await new Authorizer(db).RequireAsync("settings.manage");
        var rows = await db.QueryAsync<(string Provider, bool Enabled, string Mode,
            string MerchantId, DateTime? UpdatedAt)>(
            "SELECT provider, enabled, mode, merchant_id, updated_at FROM payment_gateways "
            + "WHERE campus_id = @c",
            new { c = db.Campus });
        // Throws if two rows share a provider for this campus.
        var have = rows.ToDictionary(g => g.Provider);
        // The list always follows the order and members of OnlinePayments.Labels; a stored
        // provider not in Labels is dropped.
        return OnlinePayments.Labels.Select(l =>
            have.TryGetValue(l.Key, out var g)
                ? new Gateway(l.Key, l.Value, g.Enabled, g.Mode, g.MerchantId, g.UpdatedAt)
                : new Gateway(l.Key, l.Value, false, "test", null, null)).ToList();
    }

    /// <param name="Mode">test for a gateway not yet switched on.</param>
    public sealed record Gateway(string Provider, string Label, bool Enabled,
        string Mode, string? MerchantId, DateTime? UpdatedAt);
}
