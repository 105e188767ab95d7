using System.Text.RegularExpressions;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Accounts;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;

namespace DraraRix.Core.Services;

/// <summary>
/// The school store: items kept in stock, sold to students and received
/// from suppliers. A students' sale is charged to the student's own bill
/// instead of taken as cash, so it counts in their statement and any later
/// payment settles it — the same condition as every other charge.
///
/// Stock lives on the item row and every change of it is one row in
/// store_moves (sale, purchase, adjustment), written in the same
/// transaction that moves the count, so the count always equals the
/// history: the history can audit the count.
///
/// A sale takes the whole basket or fails whole — an item that cannot be
/// found or has no stock left takes nothing.
/// </summary>
public sealed partial class Store
{
    public static readonly IReadOnlyDictionary<string, string> Categories =
        new Dictionary<string, string>
        {
            ["uniform"] = "Uniform",
            ["books"] = "Books",
            ["stationery"] = "Stationery",
            ["other"] = "Other",
        };

    public sealed record ItemInput(string Code, string Name, string Category = "other",
        string? SalePrice = null, string? CostPrice = null, string? Unit = null,
        int? ReorderLevel = null, bool? IsActive = null);
    public sealed record Sold(Guid sale_id, decimal total, Guid charge_id);

    public sealed class ItemRow
    {
        public Guid id { get; set; }
        public string code { get; set; } = "";
        public string name { get; set; } = "";
        public string category { get; set; } = "";
        public string unit { get; set; } = "piece";
        public decimal sale_price { get; set; }
        public decimal cost_price { get; set; }
        public int reorder_level { get; set; }
        public int on_hand { get; set; }
        public bool is_active { get; set; }
        /// <summary>True when the count is at or under the level the school said to reorder at.</summary>
        public bool low => on_hand <= reorder_level;
    }

    public sealed class MoveRow
    {
        public Guid id { get; set; }
        public Guid item_id { get; set; }
        public string kind { get; set; } = "";
        public int qty { get; set; }
        public decimal unit_price { get; set; }
        public Guid? student_id { get; set; }
        public Guid? sale_id { get; set; }
        public string? reference { get; set; }
        public DateTime created_at { get; set; }
        public decimal sale_price { get; set; }
        public string name { get; set; } = "";
        public string code { get; set; } = "";
        public string unit { get; set; } = "";
        public string? student { get; set; }
        public string? admission_no { get; set; }
        public string? by { get; set; }
    }

    public sealed record Summary(decimal stock_value, decimal sale_value, decimal sold_month,
        long low, long items);

    private readonly CampusSession db;
    public Store(CampusSession db) { this.db = db; }

    private Task Require() => new Authorizer(db).RequireAsync("store.manage");

    /// <summary>Codes are short and human: letters, digits and dashes.</summary>
    [GeneratedRegex("[^A-Za-z0-9-]")]
    private static partial Regex CodeChars();

    /// <summary>Every item, kept stock first — the thing work actually orders by.</summary>
    public async Task<IReadOnlyList<ItemRow>> ItemsAsync(string term = "", string? category = null,
        bool lowOnly = false)
        => (await ItemsAsync(term, category, lowOnly, PageRequest.All)).Items;

    public async Task<Paged<ItemRow>> ItemsAsync(string term, string? category, bool lowOnly,
        PageRequest request)
    {
        await Require();
        var search = ListSearch.Parse(term);
        var parameters = new DynamicParameters(new { c = db.Campus, cat = category, low = lowOnly });
        var where = "campus_id = @c AND (@cat::text IS NULL OR category = @cat) AND (NOT @low OR on_hand <= reorder_level) AND " +
            search.Sql(parameters, ["name", "category"], ["code"]);
        return await Paging.OffsetAsync<ItemRow>(db,
            "id, code, name, category, unit, sale_price, cost_price, reorder_level, on_hand, is_active",
            "FROM store_items WHERE " + where,
            "is_active DESC, category, name, id", parameters, request);
    }

    public async Task<Guid> SaveItemAsync(Guid? id, ItemInput input)
    {
        await Require();
        var name = (input.Name ?? "").Trim();
        // Only letters, digits and dashes are kept, then uppercased, so "ab c!" becomes "ABC".
        // Cleaning runs before the emptiness check.
        var code = CodeChars().Replace(input.Code ?? "", "").ToUpperInvariant();
        var category = input.Category ?? "other";
        // Category must be one of the keys in Categories, and a sale price is required. A missing
        // cost price is stored as 0.
        if (name == "" || code == ""
            || !Categories.ContainsKey(category)
            || !Transport.IsAmount(input.SalePrice))
            throw new DomainError("invalid",
                "Give the item a code, a name, its kind and the price students pay.");
        var unit = (input.Unit ?? "piece").Trim();
        // A turned-off item is not deleted: it is hidden at the till, but every
        // sale it has ever made still names it.
        var data = new
        {
            code = code[..Math.Min(20, code.Length)],
            name = name[..Math.Min(120, name.Length)],
            category,
            unit = (unit == "" ? "piece" : unit[..Math.Min(12, unit.Length)]),
            sale_price = Money.Of(input.SalePrice),
            cost_price = Transport.IsAmount(input.CostPrice) ? Money.Of(input.CostPrice) : 0m,
            reorder_level = Math.Max(0, input.ReorderLevel ?? 0),
            is_active = input.IsActive ?? true,
            c = db.Campus,
            t = db.Tenant,
            id = id ?? Guid.CreateVersion7(),
        };
        return await db.InTransactionAsync(async () =>
        {
            // The code must be unique within the campus, ignoring this item itself. For a new item
            // the fresh id matches no row, so every existing use counts.
            if (await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM store_items WHERE campus_id = @c AND code = @code AND id <> @id)", data))
                throw DomainError.Of("invalid", "Item code :code is already used.",
                    ("code", data.code));
            if (id != null)
            {
                // No row updated means the id does not belong to this campus. The throw rolls back
                // the transaction.
                if (await db.ExecuteAsync(
                        """
                        UPDATE store_items SET code = @code, name = @name, category = @category, unit = @unit,
                            sale_price = @sale_price, cost_price = @cost_price,
                            reorder_level = @reorder_level, is_active = @is_active, updated_at = now()
                        WHERE campus_id = @c AND id = @id
                        """, data) == 0)
                    throw new DomainError("not_found", "Item not found.", 404);
                return data.id;
            }
            // on_hand is never written here: an item is created at 0 and only
            // receiving, selling or adjusting moves it, so the history can
            // always account for it.
            await db.ExecuteAsync(
                """
                INSERT INTO store_items (id, tenant_id, campus_id, code, name, category, unit, sale_price, cost_price, reorder_level, on_hand, is_active, created_at, updated_at)
                VALUES (@id, @t, @c, @code, @name, @category, @unit, @sale_price, @cost_price, @reorder_level, 0, @is_active, now(), now())
                """, data);
            await new Audit(db).RecordAsync("store.item_created", "store_item", data.id, null, new { data.code });
            return data.id;
        });
    }

    /// <summary>Stock in and stock out — one row, and the count moves with it.</summary>
    private async Task<ItemRow> MoveAsync(Guid itemId, string kind, int qty, decimal? price,
        Guid? studentId = null, Guid? saleId = null, string? reference = null)
    {
        // FOR UPDATE holds the item row until the transaction ends. The stock check, the history
        // row and the new count all work from this one read, and a concurrent move waits for it.
        var item = await db.FirstOrDefaultAsync<ItemRow>(
            """
            SELECT id, code, name, category, unit, sale_price, cost_price, reorder_level, on_hand, is_active
            FROM store_items WHERE campus_id = @c AND id = @id FOR UPDATE
            """, new { c = db.Campus, id = itemId })
            ?? throw new DomainError("not_found", "Item not found.", 404);
        // A null price means the item's current sale price. Callers pass 0 for moves that carry no
        // money.
        var unitPrice = price ?? Money.Of(item.sale_price);
        // qty is signed: positive adds stock, negative takes it. With 3 on hand, a move of -5
        // fails and writes nothing, while -3 leaves exactly 0.
        if (item.on_hand + qty < 0)
            throw new DomainError("out_of_stock",
                $"Only {item.on_hand} {item.unit}(s) of {item.name} in stock.", 422);
        await db.ExecuteAsync(
            """
            INSERT INTO store_moves (id, tenant_id, campus_id, item_id, kind, qty, unit_price, student_id, sale_id, reference, created_by, created_at)
            VALUES (@id, @t, @c, @item, @kind, @qty, @p, @s, @sale, @ref, @u, @at)
            """, new
            {
                id = Guid.CreateVersion7(),
                t = db.Tenant,
                c = db.Campus,
                item = itemId,
                kind,
                qty,
                p = unitPrice,
                s = studentId,
                sale = saleId,
                @ref = reference is { Length: > 80 } r ? r[..80] : reference,
                u = db.UserId,
                at = Clock.UtcNow.UtcDateTime,
            });
        // The new count is the locked read plus qty, written after the history row. Both are in
        // the caller's transaction, so a failure later in that transaction undoes both together.
        await db.ExecuteAsync("UPDATE store_items SET on_hand = @n, updated_at = now() WHERE id = @id", new { n = item.on_hand + qty, id = itemId });
        return item;
    }

    /// <summary>
    /// Stock received. A cost also refreshes what the item is worth — the
    /// cost is what the store report values stock at — and a settlement
    /// account of cash or bank puts the purchase into the books as the
    /// expense it is.
    /// </summary>
    public async Task ReceiveAsync(Guid itemId, int qty, string? unitCost = null,
        string? reference = null, string? paidFrom = null, string? supplier = null)
    {
        await Require();
        // Quantities must be between 1 and 100,000. Stock can only go down through sales or
        // adjustments.
        if (qty <= 0 || qty > 100_000)
            throw new DomainError("invalid", "Enter how many came in.");
        await db.InTransactionAsync(async () =>
        {
            var price = Transport.IsAmount(unitCost) ? Money.Of(unitCost) : (decimal?)null;
            // Receiving without a cost records the move at 0 and leaves the item's cost_price
            // unchanged.
            var item = await MoveAsync(itemId, "received", qty, price ?? 0, reference: reference);
            // cost_price is overwritten with the latest cost, not averaged. Stock value in the
            // summary uses whatever was paid last.
            if (price != null)
                await db.ExecuteAsync("UPDATE store_items SET cost_price = @p WHERE id = @id", new { p = price, id = itemId });
            if (paidFrom is "cash" or "bank")
            {
                // Booking the purchase needs a positive cost. Throwing here also undoes the stock
                // just received, so stock and books stay in step.
                if (price == null || !Money.IsPositive(price.Value))
                    throw new DomainError("invalid",
                        "Give the cost of each to record the purchase in the accounts.");
                // This permission is checked only when money is booked, on top of store.manage.
                await new Authorizer(db).RequireAsync("accounts.record");
                // The books need an expense head for stock bought in; one
                // named "School store purchases", made on first use.
                var head = await db.ScalarAsync<Guid?>(
                    """
                    SELECT id FROM account_heads
                    WHERE campus_id = @c AND kind = 'expense' AND name = 'School store purchases' LIMIT 1
                    """, new { c = db.Campus })
                    ?? await CreateHead();
                // The expense amount is the rounded cost times the quantity: 4 at 2.25 books 9.00.
                // A blank supplier is recorded as "Supplier".
                await new Books(db).RecordAsync("expense", new Books.VoucherInput(head, paidFrom,
                    SchoolDates.Ymd(Clock.Today()), Money.Text(Money.Round(price.Value * qty)),
                    string.IsNullOrWhiteSpace(supplier) ? "Supplier" : supplier.Trim(),
                    reference, $"Store: {qty} x {item.name}"));
            }
        });

        async Task<Guid> CreateHead()
        {
            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                """
                INSERT INTO account_heads (id, tenant_id, campus_id, name, kind, sort, created_at, updated_at)
                VALUES (@id, @t, @c, 'School store purchases', 'expense', 50, now(), now())
                """, new { id, t = db.Tenant, c = db.Campus });
            return id;
        }
    }

    /// <summary>Damaged, lost or recounted stock — a signed change with the reason kept.</summary>
    public async Task AdjustAsync(Guid itemId, int qty, string reason)
    {
        await Require();
        // An adjustment must change the count and give a non-blank reason. The trimmed reason is
        // kept as the move's reference.
        if (qty == 0 || (reason ?? "").Trim() == "")
            throw new DomainError("invalid", "Give the change in count and the reason.");
        // Adjustments carry no price, so they never add to any money figure.
        await db.InTransactionAsync(() => MoveAsync(itemId, "adjusted", qty, 0, reference: reason.Trim()));
    }

    /// <summary>
    /// A bill for one student. Every line is checked and held up front: if
    /// anything is unknown or short, nothing is sold and no count moves.
    /// </summary>
    public async Task<Sold> SellAsync(Guid studentId, IReadOnlyDictionary<Guid, int> lines)
    {
        await Require();
        // Lines with a count of zero or less are dropped rather than rejected. The rest are
        // ordered by item id so every sale locks item rows in the same order. Two tills selling
        // overlapping baskets then queue on the first shared item instead of each holding a lock
        // the other needs.
        var wanted = lines.Where(l => l.Value > 0).OrderBy(l => l.Key.ToString(), StringComparer.Ordinal).ToList();
        if (wanted.Count == 0)
            throw new DomainError("invalid", "Choose what the student is taking.");
        var student = await db.FirstOrDefaultAsync<(Guid Id, string Name)?>(
            "SELECT id, full_name FROM students WHERE campus_id = @c AND id = @id AND status = 'active'",
            new { c = db.Campus, id = studentId })
            ?? throw new DomainError("not_found", "Student not found.", 404);
        var head = await db.ScalarAsync<Guid?>(
            "SELECT id FROM fee_heads WHERE code = 'STORE' LIMIT 1") ??
            throw new DomainError("setup", "The fee head STORE is missing — add it in Fees & banks.");

        return await db.InTransactionAsync(async () =>
        {
            var saleId = Guid.CreateVersion7();
            decimal total = 0;
            var desc = new List<string>();
            foreach (var (itemId, qty) in wanted)
            {
                // Each line is moved inside the transaction, so a missing or short item part way
                // through the basket rolls back the lines already taken.
                var item = await MoveAsync(itemId, "sold", -qty, null, studentId, saleId);
                // Each line is rounded before it is added to the total. At 12.50 × 3 the line adds
                // 37.50, and the charge equals the sum of the rounded lines.
                total += Money.Round(Money.Of(item.sale_price) * qty);
                desc.Add((qty > 1 ? $"{qty} × " : "") + item.name);
            }
            // A basket whose items are all priced at 0 is refused. The throw undoes the stock
            // already moved in this transaction.
            if (!Money.IsPositive(total)) throw new DomainError("invalid", "These items have no price; nothing to charge.", 422);
            // The student may have no active enrollment, in which case year is null and the charge
            // is made without one.
            var year = await db.ScalarAsync<Guid?>(
                "SELECT session_id FROM enrollments WHERE student_id = @s AND status = 'active' LIMIT 1", new { s = student.Id });
            // The charge reference "store:" plus the sale id ties the bill line to the store_moves
            // rows that share that sale_id.
            var chargeId = await new FeeCharges(db).CreateAsync(student.Id, head, Clock.Today(), total, "store",
                "store:" + saleId, string.Join(", ", desc), null, year);
            await new Audit(db).RecordAsync("store.sold", "student", student.Id, null, new { sale_id = saleId, total = Money.Text(total), lines = desc });
            return new Sold(saleId, total, chargeId);
        });
    }

    /// <summary>
    /// The same bill, found by a student's admission number.
    /// </summary>
    public async Task<(Sold sale, string studentName)> SellByAdmissionNoAsync(string? admissionNo,
        IReadOnlyDictionary<Guid, int> lines)
    {
        await Require();
        // Admission numbers are trimmed and uppercased before lookup. Unlike SellAsync's own
        // check, this lookup does not test the student's status.
        var no = (admissionNo ?? "").Trim().ToUpperInvariant();
        var student = await db.FirstOrDefaultAsync<(Guid Id, string Name)?>(
            "SELECT id, full_name FROM students WHERE campus_id = @c AND admission_no = @code LIMIT 1",
            new { c = db.Campus, code = no })
            ?? throw DomainError.Of("not_found", "No student with admission number :code.", 404, ("code", no));
        return (await SellAsync(student.Id, lines), student.Name);
    }

    public async Task<IReadOnlyList<MoveRow>> MovesAsync(Guid? itemId = null, int limit = 60)
        => (await MovesAsync(itemId, null, new PageRequest(1, Math.Clamp(limit, 1, 100)))).Items;

    public async Task<Paged<MoveRow>> MovesAsync(Guid? itemId, string? term, PageRequest request)
    {
        await Require();
        var search = ListSearch.Parse(term);
        var parameters = new DynamicParameters(new { c = db.Campus, item = itemId });
        var where = "m.campus_id = @c AND (@item::uuid IS NULL OR m.item_id = @item) AND " +
            search.Sql(parameters, ["i.name", "s.full_name", "s.full_name_ur", "m.reference"], ["i.code", "s.admission_no"]);
        return await Paging.KeysetAsync<MoveRow>(db, MoveSelect,
            "FROM store_moves m JOIN store_items i ON i.id = m.item_id " +
            "LEFT JOIN students s ON s.id = m.student_id LEFT JOIN users u ON u.id = m.created_by " +
            "WHERE " + where,
            "m.created_at", "m.id", parameters, request,
            key: m => (new DateTimeOffset(DateTime.SpecifyKind(m.created_at, DateTimeKind.Utc)), m.id));
    }

    private const string MoveSelect =
        """
        m.id, m.item_id, m.kind, m.qty, m.unit_price, m.student_id, m.sale_id, m.reference, m.created_at, i.name, i.code, i.unit, i.sale_price,
        s.full_name AS student, s.admission_no, u.name AS "by"
        """;

    /// <summary>
    /// What the counter needs at a glance: what the stock is worth at cost,
    /// what it realises, what this month's student sales put on bills, and
    /// what is low. The counts are over active items.
    /// </summary>
    public async Task<Summary> SummaryAsync()
    {
        await Require();
        var c = db.Campus;
        var today = Clock.Today();
        return new Summary(
            Money.Of(await db.ScalarAsync<decimal>(
                "SELECT coalesce(sum(on_hand * cost_price), 0) FROM store_items WHERE campus_id = @c", new { c })),
            Money.Of(await db.ScalarAsync<decimal>(
                "SELECT coalesce(sum(on_hand * sale_price), 0) FROM store_items WHERE campus_id = @c", new { c })),
            Money.Of(await db.ScalarAsync<decimal>(
                """
                SELECT coalesce(sum(amount), 0) FROM fee_charges
                WHERE campus_id = @c AND source = 'store' AND status = 'active' AND due_on >= @m::date
                """, new { c, m = SchoolDates.P(new DateOnly(today.Year, today.Month, 1)) })),
            await db.ScalarAsync<long>(
                "SELECT count(*) FROM store_items WHERE campus_id = @c AND is_active AND on_hand <= reorder_level", new { c }),
            await db.ScalarAsync<long>(
                "SELECT count(*) FROM store_items WHERE campus_id = @c AND is_active", new { c }));
    }
}
