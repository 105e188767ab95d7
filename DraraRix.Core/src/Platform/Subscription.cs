using System.Text.Json;

using System.Text.Json.Nodes;

using DraraRix.Core.Access;

using DraraRix.Core.Data;

using DraraRix.Core.Licensing;



namespace DraraRix.Core.Platform;



/// <summary>

/// What the school pays DraraRix for, and the subscription itself. The plan catalogue is data: the

/// super admin changes a price as a number and it takes effect the next time anyone opens the page.

/// The school asks to move; an operator confirms the payment; the plan changes and the audit trail

/// records who said yes and why.

/// </summary>

public sealed class Subscription

{

    private CampusSession db;



    public Subscription(CampusSession db)

    {

        this.db = db;

    }



    private Authorizer Auth => new Authorizer(this.db);



    /// <summary>A subscription invoice, read back.</summary>

    public sealed class InvoiceRow

    {

        public Guid id { get; set; }

        public string number { get; set; } = "";

        public string plan_code { get; set; } = "";

        public string cycle { get; set; } = "";

        public DateTime period_from { get; set; }

        public DateTime period_to { get; set; }

        public decimal amount { get; set; }

        /// <summary>What the invoice would have been at list price — set when a coupon or a recorded adjustment moved it.</summary>

        public decimal? list_amount { get; set; }

        /// <summary>Rupees taken off the list price. Zero on an ordinary invoice.</summary>

        public decimal discount { get; set; }

        public string? coupon_code { get; set; }

        public string status { get; set; } = "";

        public DateTime due_on { get; set; }

        public string? submitted_reference { get; set; }

        public DateTime? submitted_at { get; set; }

        public DateTime? paid_at { get; set; }

        public string? note { get; set; }

        /// <summary>Set when this invoice is for an Offline add-on rather than the plan itself.</summary>

        public string? addon_code { get; set; }

    }



    /// <summary>A plan request the school has made and is waiting on an operator.</summary>

    public sealed class RequestRow

    {

        public Guid id { get; set; }

        public string edition { get; set; } = "cloud";

        public string plan_code { get; set; } = "";

        public string cycle { get; set; } = "";

        public string? note { get; set; }

        public string? coupon_code { get; set; }

        public DateTime? created_at { get; set; }

    }



    /// <summary>A plan row from plan_catalog.</summary>

    private sealed class CatalogRow

    {

        public string code { get; set; } = "";

        public string name { get; set; } = "";

        public int? monthly { get; set; }

        public int? yearly { get; set; }

        public short? campuses { get; set; }

        public int? students { get; set; }

        public bool highlight { get; set; }

        public string blurb { get; set; } = "";

        public bool is_public { get; set; }

        public int? lifetime { get; set; }

        public short? offline_campuses { get; set; }

        public int? offline_students { get; set; }

        public bool offline_public { get; set; }

    }



    /// <summary>One school's row from tenants (only the columns the status reads).</summary>

    private sealed class TenantRow

    {

        public string? plan_code { get; set; }

        public DateTime? trial_ends_at { get; set; }

        public DateTime? paid_through { get; set; }

        public string? billing_status { get; set; }

        public string? edition { get; set; }

        public string? addons { get; set; }

    }



    /// <summary>On-premise (Offline) counts: hard; the school must change plan to seat more.</summary>

    public sealed record Plan(

        string Code,

        string Name,

        int? Monthly,

        int? Yearly,

        int? Campuses,

        int? Students,

        bool Highlight,

        string Blurb,

        bool Public,

        IReadOnlyList<string> Features,

        int? Lifetime = null,

        string Edition = "cloud");



    /// <summary>What the school is using right now.</summary>

    public sealed record Usage(int Students, int Campuses);



    // ---- plans ------------------------------------------------------------



    /// <summary>

    /// The built-in catalogue. Used only if plan_catalog holds no rows.

    /// </summary>

    public static readonly IReadOnlyList<Plan> BuiltIn =

    [

        new("basic", "Basic", 1990, 19900, 1, 200, false,

            "A single school getting off registers and receipt books.", true,

            Features: ["cloud"]),

        new("standard", "Standard", 3990, 39900, 1, 600, true,

            "A full school or college with a fee office and parent web.", true,

            Features: ["cloud"]),

        new("network", "Network", 7990, 79900, 3, 1500, false,

            "Up to three campuses with combined reports and comparisons.", true,

            Features: ["cloud", "multi_campus"]),

        new("enterprise", "Enterprise", null, null, null, null, false,

            "More campuses or students, custom onboarding and support terms.", true,

            Features: ["cloud", "multi_campus"]),

    ];



    /// <summary>What the Trial runs on: nothing is free except a trial.</summary>

    public static readonly Plan Trial = new("trial", "Trial", null, null, 3, 1500, false, "", false,

        Features: ["cloud", "multi_campus"]);



    /// <summary>Every plan the school may choose. Falls back to the built-ins if the catalogue is empty.</summary>

    /// <remarks>SELECT code, name, monthly, yearly, campuses, students, highlight, blurb, is_public,

    /// lifetime, offline_campuses, offline_students, offline_public FROM plan_catalog ORDER BY sort, code.</remarks>

    public async Task<IReadOnlyList<Plan>> PlansAsync(string edition = "cloud")

    {

        // Rows come back in the admin-set sort order, with the code breaking ties.
        List<CatalogRow> rows = (await db.QueryAsync<CatalogRow>(

            "SELECT code, name, monthly, yearly, campuses, students, highlight, blurb, is_public, lifetime, "

            + "offline_campuses, offline_students, offline_public\n"

            + "FROM plan_catalog ORDER BY sort, code")).ToList();

        if (rows.Count == 0)

        {

            // When plan_catalog is empty, the built-ins are turned into rows. Both editions then
            // go through the same mapping below. The Offline columns come from BuiltInOffline.
            rows = BuiltIn.Select((Plan b) =>

            {

                (int? lifetime, int? offlineCampuses, int? offlineStudents, bool offlinePublic) = BuiltInOffline(b.Code);

                return new CatalogRow

                {

                    code = b.Code,

                    name = b.Name,

                    monthly = b.Monthly,

                    yearly = b.Yearly,

                    campuses = b.Campuses == null ? null : (short?)b.Campuses.Value,

                    students = b.Students,

                    highlight = b.Highlight,

                    blurb = b.Blurb,

                    is_public = b.Public,

                    lifetime = lifetime,

                    offline_campuses = offlineCampuses == null ? null : (short?)offlineCampuses.Value,

                    offline_students = offlineStudents,

                    offline_public = offlinePublic,

                };

            }).ToList();

        }



        return rows.Select((CatalogRow r) =>

        {

            if (edition == "offline")

            {

                string code = r.code;

                string name = r.name;

                // An Offline plan has no monthly or yearly price. It is sold only as a one-off
                // lifetime licence.
                int? monthly = null;

                int? yearly = null;

                int? campuses = r.offline_campuses;

                int? students = r.offline_students;

                bool highlight = r.highlight;

                string blurb = r.blurb;

                // An Offline plan is public only when both the plan and its Offline variant are
                // public.
                bool pub = r.is_public && r.offline_public;

                short? oc = r.offline_campuses;

                // A null offline_campuses means unlimited, so it counts as multi-campus, the same
                // as more than one campus.
                bool multi = !oc.HasValue || oc.GetValueOrDefault() > 1;

                IReadOnlyList<string> offlineFeatures = multi ? ["multi_campus"] : [];

                return new Plan(code, name, monthly, yearly, campuses, students, highlight, blurb, pub,

                    offlineFeatures, r.lifetime, Edition: "offline");

            }



            return new Plan(r.code, r.name, r.monthly, r.yearly,

                r.campuses == null ? null : (int?)r.campuses.Value,

                r.students, r.highlight, r.blurb, r.is_public,

                Features(r.campuses == null ? null : (int?)r.campuses.Value));

        }).ToList();

    }



    /// <summary>The built-in plans' Offline envelopes — the long-standing defaults, covering databases that have not yet been migrated.</summary>

    private static (int? lifetime, int? offlineCampuses, int? offlineStudents, bool offlinePublic) BuiltInOffline(string code) => code switch

    {

        "basic" => (34900, 1, 200, true),

        "standard" => (59900, 1, 600, true),

        "network" => (null, 1, 1500, false),

        _ => (null, null, null, true),

    };



    // ---- add-ons ----------------------------------------------------------



    /// <summary>The public add-ons sold for an edition; Cloud Sync alone if the table is empty.</summary>

    /// <remarks>SELECT code, name, edition, yearly, blurb, is_public FROM plan_addons ORDER BY sort, code.</remarks>

    public async Task<IReadOnlyList<Addon>> AddonsAsync(string edition)

    {

        List<Addon> rows = (await db.QueryAsync<(string code, string name, string edition, int? yearly, string blurb, bool is_public)>(

            "SELECT code, name, edition, yearly, blurb, is_public FROM plan_addons ORDER BY sort, code"))

            .Select(r => new Addon(r.code, r.name, r.edition, r.yearly, r.blurb, r.is_public)).ToList();

        if (rows.Count == 0)

        {

            rows = [CloudSync];

        }



        // An empty plan_addons table falls back to Cloud Sync alone. Even then, only public
        // add-ons for the requested edition are returned.
        return rows.Where(a => a.Public && a.Edition == edition).ToList();

    }



    /// <summary>Which add-ons are currently live, out of the stored JSON. Missing or corrupt reads as none.</summary>

    internal static Dictionary<string, string> AddonsOf(string? json)

    {

        var byCode = new Dictionary<string, string>();

        if (string.IsNullOrWhiteSpace(json))

        {

            return byCode;

        }



        try

        {

            if (JsonNode.Parse(json) is JsonObject obj)

            {

                foreach (var kv in obj)

                {

                    // Values that are not strings, such as numbers, nulls or objects, are skipped
                    // rather than failing the whole read.
                    if (kv.Value is JsonValue v && v.TryGetValue<string>(out var until))

                    {

                        byCode[kv.Key] = until;

                    }

                }

            }

        }

        catch (JsonException)

        {

            // Malformed add-ons JSON is treated as "no add-ons".

        }



        return byCode;

    }



    /// <summary>
    /// An add-on is live only when its stored value is a date string that has not yet passed. A
    /// missing code reads as not live.
    /// </summary>
    private static bool Live(IReadOnlyDictionary<string, string> addons, string code)

    {

        if (!addons.TryGetValue(code, out string? until))

        {

            return false;

        }



        // ISO yyyy-MM-dd ordering: the period end is honoured through that day.

        return string.CompareOrdinal(until, Clock.Today().ToString("yyyy-MM-dd",

            System.Globalization.CultureInfo.InvariantCulture)) >= 0;

    }



    private async Task<string> EditionAsync(string? fromRow)

    {

        // A tenant row marked Offline is taken at its word. Otherwise the edition comes from the
        // licence the runtime would apply, and anything else counts as Cloud.
        if (fromRow == "offline")

        {

            return "offline";

        }



        try

        {

            LicencePayload? would = (await LicenceRuntime.For(this.db).EvaluateAsync(db)).Licence;

            if (would != null && would.Edition == "offline")

            {

                return "offline";

            }

        }

        catch (Exception ex) when (ex is not OperationCanceledException)

        {

            // Deciding reads licence state; a storage hiccup must not take the platform page down.

        }



        return "cloud";

    }



    /// <summary>The cloud features an edition grants: a single-campus plan is not multi-campus.</summary>

    private static IReadOnlyList<string> Features(int? campuses) => campuses is null or > 1 ? ["cloud", "multi_campus"] : ["cloud"];



    /// <summary>The catalogue's plan with this code, priced for the school’s edition.</summary>

    public async Task<Plan> PlanAsync(

        string code,

        string edition = "cloud",

        IReadOnlyDictionary<string, string>? addons = null)

    {

        addons ??= new Dictionary<string, string>();

        // A Cloud trial uses the fixed Trial plan without reading the catalogue. An Offline trial
        // is built from the Offline catalogue below.
        if (code == "trial" && edition != "offline")

        {

            return Trial;

        }



        IReadOnlyList<Plan> plans = await this.PlansAsync(edition);

        if (code == "trial")

        {

            // An Offline trial takes its student allowance from the public plan with the highest
            // lifetime price. A descending order puts a null Lifetime after every priced plan.
            // When no public plan exists, it falls back to 600 students. It is always a single
            // campus with only the "cloud" feature.
            Plan? largest = plans.Where(p => p.Public).OrderByDescending(p => p.Lifetime).FirstOrDefault();

            return new Plan("trial", "Trial", null, null, 1, largest?.Students ?? 600, false, "", false,

                ["cloud"], Edition: "offline");

        }



        // An unknown or retired code never fails. It resolves to "basic" from the catalogue, and
        // then to the first built-in plan. The page therefore always has a plan to show.
        Plan? found = plans.FirstOrDefault(p => p.Code == code)

            ?? plans.FirstOrDefault(p => p.Code == "basic")

            ?? BuiltIn[0];

        if (edition != "offline")

        {

            return found;

        }



        // A live Cloud Sync add-on gives an Offline school the cloud features.

        string[] maintenance = Live(addons, "cloud_sync") ? ["cloud"] : [];

        // Cloud Sync's "cloud" comes first, ahead of the Offline plan's own features. An Offline
        // plan never carries "cloud" itself. Status.Reaches is therefore true for an Offline
        // school only while Cloud Sync is live.
        IReadOnlyList<string> merged = [.. maintenance, .. found.Features];

        return found with { Features = merged };

    }



    // ---- where the school stands ------------------------------------------



    /// <remarks>SELECT plan_code, trial_ends_at, paid_through, billing_status, edition,

    /// addons::text AS addons FROM tenants WHERE id = @id.</remarks>

    public async Task<Status> StatusAsync()

    {

        Guid tenant = this.db.Tenant;

        TenantRow? t = await this.db.FirstOrDefaultAsync<TenantRow>(

            "SELECT plan_code, trial_ends_at, paid_through, billing_status, edition, addons::text AS addons "

            + "FROM tenants WHERE id = @id", new { id = tenant });

        // A missing tenant row reads as an empty one. That empty row shows up as an unpaid
        // Cloud-or-licence trial with no end date.
        t ??= new TenantRow();

        string edition = await this.EditionAsync(t.edition);

        Dictionary<string, string> addons = AddonsOf(t.addons);

        Plan plan = await this.PlanAsync(t.plan_code ?? "trial", edition, addons);

        DateTime now = Clock.UtcNow.UtcDateTime;



        DateTime? endsRaw = t.trial_ends_at;

        // trial_ends_at is normalised to UTC so it can be compared with the UTC clock below.
        DateTime? ends = endsRaw.HasValue

            ? endsRaw.GetValueOrDefault().ToUniversalTime()

            : (DateTime?)null;

        DateTime? paidRaw = t.paid_through;

        DateOnly? paid = paidRaw.HasValue ? DateOnly.FromDateTime(paidRaw.GetValueOrDefault()) : (DateOnly?)null;



        string state;

        switch (t.billing_status ?? "trial")

        {

            case "trial":

                state = ends.HasValue && ends.GetValueOrDefault() < now ? "trial_expired" : "trial";

                break;

            case "active":

                // paid_through is compared by date alone. The school stays active through the
                // whole of its paid-through day and becomes past_due the day after.
                state = paid.HasValue && paid.GetValueOrDefault() < Clock.Today() ? "past_due" : "active";

                break;

            default:

                // Any other stored status is passed through unchanged as the state.
                state = t.billing_status!;

                break;

        }



        // Trial days are rounded up and never go below zero. For example, 36 hours left shows 2
        // days, and an expired trial shows 0.
        int? left = ends.HasValue

            ? Math.Max(0, (int)Math.Ceiling((ends.GetValueOrDefault() - now).TotalDays))

            : null;



        // These counts carry no tenant filter. They rely on the session's own scoping of students
        // and campuses.
        int students = await this.db.ScalarAsync<int>(

            "SELECT count(*)::int FROM students WHERE status = 'active'");

        int campuses = await this.db.ScalarAsync<int>(

            "SELECT count(*)::int FROM campuses WHERE is_active");



        // Newest first; the school sees its own invoices and nobody else's.

        List<InvoiceRow> invoices = (await this.db.QueryAsync<InvoiceRow>(

            "SELECT id, number, plan_code, cycle, period_from, period_to, amount, list_amount, discount, coupon_code, "

            + "status, due_on, submitted_reference, submitted_at, paid_at, note, addon_code\n"

            + "FROM subscription_invoices WHERE tenant_id = @t ORDER BY period_from DESC LIMIT 12",

            new { t = tenant })).ToList();



        // Only the newest pending request is shown. RequestPlanAsync keeps at most one pending
        // request per tenant anyway.
        RequestRow? request = await this.db.FirstOrDefaultAsync<RequestRow>(

            "SELECT id, edition, plan_code, cycle, note, coupon_code, created_at FROM plan_requests "

            + "WHERE tenant_id = @t AND status = 'pending' ORDER BY created_at DESC LIMIT 1",

            new { t = tenant });



        // Lifetime is inferred from the payment horizon rather than stored. An Offline school
        // counts as lifetime when paid_through lies at least LifetimeAfterYears from today. For
        // example, with today in 2030, a paid_through of 2080-01-01 or later qualifies. A Cloud
        // school never does, whatever its date.
        bool lifetime = edition == "offline" && paid.HasValue && paid.GetValueOrDefault() >= Clock.Today().AddYears(LifetimeAfterYears);

        return new Status(plan, state, ends, paid, left,

            new Usage(students, campuses), Invoices: invoices, Request: request,

            Edition: edition, Lifetime: lifetime, Addons: addons, Reaches: plan.Features.Contains("cloud"));

    }



    /// <summary>Everything the settings page shows.</summary>

    public async Task<Status> PageAsync()

    {

        await this.Auth.RequireAsync("settings.manage");

        return await this.StatusAsync();

    }



    // ---- changing it ------------------------------------------------------



    /// <summary>

    /// Ask to move to a different plan. This does not change anything and does not take payment: it

    /// records what the school wants and waits for DraraRix to confirm the money.

    /// </summary>

    public async Task RequestPlanAsync(string code, string cycle, string? note, string? coupon = null)

    {

        await this.Auth.RequireAsync("settings.manage");

        code ??= "";

        cycle ??= "";

        // Coupon codes are matched in upper case with no surrounding spaces. A blank coupon counts
        // as none.
        coupon = (coupon ?? "").Trim().ToUpperInvariant();

        if (coupon == "")

        {

            coupon = null;

        }



        Status currentStatus = await this.StatusAsync();

        Status status = currentStatus;

        string edition = status.Edition;

        if (code.StartsWith("addon:", StringComparison.Ordinal))

        {

            IReadOnlyList<Addon> sold = await this.AddonsAsync(edition);

            // The part after "addon:" must be a public add-on sold for the school's edition.
            // Add-ons are always billed yearly, whatever cycle was sent.
            if (sold.All(a => a.Code != code[6..]))

            {

                throw new DomainError("bad_plan", "This add-on is not sold for your edition.", 422);

            }



            cycle = "yearly";

        }

        else

        {

            IReadOnlyList<Plan> plans = await this.PlansAsync(edition);

            Plan? chosen = plans.FirstOrDefault(x => x.Code == code);

            // An Offline plan can only be chosen with the "lifetime" cycle. A Cloud plan needs
            // "monthly" or "yearly". A code that is not in the catalogue is refused.
            bool withPrice = chosen != null

                && (edition == "offline"

                    ? cycle == "lifetime"

                    : (cycle is "monthly" or "yearly"));

            if (!withPrice)

            {

                throw new DomainError("bad_plan",

                    edition == "offline"

                        ? "Choose an DraraRix Offline plan (a lifetime licence)."

                        : "Choose a plan and a billing cycle.",

                    422);

            }



            if (status.Lifetime)

            {

                Plan? current = plans.FirstOrDefault(x => x.Code == status.Plan.Code);

                // Only an Offline school holding a lifetime licence is held back here. The move
                // must be to a plan whose Offline lifetime price is strictly higher than the
                // current plan's. A plan with no lifetime price never qualifies as "larger". If
                // the current plan itself has no lifetime price, nothing is blocked.
                if (current != null && current.Lifetime is int cur && !(chosen!.Lifetime is int want && want > cur))

                {

                    throw new DomainError("bad_plan",

                        "Your lifetime licence is already paid. Choose a larger plan; you pay only the difference.",

                        422);

                }

            }



            // Coupons are checked only for plan requests. An add-on request stores any coupon
            // given without checking it.
            if (coupon != null)

            {

                await this.CheckCouponAsync(coupon, code, cycle);

            }

        }



        // Notes are capped at 500 characters, and an empty note is stored as null.
        note = string.IsNullOrEmpty(note) ? null : (note.Length > 500 ? note[..500] : note);

        await this.db.InTransactionAsync(async () =>

        {

            DateTime now = Clock.UtcNow.UtcDateTime;

            // A new request replaces any pending one. The old request is marked declined in the
            // same transaction as the insert, so a tenant never has two pending requests at once.
            await this.db.ExecuteAsync(

                "UPDATE plan_requests SET status = 'declined', decided_at = @now, updated_at = @now "

                + "WHERE tenant_id = @t AND status = 'pending'", new { t = this.db.Tenant, now });

            await this.db.ExecuteAsync(

                "INSERT INTO plan_requests (id, tenant_id, plan_code, cycle, edition, note, coupon_code, "

                + "requested_by, created_at, updated_at)\n"

                + "VALUES (@id, @t, @code, @cycle, @edition, @note, @coupon, @u, @now, @now)",

                new { id = Guid.CreateVersion7(), t = this.db.Tenant, code, cycle, edition, note, coupon,

                    u = this.db.UserId, now });

            await new Audit(this.db).RecordAsync("subscription.plan_requested", "tenant",

                this.db.Tenant, note, new { plan = code, cycle, edition });

        });

    }



    /// <remarks>SELECT is_active, valid_until, max_uses, used, plans::text AS plans, cycle FROM coupons WHERE code = @code.</remarks>

    private async Task CheckCouponAsync(string code, string plan, string cycle)

    {

        (bool isActive, DateTime? validUntil, int? maxUses, int used, string? plans, string? couponCycle)? row =

            await this.db.FirstOrDefaultAsync<(bool, DateTime?, int?, int, string?, string?)?>(

                "SELECT is_active, valid_until, max_uses, used, plans::text AS plans, cycle FROM coupons WHERE code = @code",

                new { code });

        if (row == null || !row.GetValueOrDefault().isActive)

        {

            throw new DomainError("coupon", "This coupon code is not valid.", 422);

        }



        (bool isActive, DateTime? validUntilRaw, int? maxUses, int used, string? plans, string? couponCycle) values

            = row.GetValueOrDefault();

        // The expiry date is compared by calendar day, so the coupon still works on its
        // valid_until day.
        if (values.validUntilRaw is DateTime until && DateOnly.FromDateTime(until) < Clock.Today())

        {

            throw new DomainError("coupon", "This coupon has expired.", 422);

        }



        // A null max_uses means unlimited. Because the limit is checked against used, a coupon
        // whose used count reached max is refused.
        if (values.maxUses is int max && values.used >= max)

        {

            throw new DomainError("coupon", "This coupon has been fully used.", 422);

        }



        // A null plan list means the coupon applies to every plan. Otherwise the plan code must
        // appear in the stored JSON array exactly.
        if (values.plans != null)

        {

            string[] allowed = JsonSerializer.Deserialize<string[]>(values.plans) ?? [];

            if (Array.IndexOf(allowed, plan) < 0)

            {

                throw DomainError.Of("coupon", "This coupon is not for the :plan plan.",

                    ("plan", plan.Length > 0 ? char.ToUpperInvariant(plan[0]) + plan[1..] : plan));

            }

        }



        // A null coupon cycle is neither "any" nor a real cycle, so it refuses every request.
        if (values.couponCycle != "any" && values.couponCycle != cycle)

        {

            throw DomainError.Of("coupon", "This coupon is for :cycle billing only.", ("cycle", values.couponCycle));

        }

    }



    /// <summary>The school says it has paid an invoice, quoting the bank transaction reference.</summary>

    public async Task SubmitPaymentAsync(Guid invoiceId, string reference)

    {

        await this.Auth.RequireAsync("settings.manage");

        string r = (reference ?? "").Trim();

        // A reference shorter than 4 characters after trimming is refused. Anything longer than 80
        // characters is cut to 80 when stored.
        if (r.Length < 4)

        {

            throw new DomainError("reference_required",

                "Enter the bank transaction reference from your transfer slip.", 422);

        }



        await this.db.InTransactionAsync(async () =>

        {

            DateTime now = Clock.UtcNow.UtcDateTime;

            // A reference can be resubmitted while the invoice is issued or already submitted, and
            // it overwrites the earlier one. The tenant filter means another school's invoice id
            // matches no row. That gives the same "closed" error as a paid or void invoice.
            int n = await this.db.ExecuteAsync(

                "UPDATE subscription_invoices SET status = 'submitted', submitted_reference = @r, submitted_at = @now, updated_at = @now\n"

                + "WHERE id = @id AND tenant_id = @t AND status IN ('issued', 'submitted')",

                new { id = invoiceId, t = this.db.Tenant, r = (r.Length > 80 ? r[..80] : r), now });

            if (n == 0)

            {

                throw new DomainError("invoice_closed", "This invoice is already paid or void.", 422);

            }



            // The audit records the full trimmed reference, even when it was cut to 80 characters
            // for the invoice.
            await new Audit(this.db).RecordAsync("subscription.payment_submitted",

                "subscription_invoice", invoiceId, null, new { reference = r });

        });

    }



    // ---- Offline add-ons ---------------------------------------------------------------



    /// <summary>An add-on an Offline school can buy in addition to its plan.</summary>

    public sealed record Addon(string Code, string Name, string Edition, int? Yearly, string Blurb, bool Public);



    /// <summary>

    /// The status payload, for the view and for the website's subscription API. The Offline and

    /// add-on fields default to cloud and none, so an existing caller gets the same status it always did.

    /// </summary>

    public sealed record Status(

        Plan Plan,

        string State,

        DateTime? TrialEndsAt,

        DateOnly? PaidThrough,

        int? TrialDaysLeft,

        Usage Usage,

        IReadOnlyList<InvoiceRow> Invoices,

        RequestRow? Request,

        string Edition = "cloud",

        bool Lifetime = false,

        IReadOnlyDictionary<string, string>? Addons = null,

        bool Reaches = true);



    /// <summary>The cloud features the Offline maintenance option adds to an Offline school.</summary>

    public static readonly Addon CloudSync = new(

        "cloud_sync",

        "Cloud sync, parent portal & Parent app",

        "offline",

        9900,

        "The Offline school’s data synced to DraraRix online: the parent portal and the DraraRix Parent app, the owner’s view from anywhere, SMS & WhatsApp delivery and an online copy.",

        true);



    /// <summary>An Offline school paid through at least this many years ahead holds a lifetime licence.</summary>

    public const int LifetimeAfterYears = 50;

}
