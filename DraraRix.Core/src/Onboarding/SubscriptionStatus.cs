/*
 * Works out the current tenant's plan, billing state, days left in the trial, enabled features and
 * recent invoices. Each StatusAsync call reads the tenants row, the plan catalog and the invoices
 * fresh. HasAsync calls it in full for every feature check.
 */
using DraraRix.Core.Data;

namespace DraraRix.Core.Onboarding;

/// <summary>Subscription state and feature gating.</summary>
public sealed class SubscriptionStatus(CampusSession db)
{
    /// <summary>Plan codes used when the plan catalog is empty.</summary>
    private static readonly string[] BuiltInPlans = ["basic", "standard", "network", "enterprise"];

    public async Task<Status> StatusAsync()
    {
        // An empty plan catalog falls back to the built-in list,
        // and an unknown plan collapses to Basic rather than becoming unlocked.
        var t = await db.FirstOrDefaultAsync<TenantRow>(
            "SELECT plan_code, trial_ends_at, paid_through, billing_status FROM tenants WHERE id = @id",
            new { id = db.Tenant }) ?? new TenantRow();
        // When no tenant row is found, an empty row is used, which gives plan "trial", state
        // "trial" and TrialDaysLeft null.
        var code = t.plan_code ?? "trial";
        if (code != "trial")
        {
            var known = (await db.QueryAsync<string>("SELECT code FROM plan_catalog ORDER BY sort")).ToList();
            if (known.Count == 0)
                known = [.. BuiltInPlans];
            if (!known.Contains(code))
                code = "basic";
        }

        // Any code outside the first two arms gets multi_campus. Unknown codes were already turned
        // into basic, so this arm covers network, enterprise and other catalog codes.
        var features = code switch
        {
            "trial" => new[] { "cloud", "multi_campus" },
            "basic" or "standard" => new[] { "cloud" },
            _ => new[] { "cloud", "multi_campus" },
        };

        var now = Clock.UtcNow.UtcDateTime;
        var trialEnds = t.trial_ends_at is { } e ? DateTime.SpecifyKind(e, DateTimeKind.Utc) : (DateTime?)null;
        var state = t.billing_status ?? "trial";
        // State "trial" becomes trial_expired once trial_ends_at has passed. "active" becomes
        // past_due when the paid_through date is before today. Any other stored state is returned
        // as it is.
        state = state switch
        {
            "trial" =>
                trialEnds is { } te && te < now ? "trial_expired" : "trial",
            "active" when t.paid_through is { } pu && DateOnly.FromDateTime(pu) < Clock.Today() =>
                "past_due",
            _ => state,
        };
        // The remaining time is rounded up to whole days and floored at zero. For example, 1.2
        // days left gives 2, and an ended trial gives 0.
        var left = trialEnds is { } te2 ? (int?)Math.Max(0, (int)Math.Ceiling((te2 - now).TotalDays)) : null;
        // Returns the 12 newest invoices by billing period, with their dates cut to day precision.
        var invoices = (await db.QueryAsync<InvoiceRow>(
            "SELECT id, number, amount, status, due_on, period_from FROM subscription_invoices ORDER BY period_from DESC LIMIT 12"))
            .Select(i => new Invoice(i.id, i.number, i.amount, i.status, DateOnly.FromDateTime(i.due_on), DateOnly.FromDateTime(i.period_from)))
            .ToList();
        return new Status(code, state, left, features, invoices);
    }

    public async Task<bool> HasAsync(string feature) =>
        (await StatusAsync()).Features.Contains(feature);

    public sealed record Status(
        string PlanCode, string State, int? TrialDaysLeft,
        IReadOnlyList<string> Features, IReadOnlyList<Invoice> Invoices);

    public sealed record Invoice(Guid Id, string Number, decimal Amount, string Status, DateOnly DueOn, DateOnly PeriodFrom);

    private sealed class TenantRow
    {
        public string? plan_code { get; set; }
        public DateTime? trial_ends_at { get; set; }
        public DateTime? paid_through { get; set; }
        public string? billing_status { get; set; }
    }

    private sealed class InvoiceRow
    {
        public Guid id { get; set; }
        public string number { get; set; } = "";
        public decimal amount { get; set; }
        public string status { get; set; } = "";
        public DateTime due_on { get; set; }
        public DateTime period_from { get; set; }
    }
}
