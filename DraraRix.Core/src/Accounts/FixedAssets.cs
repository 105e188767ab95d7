/*
 * Keeps a campus's fixed-asset register: it adds assets, renames them, takes them off the register
 * and builds one financial year's register with depreciation. YearOf is a pure calculation that
 * replays an asset's depreciation year by year, from purchase up to the requested year.
 * RegisterAsync runs YearOf over the campus's assets and totals the results, Page filters and
 * slices a register that is already built, and DisposeAsync reuses YearOf to find the book value
 * at disposal. Each write checks a permission first, runs inside db.InTransactionAsync, posts
 * through Books when money moves, and ends with an Audit entry.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Academics;
namespace DraraRix.Core.Accounts;
using System.Data;
using System.Globalization;
using Dapper;
public sealed class FixedAssets(CampusSession db)
{
    /// <summary>
    /// Default depreciation class for each category key. AddAsync takes the method and rate from
    /// here when the input leaves them empty, and rejects any key that is not listed. Page searches
    /// on the label instead of the key.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Category> Categories =
        new Dictionary<string, Category>
        {
            ["furniture"]  = new("Furniture & fittings",        "reducing",  15),
            ["it"]         = new("Computers & IT",              "reducing",  30),
            ["lab"]        = new("Lab & science equipment",     "reducing",  15),
            ["vehicles"]   = new("Vehicles",                    "reducing",  15),
            ["electrical"] = new("Generators & electrical",     "reducing",  15),
            ["building"]   = new("Building improvements",       "reducing",  10),
            ["sports"]     = new("Sports & playground",         "reducing",  15),
            ["other"]      = new("Other",                       "reducing",  15),
        };

    /// <summary>
    /// rate is a yearly percentage, so 15 means 15% a year. method is "straight" or "reducing".
    /// </summary>
    public sealed record Category(string label, string method, decimal rate);

    /// <summary>
    /// The positional parameter names match the column names in AssetSelect, so Dapper fills the
    /// record from each row by name.
    /// </summary>
    public sealed record Asset(Guid id, Guid? voucher_id, Guid? sale_voucher_id, string code,
        string name, string category, string? location, string? supplier, DateOnly bought_on,
        decimal cost, decimal residual, string method, decimal rate, string status,
        DateOnly? disposed_on, decimal? disposal_amount, string? disposal_note);

    private const string AssetSelect =
        "SELECT id, voucher_id, sale_voucher_id, code, name, category, location, supplier, bought_on, cost, residual, method, rate, status, disposed_on, disposal_amount, disposal_note\nFROM fixed_assets";

    /// <summary>
    /// Snapping dates to the first of the month makes depreciation count whole months. The purchase
    /// month is charged in full, and the disposal month is not charged at all.
    /// </summary>
    private static DateOnly MonthStart(DateOnly d) => new(d.Year, d.Month, 1);

    /// <summary>
    /// What one FY does to an asset's register line: opening net book value on the first day
    /// of the year, what was added, what depreciation took, and the closing book value.
    /// </summary>
    public static YearFigures? YearOf(Asset a, int fy)
    {
        (DateOnly start, DateOnly end) = Budgets.Range(fy);
        DateOnly bought = MonthStart(a.bought_on);
        DateOnly? disposed = a.disposed_on is { } d ? MonthStart(d) : null;
        // Outside this year altogether — it is not on the running list this FY.
        if (bought > end || (disposed is { } dd && dd < start)) return null;

        decimal cost = Money.Of(a.cost), residual = Money.Of(a.residual);
        decimal book = cost;
        decimal opening = 0, depreciation = 0;
        // Every year from the purchase year up to fy is replayed, because a reducing-balance
        // charge depends on the book value left by the earlier years. opening is taken before the
        // charge for fy is deducted.
        for (int y = Budgets.FyOf(bought); y <= fy; y++)
        {
            (DateOnly ys, DateOnly ye) = Budgets.Range(y);
            // In the purchase year the charge starts at the purchase month; for example, an asset
            // bought on 20 March starts on 1 March.
            DateOnly from = bought > ys ? bought : ys;
            // No charge from the month it went off the register onwards.
            DateOnly to = disposed is { } dv && dv <= ye ? dv : MonthStart(ye.AddDays(1));
            // Whole months from from up to, but not including, to. For example, from 1 March to a
            // disposal on 1 August gives 5 months (March to July). The count is clamped at zero.
            int months = Math.Max(0, (to.Year - from.Year) * 12 + to.Month - from.Month);

            if (y == fy) opening = book;
            // Straight line charges the same share of cost less residual every year; any other
            // method value charges on the book value still remaining. Worked example, reducing at
            // 15% with a cost of 100,000: 6 months gives 100,000×15×6/1200 = 7,500, and the next
            // full year on 92,500 gives 13,875.
            decimal basis = a.method == "straight" ? cost - residual : book;
            // Truncated to six places before rounding.
            decimal dep = Money.Round(decimal.Truncate(basis * a.rate * months / 1200m * 1_000_000m) / 1_000_000m);
            // The cap keeps book from falling below the residual. Once book reaches the residual,
            // every later charge is zero.
            dep = Math.Min(dep, book - residual);
            decimal taken = Money.IsPositive(dep) ? dep : 0m;
            if (y == fy) depreciation = taken;
            book -= taken;
        }

        // An asset bought in fy shows its cost as additions with zero opening, and still takes
        // that year's charge. An asset disposed in fy has its book value after the year's charge
        // reported as disposed, with zero closing.
        bool bought_this_year = bought >= start;
        bool disposed_this_year = disposed is { } dx && dx <= end;
        return new YearFigures(
            opening: bought_this_year ? 0m : opening,
            additions: bought_this_year ? cost : 0m,
            depreciation: depreciation,
            disposed: disposed_this_year ? book : 0m,                 // written off as disposed
            closing: disposed_this_year ? 0m : book,
            book_at_disposal: disposed_this_year ? book : null);
    }

    public async Task<Register> RegisterAsync(int fy, string? category = null)
    {
        // The permission check runs before anything is read.
        await new Authorizer(db).RequireAsync("accounts.view");
        List<RegisterRow> rows = [];
        decimal O = 0, A = 0, DEP = 0, D = 0, C = 0, COST = 0;
        Dictionary<string, CategoryTotals> byCat = [];

        // Casting @cat to text lets a null category match every category. Ordering by category and
        // then code keeps each category's rows together.
        var assets = await db.QueryAsync<Asset>(
            AssetSelect + " WHERE campus_id = @c AND (@cat::text IS NULL OR category = @cat) ORDER BY category, code",
            new { c = db.Campus, cat = category });

        foreach (var a in assets)
        {
            YearFigures? f = YearOf(a, fy);
            // An asset bought after this year ends, or disposed before it starts, is left out of
            // both the rows and the totals.
            if (f is null) continue;
            rows.Add(new RegisterRow(a, f.opening, f.additions, f.depreciation, f.disposed, f.closing, f.book_at_disposal));
            O += f.opening; A += f.additions; DEP += f.depreciation; D += f.disposed; C += f.closing;

            // The records are immutable, so each category entry is replaced by a summed copy. n
            // counts that category's rows.
            CategoryTotals ct = byCat.GetValueOrDefault(a.category) ?? new CategoryTotals(0, 0, 0, 0, 0, 0);
            byCat[a.category] = new CategoryTotals(ct.opening + f.opening, ct.additions + f.additions,
                ct.depreciation + f.depreciation, ct.disposed + f.disposed, ct.closing + f.closing, ct.n + 1);

            // The cost total counts only assets whose status is still in_use; disposed rows add to
            // the other totals but not to this one.
            if (a.status == "in_use") COST += Money.Of(a.cost);
        }

        return new Register(fy, rows, new RegisterTotals(O, A, DEP, D, C, COST), byCat);
    }

    public static Paged<RegisterRow> Page(Register register, string? q, PageRequest request)
    {
        // Filters an already built register in memory, without touching the database. Free text
        // matches the name, location, supplier and category label (or the raw key when it is not
        // listed); the asset code matches only exactly.
        ListSearch search = ListSearch.Parse(q);
        var rows = register.rows.Where(r => search.Matches(
            [r.asset.name, r.asset.location, r.asset.supplier,
             Categories.TryGetValue(r.asset.category, out Category? cat) ? cat.label : r.asset.category],
            exact: [r.asset.code]));
        return Paging.Slice(rows, request);
    }

    /// <summary>
    /// Accepts a plain number with an optional sign and decimal point in invariant culture, so
    /// "1,200" and exponent forms fail. A null string counts as empty and fails.
    /// </summary>
    private static bool Numeric(string? s, out decimal v) =>
        decimal.TryParse((s ?? "").Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out v);

    public async Task<Guid> AddAsync(AssetInput input)
    {
        await new Authorizer(db).RequireAsync("accounts.record");

        string name = (input.Name ?? "").Trim();
        string cat = input.Category ?? "";
        // The name must be 1 to 120 characters after trimming.
        if (name == "" || name.Length > 120 || !Categories.TryGetValue(cat, out Category? category))
            throw new DomainError("invalid", "Give the asset a name and choose its category.", 422);

        // An empty scrap value means zero. Scrap must be at least zero and strictly below the
        // cost, compared before rounding.
        string scrapText = string.IsNullOrEmpty(input.Residual) ? "0" : input.Residual;
        if (!Numeric(input.Cost, out decimal costRaw) || !Money.IsPositive(Money.Of(costRaw))
            || !Numeric(scrapText, out decimal scrapRaw) || scrapRaw < 0 || scrapRaw >= costRaw)
            throw new DomainError("invalid", "Enter the cost, and a scrap value below it (or leave it empty).", 422);

        // Only "straight" is kept as given; any other value becomes "reducing".
        string method = (input.Method ?? category.method) == "straight" ? "straight" : "reducing";
        // An empty rate falls back on the category's rate. Accepted rates are above 0 and up to
        // 100.
        if (!Numeric(string.IsNullOrEmpty(input.Rate) ? category.rate.ToString(CultureInfo.InvariantCulture) : input.Rate, out decimal rate)
            || rate <= 0 || rate > 100)
            throw new DomainError("invalid", "The yearly depreciation rate is a percentage from 1 to 100.", 422);

        DateOnly on = SchoolDates.TryParse(input.BoughtOn) ?? throw new DomainError("invalid", "Enter a valid date.", 422);
        if (on > Clock.Today()) throw new DomainError("future", "The purchase date cannot be in the future.", 422);

        // What it was paid with; anything else is recorded without a voucher.
        string? pay = input.Pay is "cash" or "bank" ? input.Pay : null;
        decimal cost = Money.Of(costRaw);
        string supplier = (input.Supplier ?? "").Trim();

        return await db.InTransactionAsync(async () =>
        {
            // Lock the campus so two additions never take the same code.
            await db.ExecuteAsync("SELECT id FROM campuses WHERE id = @c FOR UPDATE", new { c = db.Campus });
            // The next code comes from the number of the campus's assets, disposed ones included;
            // with 41 assets the new code is FA-0042.
            long next = await db.ScalarAsync<long>(
                "SELECT count(*) FROM fixed_assets WHERE campus_id = @c", new { c = db.Campus }) + 1;
            string code = "FA-" + next.ToString("0000", CultureInfo.InvariantCulture);

            // …then the purchase posts through the books, journal and all, in this very transaction.
            Guid? voucherId = pay is null ? null : await new Books(db).PostSystemAsync(
                kind: "fixed_assets", method: pay, on: on,
                amount: cost, party: supplier != "" ? supplier : name,
                narration: "Fixed asset bought · " + code + " " + name);

            // Version 7 GUIDs are ordered by creation time.
            Guid id = Guid.CreateVersion7();
            // Location is trimmed and cut to 80 characters and supplier to 120, and
            // whitespace-only values become null. The rate is rounded to two places away from
            // zero, so 12.345 is stored as 12.35.
            await db.ExecuteAsync(
                @"INSERT INTO fixed_assets (id, tenant_id, campus_id, voucher_id, code, name, category, location, supplier, bought_on, cost, residual, method, rate,
                          created_by, created_at, updated_at)
VALUES (@id, @t, @c, @v, @code, @n, @cat, @loc, @sup, @on::date, @cost, @res, @m, @r, @u, now(), now())",
                new { id, t = db.Tenant, c = db.Campus, v = voucherId, code, n = name, cat = cat,
                    loc = Blank(Cut((input.Location ?? "").Trim(), 80)), sup = Blank(Cut(supplier, 120)),
                    on = SchoolDates.P(on), cost, res = Money.Of(scrapRaw), m = method,
                    r = Math.Round(rate, 2, MidpointRounding.AwayFromZero), u = db.UserId });
            // The audit entry records whether a payment voucher was posted.
            await new Audit(db).RecordAsync("asset.added", "fixed_asset", id,
                after: new { code, cost = Money.Text(cost), paid = voucherId is not null });
            return id;
        });
    }

    public async Task RelabelAsync(Guid id, string? name, string? location)
    {
        await new Authorizer(db).RequireAsync("accounts.record");
        name = (name ?? "").Trim();
        if (name == "" || name.Length > 120)
            throw new DomainError("invalid", "Give the asset a name and choose its category.", 422);

        await db.InTransactionAsync(async () =>
        {
            // The update is scoped to the campus, so an id belonging to another campus affects no
            // rows and is reported as not found.
            int n = await db.ExecuteAsync(
                "UPDATE fixed_assets SET name = @n, location = @l, updated_at = now() WHERE campus_id = @c AND id = @id",
                new { n = name, l = Blank(Cut((location ?? "").Trim(), 80)), c = db.Campus, id });
            if (n == 0) throw new DomainError("not_found", "Asset not found.", 404);
            await new Audit(db).RecordAsync("asset.relabelled", "fixed_asset", id, after: new { name, location });
        });
    }

    /// <summary>
    /// Takes a line off the register — sold, scrapped, broken beyond use, given or thrown out.
    /// If anything came in, the sale posts through the books.
    /// </summary>
    public async Task<Disposal> DisposeAsync(Guid id, string on, string? amount, string? note, string method = "cash")
    {
        await new Authorizer(db).RequireAsync("accounts.approve");
        note = (note ?? "").Trim();
        // The note must be at least 4 characters after trimming.
        if (note.Length < 4)
            throw new DomainError("invalid", "Say what happened to it (sold to…, scrapped, stolen…).", 422);
        // A blank amount counts as zero; a negative amount is rejected.
        if (!Numeric(string.IsNullOrWhiteSpace(amount) ? "0" : amount, out decimal raw) || raw < 0)
            throw new DomainError("invalid", "Enter what it fetched (0 if scrapped).", 422);
        decimal fetched = Money.Of(raw);
        DateOnly date = SchoolDates.TryParse(on) ?? throw new DomainError("invalid", "Enter a valid date.", 422);

        return await db.InTransactionAsync(async () =>
        {
            // FOR UPDATE holds the row until commit. A concurrent disposal of the same asset
            // waits, then sees the status disposed and fails.
            Asset? a = await db.FirstOrDefaultAsync<Asset>(
                AssetSelect + " WHERE campus_id = @c AND id = @id FOR UPDATE", new { c = db.Campus, id });
            if (a is null) throw new DomainError("not_found", "Asset not found.", 404);
            if (a.status == "disposed")
                throw new DomainError("already_disposed", "This asset is already off the register.", 422);
            // The disposal date must fall between the purchase date and today.
            if (date < a.bought_on || date > Clock.Today())
                throw new DomainError("invalid", "The disposal date is between the purchase date and today.", 422);

            // A sale voucher is posted only for a positive amount, using the method argument, with
            // the note, cut to 120 characters, as the party.
            Guid? sale = Money.IsPositive(fetched)
                ? await new Books(db).PostSystemAsync(kind: "asset_sale", method: method, on: date, amount: fetched,
                    party: Cut(note, 120), narration: "Fixed asset sold · " + a.code + " " + a.name)
                : null;

            await db.ExecuteAsync(
                @"UPDATE fixed_assets SET status = 'disposed', disposed_on = @d::date, disposal_amount = @a, disposal_note = @n, sale_voucher_id = @s, updated_at = now() WHERE id = @id",
                new { d = SchoolDates.P(date), a = fetched, n = Cut(note, 200), s = sale, id = id });

            // Book value is computed by YearOf on an in-memory copy that carries the disposal
            // fields, for the financial year containing the date, so charges stop at the disposal
            // month. If YearOf returns null, it falls back on zero.
            decimal book = YearOf(a with { status = "disposed", disposed_on = date, disposal_amount = fetched, disposal_note = Cut(note, 200), sale_voucher_id = sale },
                Budgets.FyOf(date))?.book_at_disposal ?? 0;
            await new Audit(db).RecordAsync("asset.disposed", "fixed_asset", id, note,
                after: new { fetched = Money.Text(fetched), book = Money.Text(book) });

            // gain is the amount fetched minus the book value, and a negative gain is a loss: with
            // a book value of 42,000 and 30,000 fetched, gain is -12,000.
            return new Disposal(book, fetched - book);
        });
    }

    /// <summary>
    /// Truncates to at most n characters.
    /// </summary>
    private static string Cut(string s, int n) => s.Length <= n ? s : s[..n];
    /// <summary>
    /// Turns empty or whitespace-only text into null, so the column is stored as null.
    /// </summary>
    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// book_at_disposal is set only in the year the asset is disposed.
    /// </summary>
    public sealed record YearFigures(decimal opening, decimal additions, decimal depreciation, decimal disposed, decimal closing, decimal? book_at_disposal);
    public sealed record RegisterRow(Asset asset, decimal opening, decimal additions, decimal depreciation, decimal disposed, decimal closing, decimal? book_at_disposal);
    public sealed record RegisterTotals(decimal opening, decimal additions, decimal depreciation, decimal disposed, decimal closing, decimal cost);
    public sealed record CategoryTotals(decimal opening, decimal additions, decimal depreciation, decimal disposed, decimal closing, int n);
    /// <summary>
    /// categories is keyed by the raw category key, not by the label.
    /// </summary>
    public sealed record Register(int fy, IReadOnlyList<RegisterRow> rows, RegisterTotals totals, IReadOnlyDictionary<string, CategoryTotals> categories);

    /// <summary>Straight line ("straight") or reducing balance ("reducing"), and the % laid down for the class.</summary>
    public sealed record AssetInput(string Name, string Category, string BoughtOn, string Cost,
        string? Residual = null, string? Method = null, string? Rate = null, string? Location = null,
        string? Supplier = null, string? Pay = null);

    /// <summary>
    /// gain is negative when the asset fetched less than its book value.
    /// </summary>
    public sealed record Disposal(decimal book, decimal gain);
}
