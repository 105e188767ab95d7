using System.Data;
using System.Globalization;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;

namespace DraraRix.Core.Accounts;

/// <summary>
/// The books: every rupee that leaves or reaches the cash box or the bank outside the fee counter
/// is a numbered voucher, posted as a double entry (its debits equal its credits). The cash and
/// bank books add the counter's fee receipts, one line a day, to those vouchers; the income &amp;
/// expenditure statement sets fees and other income against the expenses. A voided voucher keeps
/// its row and its number, and no longer counts.
/// </summary>
public sealed class Books(CampusSession db)
{
    static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>The voucher kinds a person records, with their labels.</summary>
    public static readonly IReadOnlyDictionary<string, string> Kinds = new Dictionary<string, string>
    {
        ["expense"] = "Expense",
        ["income"] = "Other income",
        ["deposit"] = "Cash deposited in bank",
        ["withdrawal"] = "Cash drawn from bank",
        ["opening"] = "Opening balance",
    };

    /// <summary>The heads the system posts to by itself: key → the voucher kind and the head's name.
    /// Each is made on a campus the first time it is used.</summary>
    static readonly Dictionary<string, (string kind, string name, int sort)> SystemHeads = new()
    {
        ["salaries"] = ("expense", "Salaries", 1),
        ["salary_tax"] = ("expense", "Income tax on salaries (FBR)", 2),
        ["pf_loan"] = ("expense", "Provident fund loans", 3),
        ["pf_payout"] = ("expense", "Provident fund payouts", 4),
        ["fixed_assets"] = ("expense", "Fixed assets bought", 5),
        ["asset_sale"] = ("income", "Fixed assets sold", 5),
    };

    /// <param name="Method">"cash" or "bank"; for an opening balance, the book it opens.</param>
    /// <param name="EntryDate">yyyy-MM-dd.</param>
    public sealed record VoucherInput(Guid? HeadId, string? Method, string? EntryDate, string? Amount,
        string? Party = null, string? Reference = null, string? Note = null);

    public sealed class Voucher
    {
        public Guid id { get; set; }
        public Guid? head_id { get; set; }
        public Guid? payroll_run_id { get; set; }
        public string voucher_no { get; set; } = "";
        public string kind { get; set; } = "";
        public string method { get; set; } = "";
        public DateOnly entry_date { get; set; }
        public decimal amount { get; set; }
        public string? party { get; set; }
        public string? reference { get; set; }
        public string? note { get; set; }
        /// <summary>The attached bill's file name, when there is one.</summary>
        public string? attachment { get; set; }
        public bool has_attachment => attachment is not null;
        public string status { get; set; } = "posted";
        public DateTime created_at { get; set; }
        public DateTime? voided_at { get; set; }
        public string? void_reason { get; set; }
        public string? head { get; set; }
        public string? by_name { get; set; }
        public string? voided_by_name { get; set; }
    }

    public sealed record Bill(byte[] content, string content_type, string file_name);

    public sealed class Head
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public string kind { get; set; } = "";
        public string? system_key { get; set; }
        public bool is_active { get; set; }
        public int sort { get; set; }
    }

    public sealed record HeadLists(IReadOnlyList<Head> expense, IReadOnlyList<Head> income);

    /// <summary>One line of a book: <c>id</c> is the voucher's, null on a day's fee receipts.</summary>
    public sealed record BookLine(DateOnly date, int order, string no, Guid? id, string what, string detail,
        decimal? @in, decimal? @out, decimal balance);

    public sealed record Book(string book, decimal opening, IReadOnlyList<BookLine> lines,
        decimal @in, decimal @out, decimal closing, bool has_opening);

    public sealed record FeeAmount(string name, decimal amount);

    public sealed record HeadAmount(Guid id, string name, decimal amount, int n);

    /// <param name="deposits_held">Refundable deposits taken and not returned up to the last day:
    /// money held, never income.</param>
    public sealed record Statement(IReadOnlyList<FeeAmount> fees, decimal fee_total,
        IReadOnlyList<HeadAmount> other, decimal other_total, decimal income,
        IReadOnlyList<HeadAmount> expenses, decimal expense_total, decimal surplus, decimal deposits_held);

    public sealed record TrendMonth(string month, decimal income, decimal expense, decimal surplus);

    public sealed record CampusRef(Guid id, string name, string code);

    public sealed record ConsolidatedLine(string name, IReadOnlyDictionary<string, decimal> by, decimal total);

    public sealed record ConsolidatedColumn(IReadOnlyDictionary<string, decimal> by, decimal total);

    /// <summary>Every line and total split by campus (keyed by the campus id), with the whole beside it.</summary>
    public sealed record Consolidated(IReadOnlyList<CampusRef> campuses,
        IReadOnlyList<ConsolidatedLine> fees, IReadOnlyList<ConsolidatedLine> other, IReadOnlyList<ConsolidatedLine> expenses,
        ConsolidatedColumn fee_total, ConsolidatedColumn other_total, ConsolidatedColumn income,
        ConsolidatedColumn expense_total, ConsolidatedColumn surplus, ConsolidatedColumn deposits_held);

    private const string VoucherSelect =
        "v.id, v.head_id, v.payroll_run_id, v.voucher_no, v.kind, v.method, v.entry_date, v.amount, v.party, v.reference, v.note,\n" +
        "v.attachment_name AS attachment, v.status, v.created_at, v.voided_at, v.void_reason, h.name AS head, u.name AS by_name, vu.name AS voided_by_name";
    private const string VoucherFrom =
        "FROM vouchers v LEFT JOIN account_heads h ON h.id = v.head_id LEFT JOIN users u ON u.id = v.created_by LEFT JOIN users vu ON vu.id = v.voided_by";

    private Authorizer Auth => new(db);

    // ---------------- recording ----------------

    public Task<Voucher> RecordAsync(string kind, VoucherInput input) => RecordWithBillAsync(kind, input, null, null);

    /// <summary>
    /// A voucher a person writes: an expense or other income under a head, a transfer between the
    /// cash box and the bank, or a book's opening balance (one per book). The bill, a photo or a
    /// PDF up to 5 MB, is kept with it.
    /// </summary>
    public async Task<Voucher> RecordWithBillAsync(string kind, VoucherInput input, byte[]? attachment, string? attachmentName)
    {
        await Auth.RequireAsync("accounts.record");
        if (!Kinds.ContainsKey(kind ?? "")) throw new DomainError("invalid", "Unknown voucher type.", 422);
        // A transfer's direction is its kind; the method is kept as the cash side.
        var method = kind is "deposit" or "withdrawal" ? "cash" : input.Method;
        if (method is not ("cash" or "bank")) throw new DomainError("invalid", "Choose cash or bank.", 422);
        var on = SchoolDates.TryParse(input.EntryDate) ?? throw new DomainError("invalid", "Enter a valid date.", 422);
        if (on > Clock.Today()) throw new DomainError("future", "The date cannot be in the future.", 422);
        var amount = AmountOf(input.Amount);

        Bill? bill = null;
        if (attachment is { Length: > 0 })
        {
            var type = BillType(attachment);
            if (type is null || attachment.Length > 5 * 1024 * 1024)
                throw new DomainError("invalid", "Attach a photo or PDF of the bill, up to 5 MB.", 422);
            var name = Path.GetFileName(attachmentName ?? "").Trim();
            bill = new Bill(attachment, type, Cut(name == "" ? "bill" + (type == "application/pdf" ? ".pdf" : ".jpg") : name, 120)!);
        }

        return await db.InTransactionAsync(async () =>
        {
            Guid? head = null;
            if (kind is "expense" or "income")
            {
                var h = await db.FirstOrDefaultAsync<Head>(
                    "SELECT id, name, kind, system_key, is_active, sort FROM account_heads WHERE campus_id = @c AND id = @id",
                    new { c = db.Campus, id = input.HeadId });
                // The system's own heads are posted to by payroll, the fund and the asset register only.
                if (h is null || h.kind != kind || !h.is_active || h.system_key is not null)
                    throw new DomainError("invalid", "Choose the head this is filed under.", 422);
                head = h.id;
            }
            if (kind == "opening" && await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM vouchers WHERE campus_id = @c AND kind = 'opening' AND method = @m AND status = 'posted')",
                    new { c = db.Campus, m = method }))
                throw new DomainError("duplicate", "This book already has an opening balance. Void it first to enter another.", 422);

            var id = await PostAsync(db.Campus, kind!, method!, on, amount, head, Cut(input.Party, 120), Cut(input.Reference, 60),
                Cut(input.Note, 500), null, null, bill);
            await new Audit(db).RecordAsync("voucher.recorded", "voucher", id, null,
                new { kind, method, amount = Money.Text(amount), on = SchoolDates.Ymd(on), bill = bill is not null });
            return (await LoadAsync(id))!;
        });
    }

    /// <summary>
    /// A voucher posted by another job (the tax deposit, a fund loan or payout, an asset bought or
    /// sold) under the system head its kind names, inside the caller's transaction. The caller has
    /// checked the person's rights. Returns the voucher's id.
    /// </summary>
    public async Task<Guid> PostSystemAsync(string kind, string method, DateOnly on, decimal amount,
        string party, string narration, string? reference = null)
    {
        if (!SystemHeads.TryGetValue(kind, out var sys)) throw new ArgumentException("Not a system head: " + kind, nameof(kind));
        if (method is not ("cash" or "bank")) throw new DomainError("invalid", "Choose cash or bank.", 422);
        return await db.InTransactionAsync(async () =>
        {
            var head = await SystemHeadAsync(db.Campus, kind);
            return await PostAsync(db.Campus, sys.kind, method, on, AmountOf(amount), head, Cut(party, 120),
                Cut(reference, 60), Cut(narration, 500), kind, null, null);
        });
    }

    /// <summary>
    /// A paid payroll month in the books: the net pay of those paid into a bank account as one
    /// bank voucher, the rest as one cash voucher, under the Salaries head.
    /// </summary>
    public async Task PostSalariesAsync(Guid runId, Guid campusId, DateOnly month, DateOnly paidOn)
    {
        await db.InTransactionAsync(async () =>
        {
            var groups = await db.QueryAsync<(string method, decimal amount, int n)>(
                """
                SELECT CASE WHEN coalesce(s.account_no, '') <> '' THEN 'bank' ELSE 'cash' END AS method, sum(p.net) AS amount, count(*)::int AS n
                FROM payslips p JOIN staff s ON s.id = p.staff_id
                WHERE p.run_id = @r AND p.net > 0 GROUP BY 1 ORDER BY 1
                """, new { r = runId });
            var label = month.ToString("MMMM yyyy", En);
            foreach (var g in groups)
            {
                if (!Money.IsPositive(Money.Of(g.amount))) continue;
                var head = await SystemHeadAsync(campusId, "salaries");
                await PostAsync(campusId, "expense", g.method, paidOn, Money.Of(g.amount), head,
                    g.n == 1 ? "1 staff member" : g.n.ToString(En) + " staff", null,
                    "Salaries · " + label + (g.method == "bank" ? " · paid into bank accounts" : " · paid in cash"),
                    "salaries", runId, null);
            }
        });
    }

    /// <summary>
    /// Voids a voucher that another job posted, when that job is undone. The row stays, struck
    /// through; voiding it twice changes nothing.
    /// </summary>
    public async Task VoidSystemAsync(Guid id, string why)
    {
        await db.InTransactionAsync(async () =>
        {
            var status = await db.ScalarAsync<string?>(
                "SELECT status FROM vouchers WHERE campus_id = @c AND id = @id FOR UPDATE", new { c = db.Campus, id });
            if (status is null) throw DomainError.NotFound("Voucher not found.");
            if (status == "voided") return;
            await MarkVoidAsync(id, why);
        });
    }

    /// <summary>
    /// Voids a voucher a person recorded. It stays on record, struck through, and no longer counts;
    /// vouchers that payroll, the fund or the asset register posted are undone there.
    /// </summary>
    public async Task VoidAsync(Guid id, string? reason)
    {
        await Auth.RequireAsync("accounts.approve");
        var why = (reason ?? "").Trim();
        if (why.Length < 4) throw new DomainError("invalid", "Give the reason for voiding.", 422);
        await db.InTransactionAsync(async () =>
        {
            var v = await db.FirstOrDefaultAsync<(string status, string? system_key)?>(
                "SELECT status, system_key FROM vouchers WHERE campus_id = @c AND id = @id FOR UPDATE", new { c = db.Campus, id });
            if (v is not { } row) throw DomainError.NotFound("Voucher not found.");
            if (row.status == "voided") throw new DomainError("already_void", "This voucher is already void.", 422);
            if (row.system_key is not null)
                throw new DomainError("system_voucher",
                    "This voucher was posted by payroll, the provident fund or the asset register; cancel it there.", 422);
            await MarkVoidAsync(id, why);
        });
    }

    private async Task MarkVoidAsync(Guid id, string why)
    {
        await db.ExecuteAsync(
            "UPDATE vouchers SET status = 'voided', voided_at = now(), voided_by = @u, void_reason = @r, updated_at = now() WHERE id = @id",
            new { u = db.UserId, r = Cut(why, 200), id });
        await new Audit(db).RecordAsync("voucher.voided", "voucher", id, why);
    }

    /// <summary>
    /// Numbers the voucher from the campus's voucher series and writes it with its double entry,
    /// which must balance.
    /// </summary>
    private async Task<Guid> PostAsync(Guid campus, string kind, string method, DateOnly on, decimal amount, Guid? head,
        string? party, string? reference, string? note, string? systemKey, Guid? runId, Bill? bill)
    {
        (string account, Guid? head, decimal debit, decimal credit)[] lines = kind switch
        {
            "expense" => [("head", head, amount, 0m), (method, null, 0m, amount)],
            "income" => [(method, null, amount, 0m), ("head", head, 0m, amount)],
            "deposit" => [("bank", null, amount, 0m), ("cash", null, 0m, amount)],
            "withdrawal" => [("cash", null, amount, 0m), ("bank", null, 0m, amount)],
            "opening" => [(method, null, amount, 0m), ("capital", null, 0m, amount)],
            _ => throw new DomainError("invalid", "Unknown voucher type.", 422),
        };
        if (!Money.IsPositive(amount) || lines.Sum(l => l.debit) != lines.Sum(l => l.credit))
            throw new DomainError("unbalanced", "A voucher's debits and credits must agree, and be above zero.", 422);

        var id = Guid.CreateVersion7();
        var no = await new NumberSeries(db).NextAsync("voucher");
        await db.ExecuteAsync(
            """
            INSERT INTO vouchers (id, tenant_id, campus_id, voucher_no, kind, head_id, method, entry_date, amount, party, reference, note,
                                  system_key, payroll_run_id, attachment, attachment_name, attachment_type, created_by, created_at, updated_at)
            VALUES (@id, @t, @c, @no, @k, @h, @m, @on::date, @a, @p, @ref, @n, @sys, @run, @att, @attName, @attType, @u, now(), now())
            """,
            new
            {
                id, t = db.Tenant, c = campus, no, k = kind, h = head, m = method, on = SchoolDates.P(on), a = amount,
                p = party, @ref = reference, n = note, sys = systemKey, run = runId,
                att = bill?.content, attName = bill?.file_name, attType = bill?.content_type, u = db.UserId,
            });
        foreach (var l in lines)
            await db.ExecuteAsync(
                "INSERT INTO voucher_lines (id, tenant_id, voucher_id, account, head_id, debit, credit) VALUES (@id, @t, @v, @acc, @h, @d, @cr)",
                new { id = Guid.CreateVersion7(), t = db.Tenant, v = id, acc = l.account, h = l.head, d = l.debit, cr = l.credit });
        return id;
    }

    private async Task<Guid> SystemHeadAsync(Guid campus, string key)
    {
        var (kind, name, sort) = SystemHeads[key];
        await db.ExecuteAsync(
            """
            INSERT INTO account_heads (id, tenant_id, campus_id, name, kind, system_key, is_active, sort, created_at, updated_at)
            VALUES (@id, @t, @c, @n, @k, @key, true, @s, now(), now()) ON CONFLICT (campus_id, system_key) DO NOTHING
            """, new { id = Guid.CreateVersion7(), t = db.Tenant, c = campus, n = name, k = kind, key, s = sort });
        return await db.ScalarAsync<Guid>(
            "SELECT id FROM account_heads WHERE campus_id = @c AND system_key = @key", new { c = campus, key });
    }

    // ---------------- reading ----------------

    public async Task<Voucher> VoucherAsync(Guid id)
    {
        await Auth.RequireAsync("accounts.view");
        return await LoadAsync(id) ?? throw DomainError.NotFound("Voucher not found.");
    }

    private Task<Voucher?> LoadAsync(Guid id) => db.FirstOrDefaultAsync<Voucher>(
        $"SELECT {VoucherSelect} {VoucherFrom} WHERE v.campus_id = @c AND v.id = @id", new { c = db.Campus, id });

    /// <summary>The vouchers dated in the window, newest first, of one kind or one head when asked.</summary>
    public async Task<Paged<Voucher>> VouchersAsync(DateOnly from, DateOnly to, string? kind, Guid? head, string? q, PageRequest request)
    {
        await Auth.RequireAsync("accounts.view");
        var p = new DynamicParameters(new { c = db.Campus, f = SchoolDates.P(from), to = SchoolDates.P(to), k = kind, h = head });
        var search = ListSearch.Parse(q).Sql(p, ["v.party", "v.note", "v.reference", "h.name"], ["v.voucher_no"]);
        return await Paging.OffsetAsync<Voucher>(db, VoucherSelect,
            VoucherFrom + " WHERE v.campus_id = @c AND v.entry_date BETWEEN @f::date AND @to::date" +
            " AND (@k::text IS NULL OR v.kind = @k) AND (@h::uuid IS NULL OR v.head_id = @h) AND " + search,
            "v.entry_date DESC, v.created_at DESC", p, request);
    }

    public async Task<Bill?> AttachmentAsync(Guid id)
    {
        await Auth.RequireAsync("accounts.view");
        var b = await db.FirstOrDefaultAsync<(byte[]? content, string? content_type, string? file_name)>(
            "SELECT attachment AS content, attachment_type AS content_type, attachment_name AS file_name FROM vouchers WHERE campus_id = @c AND id = @id",
            new { c = db.Campus, id });
        return b.content is null ? null : new Bill(b.content, b.content_type ?? "application/octet-stream", b.file_name ?? "bill");
    }

    /// <summary>
    /// The cash or the bank book over the days: the balance brought in, each voucher and each day's
    /// fee receipts (cash at the counter in the cash book, every other method in the bank book) with
    /// the running balance, and the closing balance.
    /// </summary>
    public async Task<Book> BookAsync(string book, DateOnly from, DateOnly to)
    {
        await Auth.RequireAsync("accounts.view");
        if (book is not ("cash" or "bank")) throw new DomainError("invalid", "Choose the cash book or the bank book.", 422);
        var opening = await OpeningAsync(book, from);
        var args = new { c = db.Campus, b = book, f = SchoolDates.P(from), to = SchoolDates.P(to) };

        var fees = await db.QueryAsync<(DateOnly day, decimal received, decimal returned, int receipts, int returns)>(
            """
            SELECT p.posting_date AS day,
                   coalesce(sum(p.amount) FILTER (WHERE p.kind = 'payment'), 0) AS received,
                   coalesce(sum(p.amount) FILTER (WHERE p.kind <> 'payment'), 0) AS returned,
                   (count(*) FILTER (WHERE p.kind = 'payment'))::int AS receipts,
                   (count(*) FILTER (WHERE p.kind <> 'payment'))::int AS returns
            FROM payments p
            WHERE p.campus_id = @c AND p.posting_date BETWEEN @f::date AND @to::date AND (p.method = 'cash') = (@b = 'cash')
            GROUP BY p.posting_date
            """, args);
        var vouchers = await db.QueryAsync<BookRow>(
            """
            SELECT v.entry_date AS day, v.created_at AS at, v.voucher_no AS no, v.id, v.kind, h.name AS head, v.party, v.note, l.debit, l.credit
            FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id LEFT JOIN account_heads h ON h.id = v.head_id
            WHERE v.campus_id = @c AND v.status = 'posted' AND l.account = @b AND v.entry_date BETWEEN @f::date AND @to::date
            """, args);

        var rows = fees.Select(f => (day: f.day, rank: 1, at: DateTime.MinValue, no: "", id: (Guid?)null,
                what: "Fee receipts",
                detail: Count(f.receipts, "receipt") + (f.returns > 0 ? " · " + Count(f.returns, "refund") : ""),
                @in: Money.IsPositive(f.received) ? (decimal?)Money.Of(f.received) : null,
                @out: Money.IsPositive(f.returned) ? (decimal?)Money.Of(f.returned) : null))
            .Concat(vouchers.Select(v => (v.day, rank: v.kind == "opening" ? 0 : 2, v.at, v.no, id: (Guid?)v.id,
                what: v.head ?? Kinds.GetValueOrDefault(v.kind, v.kind),
                detail: string.Join(" · ", new[] { v.party, v.note }.Where(s => !string.IsNullOrWhiteSpace(s))),
                @in: Money.IsPositive(v.debit) ? (decimal?)Money.Of(v.debit) : null,
                @out: Money.IsPositive(v.credit) ? (decimal?)Money.Of(v.credit) : null)))
            .OrderBy(r => r.day).ThenBy(r => r.rank).ThenBy(r => r.at).ThenBy(r => r.no, StringComparer.Ordinal);

        var lines = new List<BookLine>();
        decimal balance = opening, totalIn = 0, totalOut = 0;
        foreach (var r in rows)
        {
            balance += (r.@in ?? 0) - (r.@out ?? 0);
            totalIn += r.@in ?? 0;
            totalOut += r.@out ?? 0;
            lines.Add(new BookLine(r.day, lines.Count + 1, r.no, r.id, r.what, r.detail, r.@in, r.@out, balance));
        }
        var hasOpening = await db.ScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM vouchers WHERE campus_id = @c AND kind = 'opening' AND method = @b AND status = 'posted')", args);
        return new Book(book, opening, lines, totalIn, totalOut, balance, hasOpening);
    }

    private sealed class BookRow
    {
        public DateOnly day { get; set; }
        public DateTime at { get; set; }
        public string no { get; set; } = "";
        public Guid id { get; set; }
        public string kind { get; set; } = "";
        public string? head { get; set; }
        public string? party { get; set; }
        public string? note { get; set; }
        public decimal debit { get; set; }
        public decimal credit { get; set; }
    }

    /// <summary>A book's lines narrowed by the search and cut to the asked page.</summary>
    public static Paged<BookLine> PageLines(Book page, string? q, PageRequest request)
    {
        var search = ListSearch.Parse(q);
        return Paging.Slice(page.lines.Where(l => search.Matches([l.what, l.detail], [l.no])), request);
    }

    /// <summary>What the book holds at the start of the day: everything dated before it.</summary>
    public async Task<decimal> BalanceAsync(string book, DateOnly on)
    {
        await Auth.RequireAsync("accounts.view");
        return await OpeningAsync(book, on);
    }

    private async Task<decimal> OpeningAsync(string book, DateOnly on) => Money.Of(await db.ScalarAsync<decimal>(
        """
        SELECT (SELECT coalesce(sum(l.debit - l.credit), 0) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id
                WHERE v.campus_id = @c AND v.status = 'posted' AND l.account = @b AND v.entry_date < @on::date)
             + (SELECT coalesce(sum(CASE WHEN p.kind = 'payment' THEN p.amount ELSE -p.amount END), 0) FROM payments p
                WHERE p.campus_id = @c AND p.posting_date < @on::date AND (p.method = 'cash') = (@b = 'cash'))
        """, new { c = db.Campus, b = book, on = SchoolDates.P(on) }));

    // ---------------- the statement ----------------

    public async Task<Statement> StatementAsync(DateOnly from, DateOnly to)
    {
        await Auth.RequireAsync("accounts.view");
        return await StatementOfAsync(db.Campus, from, to);
    }

    private async Task<Statement> StatementOfAsync(Guid campus, DateOnly from, DateOnly to)
    {
        var args = new { c = campus, f = SchoolDates.P(from), to = SchoolDates.P(to) };
        // Fees by the head each allocation was made to, refunds and reversals netted (their lines are negative).
        var fees = (await db.QueryAsync<(string name, decimal amount)>(
            """
            SELECT coalesce(fh.name, 'Advance (not yet applied)') AS name, sum(pa.amount) AS amount
            FROM payment_allocations pa JOIN payments p ON p.id = pa.payment_id LEFT JOIN fee_heads fh ON fh.id = pa.fee_head_id
            WHERE p.campus_id = @c AND p.posting_date BETWEEN @f::date AND @to::date AND coalesce(fh.kind, '') <> 'refundable_deposit'
            GROUP BY fh.id, fh.name, fh.sort_order ORDER BY fh.sort_order NULLS LAST, fh.name
            """, args))
            .Where(f => f.amount != 0).Select(f => new FeeAmount(f.name, Money.Of(f.amount))).ToList();
        var deposits = Money.Of(await db.ScalarAsync<decimal>(
            """
            SELECT coalesce(sum(pa.amount), 0) FROM payment_allocations pa JOIN payments p ON p.id = pa.payment_id
            JOIN fee_heads fh ON fh.id = pa.fee_head_id
            WHERE p.campus_id = @c AND p.posting_date <= @to::date AND fh.kind = 'refundable_deposit'
            """, args));
        var heads = (await db.QueryAsync<(Guid id, string name, string kind, decimal amount, int n)>(
            """
            SELECT h.id, h.name, h.kind, sum(l.debit - l.credit) AS amount, count(DISTINCT v.id)::int AS n
            FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id JOIN account_heads h ON h.id = l.head_id
            WHERE v.campus_id = @c AND v.status = 'posted' AND l.account = 'head' AND v.entry_date BETWEEN @f::date AND @to::date
            GROUP BY h.id, h.name, h.kind, h.sort ORDER BY h.sort, h.name
            """, args)).ToList();
        var other = heads.Where(h => h.kind == "income").Select(h => new HeadAmount(h.id, h.name, Money.Of(-h.amount), h.n)).ToList();
        var expenses = heads.Where(h => h.kind == "expense").Select(h => new HeadAmount(h.id, h.name, Money.Of(h.amount), h.n)).ToList();
        decimal feeTotal = fees.Sum(f => f.amount), otherTotal = other.Sum(o => o.amount), expenseTotal = expenses.Sum(e => e.amount);
        return new Statement(fees, feeTotal, other, otherTotal, feeTotal + otherTotal,
            expenses, expenseTotal, feeTotal + otherTotal - expenseTotal, deposits);
    }

    /// <summary>Income against expense for the six months up to and including the given one.</summary>
    public async Task<IReadOnlyList<TrendMonth>> TrendAsync(DateOnly month)
    {
        await Auth.RequireAsync("accounts.view");
        var first = new DateOnly(month.Year, month.Month, 1);
        List<TrendMonth> months = [];
        for (int i = 5; i >= 0; i--)
        {
            var m = first.AddMonths(-i);
            var s = await StatementOfAsync(db.Campus, m, m.AddMonths(1).AddDays(-1));
            months.Add(new TrendMonth(m.ToString("yyyy-MM", En), s.income, s.expense_total, s.surplus));
        }
        return months;
    }

    /// <summary>The school's campuses whose accounts this person may see.</summary>
    public async Task<IReadOnlyList<CampusRef>> ViewableCampusesAsync()
    {
        List<CampusRef> seen = [];
        foreach (var c in await db.QueryAsync<(Guid id, string name, string code)>(
                     "SELECT id, name, code FROM campuses WHERE tenant_id = @t ORDER BY name", new { t = db.Tenant }))
            if (await Auth.CanAsync("accounts.view", c.id)) seen.Add(new CampusRef(c.id, c.name, c.code));
        return seen;
    }

    /// <summary>The statement of every campus this person may see, line by line and in total.</summary>
    public async Task<Consolidated> ConsolidatedAsync(DateOnly from, DateOnly to)
    {
        var campuses = await ViewableCampusesAsync();
        if (campuses.Count == 0) throw DomainError.Forbidden("accounts.view");
        var each = new List<(string key, Statement s)>();
        foreach (var c in campuses) each.Add((c.id.ToString(), await StatementOfAsync(c.id, from, to)));

        List<ConsolidatedLine> Lines(Func<Statement, IEnumerable<(string name, decimal amount)>> pick)
        {
            var names = each.SelectMany(e => pick(e.s).Select(l => l.name)).Distinct().ToList();
            return names.Select(n =>
            {
                var by = each.ToDictionary(e => e.key, e => pick(e.s).Where(l => l.name == n).Sum(l => l.amount));
                return new ConsolidatedLine(n, by, by.Values.Sum());
            }).ToList();
        }
        ConsolidatedColumn Column(Func<Statement, decimal> pick)
        {
            var by = each.ToDictionary(e => e.key, e => pick(e.s));
            return new ConsolidatedColumn(by, by.Values.Sum());
        }

        return new Consolidated(campuses,
            Lines(s => s.fees.Select(f => (f.name, f.amount))),
            Lines(s => s.other.Select(o => (o.name, o.amount))),
            Lines(s => s.expenses.Select(e => (e.name, e.amount))),
            Column(s => s.fee_total), Column(s => s.other_total), Column(s => s.income),
            Column(s => s.expense_total), Column(s => s.surplus), Column(s => s.deposits_held));
    }

    // ---------------- heads ----------------

    /// <summary>
    /// The campus's expense and income heads, the system's own among them. With <paramref name="all"/>
    /// false, a head put to rest shows only while something is filed under it.
    /// </summary>
    public async Task<HeadLists> HeadsAsync(bool all)
    {
        await Auth.RequireAsync("accounts.view");
        var heads = (await db.QueryAsync<Head>(
            """
            SELECT h.id, h.name, h.kind, h.system_key, h.is_active, h.sort FROM account_heads h
            WHERE h.campus_id = @c AND (@all OR h.is_active OR EXISTS (SELECT 1 FROM vouchers v WHERE v.head_id = h.id))
            ORDER BY h.sort, h.name
            """, new { c = db.Campus, all })).ToList();
        return new HeadLists(heads.Where(h => h.kind == "expense").ToList(), heads.Where(h => h.kind == "income").ToList());
    }

    /// <summary>Adds a head, or renames one and puts it to rest or back in use. The system's own
    /// heads stay in use. Returns its id.</summary>
    public async Task<Guid> SaveHeadAsync(Guid? id, string? kind, string? name, bool active)
    {
        await Auth.RequireAsync("accounts.approve");
        var n = (name ?? "").Trim();
        if (n == "" || n.Length > 80) throw new DomainError("invalid", "Give the head a name.", 422);
        return await db.InTransactionAsync(async () =>
        {
            var head = id is { } hid
                ? await db.FirstOrDefaultAsync<Head>(
                    "SELECT id, name, kind, system_key, is_active, sort FROM account_heads WHERE campus_id = @c AND id = @id FOR UPDATE",
                    new { c = db.Campus, id = hid }) ?? throw DomainError.NotFound("Head not found.")
                : null;
            var k = head?.kind ?? kind;
            if (k is not ("expense" or "income")) throw new DomainError("invalid", "Choose expense or income.", 422);
            if (await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM account_heads WHERE campus_id = @c AND kind = @k AND lower(name) = lower(@n) AND id IS DISTINCT FROM @id)",
                    new { c = db.Campus, k, n, id }))
                throw DomainError.Of("duplicate", "There is already a head named :name.", ("name", n));

            Guid saved;
            if (head is null)
            {
                saved = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    """
                    INSERT INTO account_heads (id, tenant_id, campus_id, name, kind, is_active, sort, created_at, updated_at)
                    VALUES (@id, @t, @c, @n, @k, true, (SELECT coalesce(max(sort), 0) + 10 FROM account_heads WHERE campus_id = @c), now(), now())
                    """, new { id = saved, t = db.Tenant, c = db.Campus, n, k });
            }
            else
            {
                saved = head.id;
                await db.ExecuteAsync(
                    "UPDATE account_heads SET name = @n, is_active = @a, updated_at = now() WHERE id = @id",
                    new { n, a = active || head.system_key is not null, id = saved });
            }
            await new Audit(db).RecordAsync("account_head.saved", "account_head", saved, null,
                new { kind = k, name = n, active = head is null || active || head.system_key is not null });
            return saved;
        });
    }

    // ---------------- helpers ----------------

    /// <summary>An amount of money above zero: commas allowed, no sign, paise cut to two places.</summary>
    private static decimal AmountOf(string? text)
    {
        var t = (text ?? "").Replace(",", "").Trim();
        return decimal.TryParse(t, NumberStyles.AllowDecimalPoint, En, out var d) ? AmountOf(d) : AmountOf(0m);
    }

    private static decimal AmountOf(decimal value)
    {
        var a = Money.Of(value);
        if (!Money.IsPositive(a) || a > 9_999_999_999m) throw new DomainError("invalid", "Enter an amount above zero.", 422);
        return a;
    }

    /// <summary>The bill's type by its first bytes: a JPEG, PNG or WebP photo, or a PDF.</summary>
    private static string? BillType(byte[] b) =>
        b is [0xFF, 0xD8, 0xFF, ..] ? "image/jpeg"
        : b is [0x89, 0x50, 0x4E, 0x47, ..] ? "image/png"
        : b is [0x25, 0x50, 0x44, 0x46, ..] ? "application/pdf"
        : b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P' ? "image/webp"
        : null;

    private static string Count(int n, string what) => n.ToString(En) + " " + what + (n == 1 ? "" : "s");

    private static string? Cut(string? s, int n)
    {
        var t = (s ?? "").Trim();
        return t == "" ? null : t.Length <= n ? t : t[..n];
    }
}
