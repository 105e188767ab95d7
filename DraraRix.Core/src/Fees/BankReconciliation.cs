using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Students;

namespace DraraRix.Core.Fees;

public sealed partial class BankReconciliation
{
    /// <summary>
    /// 10 MiB, which is the 10240 kilobytes quoted in the error message.
    /// </summary>
    public const int MaxBytes = 10 * 1024 * 1024;

    private readonly CampusSession db;

    public BankReconciliation(CampusSession db) { this.db = db; }

    public async Task<Guid> UploadAsync(string filename, byte[] content, Guid? bankAccountId = null)
    {
        // Only the file name is kept; any directory part sent by the client is dropped.
        var name = Path.GetFileName(filename?.Trim() ?? "");
        if (content is null || content.Length == 0 || name.Length == 0)
            throw new DomainError("validation_failed", "The statement field is required.", 422);
        if (content.Length > MaxBytes)
            throw new DomainError("validation_failed", "The statement field must not be greater than 10240 kilobytes.", 422);

        await new Authorizer(db).RequireAsync("challans.confirm");
        if (bankAccountId is { } acct && !await db.ScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM bank_accounts WHERE id = @id AND campus_id = @c)", new { id = acct, c = db.Campus }))
            throw DomainError.NotFound("That bank account was not found.");

        // The hash covers the raw bytes. A re-export that differs by a single byte, such as a
        // changed timestamp in the header, counts as a new statement, and its lines are caught by
        // the line-key duplicate test instead.
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));

        return await db.InTransactionAsync(async () =>
        {
            // The lock is keyed on campus and file hash and held until the transaction ends, so
            // two uploads of the same file queue up here. The second one then finds the first
            // one's row in the lookup below instead of inserting a parallel statement.
            await db.ExecuteAsync("SELECT pg_advisory_xact_lock(hashtext(@k))", new { k = "bank:" + db.Campus + ":" + sha });

            // Same form uploaded twice lands on the same reconciliation: nothing
            // was done twice, and the first pass of review survives.
            if (await db.ScalarAsync<Guid?>(
                "SELECT id FROM bank_statements WHERE campus_id = @c AND sha256 = @h LIMIT 1", new { c = db.Campus, h = sha })
                is { } again)
                return again;

            var rows = StudentImport.ReadFile(content, name);
            var (headerAt, map) = FindHeader(rows);
            if (map is null)
                throw new DomainError("statement_columns", "Could not find the Date, Narration and Credit (or Amount) columns. Export the statement as CSV or Excel with a header row.", 422);

            return await StoreAsync(rows, headerAt, map, name, sha, bankAccountId);
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    // The duplicate test is deliberately loose — a fresh bank statement re-prints
    // old lines, and those must be recognised rather than asked about again.

    private async Task<Guid> StoreAsync(List<List<string>> rows, int headerAt,
        Dictionary<string, int> map, string filename, string sha, Guid? bankAccountId)
    {
        var id = Guid.CreateVersion7();
        var campus = db.Campus;

        await db.ExecuteAsync(
            @"INSERT INTO bank_statements (id, tenant_id, campus_id, bank_account_id, filename, sha256, created_by, created_at, updated_at)
VALUES (@id, @t, @c, @b, @f, @h, @u, now(), now())",
            new { id, t = db.Tenant, c = campus, b = bankAccountId, f = Limit(filename, 200), h = sha, u = db.UserId ?? Guid.Empty });

        var seen = new HashSet<string>();
        var claimed = new Dictionary<Guid, int>();   // challan → line it was first matched on
        var dates = new List<DateOnly>();

        foreach (var (r, line_no) in rows.Skip(headerAt + 1).Select((r, i) => (r, i)))
        {
            string Col(string k) => map.TryGetValue(k, out var at) && at < r.Count ? (r[at] ?? "").Trim() : "";

            var date = ParseDate(Col("date"));
            var credit = ParseAmount(Col("credit"));
            var debit = ParseAmount(Col("debit"));
            // An Amount column wins when present. Otherwise a positive credit is used, or the
            // debit is negated. For example, a blank credit with a debit of "1,500" gives -1500. A
            // zero credit with a blank debit gives null.
            var amount = map.ContainsKey("amount") ? ParseAmount(Col("amount"))
                : credit is > 0 ? credit
                : debit is { } dv ? 0 - dv
                : null;
            var desc = Col("description");
            var refText = Col("reference");
            // The reference is cut before the key is built, so the key always sees the stored
            // 120-character text.
            if (refText.Length > 120) refText = refText[..120];

            // A row is skipped only when date, amount and description are all empty. A row with
            // just one of them is kept and shown as invalid.
            if (amount is null && date is null && desc == "") continue;     // blank / total line

            var key = LineKey(campus, date, amount, refText, desc);
            if (date is { } d) dates.Add(d);

            // The order of tests matters. A missing date or amount comes first, then withdrawals,
            // then duplicates; only a positive, dated line that is not a duplicate is sent to the
            // matcher. Duplicates include earlier lines of this same file through the set of keys
            // already seen.
            var m = amount is null || date is null
                ? new Match("invalid", null, null, date is null ? "Date not recognised" : "Amount not recognised")
                : amount.Value <= 0 ? new Match("debit", null, null, "Withdrawal — not a fee deposit")
                : seen.Contains(key) || await ConfirmedBeforeAsync(key)
                    ? new Match("duplicate", null, null, "Same deposit already appears in this or an earlier statement")
                    : await MatchAsync(desc + " " + refText, amount.Value, date.Value);

            // The key is recorded even for invalid and debit lines, so a repeat of one of them
            // later in the file is reported as a duplicate.
            seen.Add(key);

            // Two deposits matching one challan is the same money twice. Leave
            // the second on review rather than offering to clear both.
            if (m.status is "matched" or "suggested" && m.challan_id is { } cid)
            {
                // Line numbers count from 1 at the first row after the header, matching the
                // line_no stored below.
                if (claimed.TryGetValue(cid, out var first))
                    m = m with { status = "amount_mismatch", note =
                        $"Another deposit in this statement (line {first}) already matches this challan — check before recording" };
                else
                    claimed[cid] = line_no + 1;
            }

            await db.ExecuteAsync(
                @"INSERT INTO bank_statement_lines (id, tenant_id, statement_id, line_no, txn_date, description, reference, amount, line_key, status, challan_id, expected, note, payment_id, created_at, updated_at)
VALUES (@id, @t, @s, @n, @d::date, @desc, @ref, @a, @k, @st, @ch, @e, @note, NULL, now(), now())",
                new
                {
                    id = Guid.CreateVersion7(), t = db.Tenant, s = id, n = line_no + 1, d = date?.ToDateTime(TimeOnly.MinValue), desc,
                    @ref = refText == "" ? null : refText, a = amount ?? 0m, k = key,
                    st = m.status, ch = m.challan_id, e = m.expected, note = m.note,
                });
        }

        await SummariseAsync(id, dates);
        await new Audit(db).RecordAsync("bank.statement_uploaded", "bank_statement", id, null, new { filename });
        return id;
    }

    /// <summary>Canonical-text hash of one line, campus-scoped, so the same
    /// deposit from a later statement lines up with the first one.</summary>
    public static string LineKey(Guid campus, DateOnly? date, decimal? amount, string reference, string description)
    {
        // Parts are joined with "|" in this exact order, for example
        // "<campus>|2025-03-04|1500.00|trx840000|cash deposit fee ...". The reference is only
        // lowercased, while runs of whitespace in the description collapse to one space. Any
        // change to this text changes every key, so stored keys and the payment keys derived from
        // them would stop matching.
        var raw = string.Join("|", campus, date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            amount is { } a ? Money.Text(a) : "",
            reference.ToLowerInvariant(),
            Spaces().Replace(description, " ").ToLowerInvariant());
        return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw)));
    }

    // ──────────────────────────────────────── confirmation

    /// <summary>Lines still awaiting confirmation; only these are posted.</summary>
    public static readonly string[] Confirmable = { "matched", "suggested", "amount_mismatch" };
    public static readonly string[] NotDeposits = { "debit", "ignored", "duplicate" };

    public sealed record Failure(int Line, string Message);

    /// <summary>Each selected line becomes a payment through the same entry a
    /// typed receipt uses. Re-running is safe: a line already posted carries its
    /// key, and posting returns the original receipt.</summary>
    public sealed record Confirmed(int Count, decimal Amount, IReadOnlyList<Failure> Failed);
    public async Task<Confirmed> ConfirmAsync(Guid statementId, IReadOnlyCollection<Guid> lineIds)
    {
        await new Authorizer(db).RequireAsync("challans.confirm");
        await StatementAsync(statementId);

        var lines = (await db.QueryAsync<LineRow>(
            @"SELECT id, line_no, txn_date, description, reference, amount, line_key, status, challan_id FROM bank_statement_lines
WHERE statement_id = @s AND id = ANY(@ids) AND status = ANY(@ok) AND challan_id IS NOT NULL ORDER BY line_no",
            new { s = statementId, ids = lineIds.ToArray(), ok = Confirmable })).ToList();

        var count = 0;
        var total = 0m;
        var failed = new List<Failure>();
        var service = new ChallanService(db);
        foreach (var l in lines)
        {
            try
            {
                // A line stored without a parseable date cannot be posted; it is marked unmatched
                // with this message.
                if (l.txn_date is not { } when)
                    throw new DomainError("invalid", "Date not recognised", 422);
                // With no reference, the first 60 characters of the narration stand in for one on
                // the receipt.
                var reference = !string.IsNullOrEmpty(l.reference) ? l.reference : Limit(l.description ?? "", 60);
                // The deterministic payment key lets a retry, after a failure part-way through the
                // batch, get the earlier receipt back (Replayed) instead of posting a second
                // payment.
                var posted = await service.ConfirmAsync(l.challan_id!.Value, l.amount, when, reference, PaymentKey(l.line_key));
                await db.ExecuteAsync(
                    "UPDATE bank_statement_lines SET status = 'confirmed', payment_id = @p, note = @n, updated_at = now() WHERE id = @id",
                    new { id = l.id, p = posted.Payment.id, n = $"Receipt {posted.Payment.receipt_no}" + (posted.Replayed ? " (already recorded earlier)" : "") });
                count++;
                total += l.amount;
            }
            catch (DomainError e)
            {
                // A failure marks only its own line and the loop carries on. No transaction wraps
                // the batch, so lines posted before the failure stay posted.
                await db.ExecuteAsync(
                    "UPDATE bank_statement_lines SET status = @st, note = @n, updated_at = now() WHERE id = @id",
                    new { id = l.id, st = e.Code == "challan_already_confirmed" ? "already_paid" : "unmatched", n = e.Message });
                failed.Add(new(l.line_no, e.Message));
            }
        }

        // The summary is rebuilt once after the loop, from whatever statuses the lines ended with.
        await db.InTransactionAsync(async () =>
        {
            await SummariseAsync(statementId);
            // One entry for the whole batch. Each receipt posted above already
            // has its own audit row; this keeps the statement's page honest.
            await new Audit(db).RecordAsync("bank.lines_confirmed", "bank_statement", statementId, null, new { count, amount = Money.Text(total) });
        });

        return new Confirmed(count, total, failed);
    }

    /// <summary>Marks a line as not a fee deposit; a recorded line is left alone.</summary>
    public async Task IgnoreAsync(Guid statementId, Guid lineId)
    {
        await new Authorizer(db).RequireAsync("challans.confirm");
        await StatementAsync(statementId);
        // The name is read once, outside the transaction, only to write into the note.
        var who = db.UserId is { } u ? await db.ScalarAsync<string>("SELECT name FROM users WHERE id = @id", new { id = u }) : null;

        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync(
                @"UPDATE bank_statement_lines SET status = 'ignored', note = @n, updated_at = now()
WHERE statement_id = @s AND id = @id AND status <> 'confirmed'",
                new { s = statementId, id = lineId, n = "Marked not a fee deposit by " + (who ?? "staff") });
            await SummariseAsync(statementId);
        });
    }

    public async Task AssignAsync(Guid statementId, Guid lineId, string challanNo)
    {
        await new Authorizer(db).RequireAsync("challans.confirm");
        await StatementAsync(statementId);

        var l = await db.FirstOrDefaultAsync<LineRow>(
            "SELECT id, line_no, txn_date, amount, line_key, status, challan_id FROM bank_statement_lines WHERE statement_id = @s AND id = @id",
            new { s = statementId, id = lineId })
            ?? throw DomainError.NotFound("Line not found.");
        if (l.status == "confirmed")
            throw new DomainError("line_confirmed", "This deposit is already recorded.", 422);

        var no = (challanNo ?? "").Trim().ToUpperInvariant();
        // Strict matching skips the amount-only guess, so a typed number that hits no challan on
        // this campus is rejected below. A line with no date passes DateOnly.MinValue, so the late
        // fee is never expected.
        var m = await MatchAsync(no, l.amount, l.txn_date ?? DateOnly.MinValue, strict: true);
        // Only "unmatched" is refused. An already-paid or superseded challan is stored with that
        // status for staff to see.
        if (m.status == "unmatched")
            throw DomainError.Of("challan_not_found", "No challan :no on this campus.", ("no", no));

        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync(
                "UPDATE bank_statement_lines SET status = @st, challan_id = @ch, expected = @e, note = @n, updated_at = now() WHERE id = @id",
                new { id = lineId, st = m.status, ch = m.challan_id, e = m.expected, n = m.note });
            await SummariseAsync(statementId);
        });
    }

    // ──────────────────────────────────────── screen

    public sealed class StatementRow
    {
        public Guid id { get; set; }
        public string filename { get; set; } = "";
        public string sha256 { get; set; } = "";
        public Guid? bank_account_id { get; set; }
        public string summary { get; set; } = "{}";
        public DateOnly? period_from { get; set; }
        public DateOnly? period_to { get; set; }
        public Guid created_by { get; set; }
        public DateTime? created_at { get; set; }
        public string? bank_name { get; set; }
        public string? account_no { get; set; }
        public string? by { get; set; }
    }

    public sealed record StatusTotal(int N, decimal Amount);

    /// <param name="List">The statements on record, newest first, one page at a time.</param>
    /// <param name="Summaries">Status totals by statement, for the statements on this page.</param>
    /// <param name="Open">Challans still outstanding on this campus.</param>
    public sealed record Index(IReadOnlyList<BankAccount> Accounts, Paged<StatementRow> List,
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, StatusTotal>> Summaries, OpenChallans Open)
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<StatementRow> Statements => List.Items;
    }
    public sealed record OpenChallans(int N, decimal Amount);
    public async Task<Index> IndexAsync(string? q = null, PageRequest? request = null)
    {
        await new Authorizer(db).RequireAsync("challans.confirm");
        var campus = db.Campus;

        var accounts = (await db.QueryAsync<BankAccount>(
            "SELECT id, bank_name, account_no, is_default FROM bank_accounts WHERE campus_id = @c ORDER BY is_default DESC",
            new { c = campus })).ToList();

        var args = new DynamicParameters(new { c = campus });
        var search = ListSearch.Parse(q).Sql(args,
            new[] { "b.filename", "a.bank_name", "u.name" },
            null,
            new[] { "a.account_no" });

        // Newest first on id too: two statements created in the same millisecond
        // are told apart by the generator's sequence bits rather than left to a
        // coin toss.
        var statements = await Paging.OffsetAsync<StatementRow>(db,
            statementColumns, statementFrom
                + " WHERE b.campus_id = @c AND " + search,
            "b.created_at DESC, b.id DESC", args, request ?? new PageRequest(1, 20, null, null));

        // count(*) comes back as a bigint, hence the long that is narrowed below.
        var open = await db.FirstOrDefaultAsync<(long N, decimal Amount)>(
            "SELECT count(*), coalesce(sum(amount_due), 0) FROM challans WHERE campus_id = @c AND status = 'issued'",
            new { c = campus });

        // Summaries are parsed only for the statements on this page.
        var summaries = statements.Items.ToDictionary(s => s.id, s => SummaryOf(s.summary));

        return new Index(accounts, statements, summaries, new OpenChallans((int)open.N, open.Amount));
    }

    private async Task<StatementRow> StatementAsync(Guid id)
        => await db.FirstOrDefaultAsync<StatementRow>(
            StatementSql + " WHERE b.id = @id AND b.campus_id = @c",
            new { id, c = db.Campus })
           ?? throw DomainError.NotFound("Statement not found.");

    public sealed class ReviewLine
    {
        public Guid id { get; set; }
        public int line_no { get; set; }
        public DateOnly? txn_date { get; set; }
        public string? description { get; set; }
        public string? reference { get; set; }
        public decimal amount { get; set; }
        public string status { get; set; } = "";
        public Guid? challan_id { get; set; }
        public Guid? payment_id { get; set; }
        public decimal? expected { get; set; }
        public string? note { get; set; }
        public string? challan_no { get; set; }
        public DateOnly? due_on { get; set; }
        public Guid? student_id { get; set; }
        public string? full_name { get; set; }
        public string? admission_no { get; set; }
        public string? receipt_no { get; set; }
    }
    public sealed record ReadyLine(Guid id, decimal amount);

    /// <summary>One statement opened fully: its lines, paged like any other
    /// list. Ready is deliberately left unpaged — "record all" takes every
    /// matched line the search finds, not just the ones on the page.</summary>
    public sealed record Review(StatementRow Statement, IReadOnlyDictionary<string, StatusTotal> Summary,
        Paged<ReviewLine> List, IReadOnlyList<ReadyLine> Ready)
    {
        /// <summary>The page of lines, by its older name.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<ReviewLine> Lines => List.Items;
    }
    /// <param name="q">Free text over description, reference, amount and
    /// student, or a challan, admission or receipt number.</param>
    public async Task<Review> ReviewAsync(Guid statementId, string? q = null, string? tab = null,
        PageRequest? request = null)
    {
        await new Authorizer(db).RequireAsync("challans.confirm");
        var st = await StatementAsync(statementId);

        // Outside the review tab the hidden list is empty, so every status is shown.
        var args = new DynamicParameters(new { s = statementId, hidden = tab == "review" ? NotDeposits : Array.Empty<string>() });
        var search = ListSearch.Parse(q).Sql(args,
            text: new[] { "l.description", "l.reference", "l.amount::text", "s.full_name", "s.full_name_ur" },
            exact: new[] { "c.challan_no", "s.admission_no", "p.receipt_no" });

        var from = lineFrom + " WHERE l.statement_id = @s AND NOT (l.status = ANY(@hidden)) AND " + search;
        var lines = await Paging.OffsetAsync<ReviewLine>(db,
            lineColumns, from, "l.line_no, l.id", args, request ?? PageRequest.All);

        // Ready reuses the same filter and search as the page but is not paged, and takes only
        // fully matched lines.
        var ready = (await db.QueryAsync<ReadyLine>(
            @"SELECT l.id, l.amount " + from + @" AND l.status = 'matched' AND l.challan_id IS NOT NULL ORDER BY l.line_no",
            args)).ToList();

        return new Review(st, SummaryOf(st.summary), lines, ready);
    }

    private static readonly System.Collections.Generic.Dictionary<string, string[]> Headers = new()
    {
        ["date"] = new[] { "date", "txn date", "transaction date", "value date", "posting date", "tran date", "booking date" },
        ["description"] = new[] { "description", "narration", "particulars", "details", "remarks", "transaction details", "narrative" },
        ["reference"] = new[] { "reference", "ref", "ref no", "reference no", "instrument", "instrument no", "cheque no", "chq no", "tran id", "transaction id" },
        ["credit"] = new[] { "credit", "credits", "deposit", "deposits", "cr", "credit amount", "amount credited" },
        ["debit"] = new[] { "debit", "debits", "withdrawal", "withdrawals", "dr", "debit amount", "amount debited" },
        ["amount"] = new[] { "amount", "transaction amount" },
    };

    private static (int headerAt, Dictionary<string, int>? map) FindHeader(List<List<string>> rows)
    {
        // Bank exports bury the table under a few lines of account details.
        for (var at = 0; at < Math.Min(15, rows.Count); at++)
        {
            var map = new Dictionary<string, int>();
            for (var c = 0; c < rows[at].Count; c++)
            {
                // Dots, colons, brackets and runs of whitespace become single spaces, so "Txn.
                // Date:" matches "txn date".
                var cell = HeaderNoise().Replace(rows[at][c] ?? "", " ").Trim().ToLowerInvariant();
                // The first matching column wins for each field; a later column with the same name
                // is ignored.
                foreach (var (field, names) in Headers)
                    if (!map.ContainsKey(field) && names.Contains(cell))
                        map[field] = c;
            }

            // A date column and a column the fee can come from. A statement with
            // neither isn't this school's ledger, and a guess there would post
            // some other payment's money against the wrong challan.
            if (map.ContainsKey("date") && (map.ContainsKey("credit") || map.ContainsKey("amount")) &&
                (map.ContainsKey("description") || map.ContainsKey("reference")))
                return (at, map);
        }
        // A null map means no usable header; the row index is then meaningless.
        return (0, null);
    }

    /// <summary>A leading minus, a parenthesised amount or a trailing DR all
    /// mean the money left.</summary>
    public static decimal? ParseAmount(string v)
    {
        v = v.Trim();
        foreach (var junk in new[] { "rs.", "rs", "pkr", "," })
            v = Regex.Replace(v, Regex.Escape(junk), "", RegexOptions.IgnoreCase);
        v = v.Trim();
        if (v is "" or "-") return null;

        // The sign has to be read before non-digits are stripped. "(1,200.00)" and "1200 DR" both
        // give -1200, while "1200" gives +1200.
        var neg = v.StartsWith('-') || (v.StartsWith('(') && v.EndsWith(')')) || Regex.IsMatch(v, @"\bDR$", RegexOptions.IgnoreCase);
        v = Regex.Replace(v, "[^0-9.]", "");
        // After stripping, "1.2.3" or a bare "." is rejected rather than guessed at.
        if (v == "" || !decimal.TryParse(v, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) || v.Count(ch => ch == '.') > 1)
            return null;
        return Money.Of(neg ? 0 - n : n);
    }

    // Excel serial dates first — numeric cells arrive as "45931.375". The range
    // keeps ordinary amounts out (a fee in her column is never that large).
    private static readonly (string Fmt, string Use)[] DateFormats = {
        ("d/m/Y", "dd/MM/yyyy"), ("j/n/Y", "d/M/yyyy"), ("d-m-Y", "dd-MM-yyyy"), ("j-n-Y", "d-M-yyyy"),
        ("d.m.Y", "dd.MM.yyyy"), ("Y-m-d", "yyyy-MM-dd"), ("d-M-Y", "dd-MMM-yyyy"), ("j-M-Y", "d-MMM-yyyy"),
        ("d M Y", "dd MMM yyyy"), ("j M Y", "d MMM yyyy"), ("d/m/y", "dd/MM/yy"), ("d-M-y", "dd-MMM-yy"),
        ("Y/m/d", "yyyy/MM/dd"), ("d/M/Y", "dd/MMM/yyyy"),
    };

    public static DateOnly? ParseDate(string v)
    {
        v = v.Trim();
        if (v == "") return null;

        // Serials between 30,000 and 80,000 are read as Excel day numbers counted from 1899-12-30.
        // Casting to int drops the time part, so "45931.375" becomes day 45931.
        if (decimal.TryParse(v, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var serial)
            && serial is > 30_000 and < 80_000)
            return new DateOnly(1899, 12, 30).AddDays((int)serial);

        // Formats are tried in order and are all day-first, so "03/04/2025" is 3 April. The first
        // format that parses with a year from 1901 to 2099 wins.
        foreach (var (_, fmt) in DateFormats)
        {
            if (DateTime.TryParseExact(v, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                && d.Year is > 1900 and < 2100)
                return DateOnly.FromDateTime(d);
        }
        return null;
    }

    /// <summary>The sequence comes from the table, not this file: a school whose
    /// series is renamed still matches its own numbers straight off a deposit
    /// slip, and two schools on one server don't share a prefix.</summary>
    private async Task<Match> MatchAsync(string text, decimal amount, DateOnly date, bool strict = false)
    {
        var campus = db.Campus;
        var prefix = await db.ScalarAsync<string>(
            "SELECT prefix FROM number_series WHERE campus_id = @c AND doc_type = 'challan'", new { c = campus });

        var numbers = new List<string>();
        if (!string.IsNullOrEmpty(prefix))
        {
            // Whatever is pasted, dragged from the PDF's text layer, or typed by
            // an operator, collapsed to the shape the receipt prints. Tried
            // against the form as given first, then padded and re-joined, so a
            // dropped leading zero or a dash turned into a space still matches.
            var pattern = string.Join("[\\s\\-]?", prefix.Split('-').Select(Regex.Escape)) + @"[\s\-]?0*(\d{1,9})";
            foreach (System.Text.RegularExpressions.Match m in Regex.Matches(text, pattern, RegexOptions.IgnoreCase))
                numbers.Add(prefix + "-" + m.Groups[1].Value.PadLeft(6, '0'));
        }
        // Any challan number at all: another school's deposit slip, or a student
        // quoting one from elsewhere. It still has to belong to this campus below.
        foreach (System.Text.RegularExpressions.Match m in ChallanNo().Matches(text.ToUpperInvariant()))
            numbers.Add(m.Groups[1].Value);

        // If several candidate numbers hit challans on this campus, LIMIT 1 without an ORDER BY
        // leaves which one is used unspecified.
        var challan = numbers.Count == 0 ? null : await db.FirstOrDefaultAsync<ChallanDb>(
            @"SELECT id, challan_no, status, amount_due, late_fee, due_on, closed_reason FROM challans WHERE campus_id = @c AND challan_no = ANY(@nos) LIMIT 1",
            new { c = campus, nos = numbers.Distinct().ToArray() });

        // No number in the narration. An exact amount match against an issued
        // challan is the last honest guess, and it is only a guess: it is
        // offered, counted separately, and never confirmed for you.
        if (challan is null && !strict)
        {
            // Two rows are enough to tell "exactly one" from "several".
            var any = (await db.QueryAsync<ChallanDb>(
                @"SELECT id, challan_no, status, amount_due, late_fee, due_on, closed_reason FROM challans
WHERE campus_id = @c AND status = 'issued' AND (amount_due = @a OR amount_due + late_fee = @a) LIMIT 2",
                new { c = campus, a = amount })).ToList();

            return any.Count == 1
                ? new Match("suggested", any[0].id, any[0].amount_due,
                    "No challan number in the narration — the only open challan for this exact amount. Check before confirming.")
                : new Match("unmatched", null, null,
                    any.Count > 1 ? "No challan number; several open challans have this amount" : "No challan number and no open challan for this amount");
        }

        if (challan is null)
            return new Match("unmatched", null, null, null);

        if (challan.status == "confirmed")
            return new Match("already_paid", challan.id, challan.amount_due, "This challan is already confirmed");
        if (challan.status == "cancelled")
            return new Match("unmatched", null, null, $"Challan {challan.challan_no} was cancelled");

        // A superseded slip is never paid, and never confirmed as though it
        // were: her deposit covers what she owes now, and the newer challan is
        // what gets confirmed. A deposit smaller than the current balance
        // leaves the new challan open for the difference - an open amount.
        if (challan.status == "superseded")
            return new Match("suggested", challan.id, challan.amount_due,
                $"Challan {challan.challan_no} was replaced ({challan.closed_reason ?? "newer challan"}). Confirming posts the deposit against what the student owes now; any extra becomes advance.");

        // A deposit dated after the due date is expected to include the late fee. Either amount
        // still counts as matched; only the expected value and note differ.
        var lateCounts = date > challan.due_on;
        var expectedTotal = challan.amount_due + challan.late_fee;
        var expected = lateCounts ? expectedTotal : challan.amount_due;

        return amount == challan.amount_due || amount == expectedTotal
            ? new Match("matched", challan.id, expected, amount != challan.amount_due ? "Includes the late fee" : null)
            : new Match("amount_mismatch", challan.id, expected,
                $"Deposited {Money.Format(amount, true)} but the challan is for {Money.Format(expected, true)} — confirming records the deposited amount");
    }

    /// <summary>Deterministic UUID (version 8) from a SHA-256 of the line key.
    /// The payment has to be able to recompute this without reading the line
    /// back, so it can recover after part of the batch is already posted.</summary>
    public static Guid PaymentKey(string lineKey)
    {
        // The "bank-line:" prefix keeps these keys apart from any other hash of the same line key.
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("bank-line:" + lineKey));
        var h = Convert.ToHexStringLower(bytes[..16]).ToCharArray();
        // Sets the UUID version nibble and the variant bits (10xx) on a value that is otherwise
        // pure hash. For example, a hex digit 'f' at position 16 becomes (15 & 3) | 8 = 11, which
        // is 'b'.
        h[12] = '8';                                           // version 8
        h[16] = (char)((Convert.ToInt32(h[16].ToString(), 16) & 0x3) | 0x8).ToString("x")[0];
        var s = new string(h);
        return Guid.Parse($"{s[..8]}-{s[8..12]}-{s[12..16]}-{s[16..20]}-{s[20..]}");
    }

    /// <summary>Also checks payments for <see cref="BankReconciliation.PaymentKey"/>
    /// of the line, so a deposit posted from a line that was never marked
    /// confirmed still counts as already on the books.</summary>
    private async Task<bool> ConfirmedBeforeAsync(string key)
        => await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM bank_statement_lines WHERE line_key = @k AND status = 'confirmed')", new { k = key })
           || await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM payments WHERE idempotency_key = @k)", new { k = PaymentKey(key) });

    /// <summary>Stores the status counts as JSON, and the period when the line
    /// dates are at hand.</summary>
    /// <param name="dates">The line dates already in hand, when the caller has
    /// them.</param>
    private async Task SummariseAsync(Guid id, List<DateOnly>? dates = null)
    {
        var summary = JsonSerializer.Serialize(
            (await db.QueryAsync<StatusSum>(
                "SELECT status, count(*) AS n, sum(amount) AS amount FROM bank_statement_lines WHERE statement_id = @id GROUP BY status",
                new { id })).ToDictionary(r => r.status, r => new Dictionary<string, object?> { ["n"] = (int)r.n, ["amount"] = Money.Text(r.amount ?? 0m) }));

        // The period is written only when dates are supplied. The later recounts after confirm,
        // ignore or assign leave the first period in place.
        if (dates is { Count: > 0 })
            await db.ExecuteAsync(
                "UPDATE bank_statements SET summary = @s::jsonb, period_from = @f::date, period_to = @t::date, updated_at = now() WHERE id = @id",
                new { id, s = summary, f = dates.Min().ToDateTime(TimeOnly.MinValue), t = dates.Max().ToDateTime(TimeOnly.MinValue) });
        else
            await db.ExecuteAsync("UPDATE bank_statements SET summary = @s::jsonb, updated_at = now() WHERE id = @id", new { id, s = summary });
    }

    /// <summary>A challan number in its printed shape, e.g. "ABC-C-000233".</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b([A-Z0-9]{2,8}-C-\d{3,9})\b")]
    private static partial System.Text.RegularExpressions.Regex ChallanNo();

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [System.Text.RegularExpressions.GeneratedRegex(@"[\s.:()]+")]
    private static partial Regex HeaderNoise();

    /// <summary>What matching decides for one line.</summary>
    private sealed record Match(string status, Guid? challan_id, decimal? expected, string? note);

    private static IReadOnlyDictionary<string, StatusTotal> SummaryOf(string json)
    {
        var summary = new Dictionary<string, StatusTotal>();
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        // A summary that is not a JSON object reads as no totals rather than failing.
        if (document.RootElement.ValueKind != JsonValueKind.Object) return summary;

        foreach (var status in document.RootElement.EnumerateObject())
        {
            var n = status.Value.TryGetProperty("n", out var count) && count.TryGetInt32(out var value) ? value : 0;
            var amount = status.Value.TryGetProperty("amount", out var money)
                ? money.ValueKind == JsonValueKind.String ? Money.Of(money.GetString()) : money.GetDecimal()
                : 0m;
            summary[status.Name] = new StatusTotal(n, amount);
        }
        return summary;
    }

    /// <summary>A sample statement for rehearsing the import: open challans
    /// paid, one short, one without its number, a bank charge, and one deposit
    /// repeated.</summary>
    public async Task<string> PracticeCsvAsync()
    {
        await new Authorizer(db).RequireAsync("challans.confirm");
        var open = (await db.QueryAsync<(string no, decimal fee, decimal late, DateOnly due, string name)>(
            @"SELECT c.challan_no, c.amount_due, c.late_fee, c.due_on, s.full_name FROM challans c JOIN students s ON s.id = c.student_id
WHERE c.campus_id = @c AND c.status = 'issued' ORDER BY c.challan_no LIMIT 6",
            new { c = db.Campus })).ToList();

        var day = Clock.Today();
        var sb = new System.Text.StringBuilder("Date,Narration,Reference,Debit,Credit,Balance\n");
        var balance = 250000m;
        for (var i = 0; i < open.Count; i++)
        {
            var (no, fee, late, _, name) = open[i];
            // Third line carries no challan number, only the name; the second
            // is short by 500.
            var narration = i == 2 ? $"CASH DEP {name}" : $"CASH DEPOSIT FEE {no} {name}";
            var amount = i == 1 ? fee - 500 : fee;
            balance += amount;
            // The first line is dated three days back, the second two, and the rest one day back.
            sb.Append($"{Fmt(day.AddDays(-(3 - Math.Min(i, 2))))},{narration},TRX{840000 + i},,{Amt(amount)},{Amt(balance)}\n");
        }
        sb.Append($"{Fmt(day.AddDays(-1))},BANK CHARGES SMS ALERT,,150.00,,{Amt(balance - 150)}\n");
        if (open.Count > 0)   // the same deposit slip scanned twice
            sb.Append($"{Fmt(day.AddDays(-3))},CASH DEPOSIT FEE {open[0].no} {open[0].name},TRX840000,,{Amt(open[0].fee)},{Amt(balance)}\n");

        return sb.ToString();
    }

    private static string Fmt(DateOnly d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    private static string Amt(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    private const string StatementSql =
        @"SELECT b.id, b.bank_account_id, b.filename, b.sha256, b.period_from, b.period_to, b.summary::text AS summary, b.created_by, b.created_at,
       a.bank_name, a.account_no, u.name AS by
FROM bank_statements b LEFT JOIN bank_accounts a ON a.id = b.bank_account_id LEFT JOIN users u ON u.id = b.created_by";

    private const string statementColumns =
        @"b.id, b.bank_account_id, b.filename, b.sha256, b.period_from, b.period_to, b.summary::text AS summary, b.created_by, b.created_at,
a.bank_name, a.account_no, u.name AS by";

    private const string statementFrom =
        @"FROM bank_statements b LEFT JOIN bank_accounts a ON a.id = b.bank_account_id LEFT JOIN users u ON u.id = b.created_by";

    private const string lineColumns =
        @"l.id, l.line_no, l.txn_date, l.description, l.reference, l.amount, l.status, l.challan_id, l.payment_id, l.expected, l.note,
c.challan_no, c.due_on, s.id AS student_id, s.full_name, s.admission_no, p.receipt_no";

    private const string lineFrom =
        @"FROM bank_statement_lines l LEFT JOIN challans c ON c.id = l.challan_id LEFT JOIN students s ON s.id = c.student_id
LEFT JOIN payments p ON p.id = l.payment_id";

    private static string Limit(string v, int max) => v.Length <= max ? v : v[..max];

    // ──────────────────────────────────────── records

    /// <summary>A line's status, when the summary carries it.</summary>
    private sealed record StatusSum(string status, long n, decimal? amount);

    /// <summary>The challan a deposit line was matched to, as the matcher sees it.</summary>
    private sealed record ChallanDb(Guid id, string challan_no, string status, decimal amount_due, decimal late_fee, DateOnly due_on, string? closed_reason);

    public sealed record BankAccount(Guid id, string bank_name, string account_no, bool is_default);

    /// <summary>What one line needs to be confirmed again: the date and the key
    /// keep a retry posting the same payment, and the status decides whether
    /// posting here is permitted at all.</summary>
    private sealed class LineRow
    {
        public Guid id { get; set; }
        public int line_no { get; set; }
        public DateOnly? txn_date { get; set; }
        public string? description { get; set; }
        public string? reference { get; set; }
        public decimal amount { get; set; }
        public string line_key { get; set; } = "";
        public string status { get; set; } = "";
        public Guid? challan_id { get; set; }
    }
}
