using System.Data;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using DraraRix.Core.Sync;
using Npgsql;

namespace DraraRix.Core.Fees;

// Takes a payment.
public sealed class PaymentService(CampusSession db)
{
    public async Task<PostedPayment> PostAsync(PostPayment cmd)
    {
        // Bank challans need confirm permission, while every other method needs collect
        // permission. The online route skips this check because the paid intent stands in for it.
        await new Authorizer(db).RequireAsync(
            cmd.Method == "bank_challan" ? "challans.confirm" : "fees.collect");
        return await PostCheckedAsync(cmd);
    }

    // Online money is already certain once the portal reports it confirmed — there is no teller to
    // check. Re-reading the paid intent here keeps forged calls out.
    public async Task<PostedPayment> PostVerifiedOnlineAsync(PostPayment cmd)
    {
        // The intent must be paid and match this student and amount. A confirmed intent therefore
        // cannot be posted against a different student or sum.
        if (cmd.Method != "online"
            || !await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM payment_intents WHERE id = @id AND status = 'paid'"
                + " AND student_id = @s AND amount = @a)",
                new { id = cmd.IdempotencyKey, s = cmd.StudentId, a = Money.Of(cmd.Amount) }))
            throw new DomainError("forbidden", "Only a confirmed online payment can be posted this way.", 403);
        return await PostCheckedAsync(cmd);
    }

    private async Task<PostedPayment> PostCheckedAsync(PostPayment cmd)
    {
        var amount = Money.Of(cmd.Amount);
        // The amount is normalised by Money.Of before the check, so an input that rounds down to
        // zero is refused.
        if (amount <= 0) throw new DomainError("invalid_amount", "Enter an amount greater than zero.", 422);

        // Idempotency replay: the same key returns the original payment, byte for byte.
        if (await FindReplayAsync(cmd, amount) is { } replay) return replay;

        // Two first submits with one key can both miss the replay check. The unique key on the
        // payment lets only one insert succeed.
        try
        {
            return await db.InTransactionAsync(
                () => PostInTransactionAsync(cmd, amount),
                IsolationLevel.ReadCommitted);
        }
        // A concurrent first submit lost the unique race — treat as a replay.
        catch (PostgresException e) when (e.SqlState == "23505" && !db.InTransaction)
        {
            // The losing submit's transaction has been rolled back, and the winner's row is now
            // visible. If no row is found under the key, the clash was on some other unique value
            // and the caller is told to retry.
            return await FindReplayAsync(cmd, amount)
                ?? throw new DomainError("conflict", "This payment could not be saved. Try again.", 409);
        }
    }

    private async Task<PostedPayment?> FindReplayAsync(PostPayment cmd, decimal amount)
    {
        var prior = await db.FirstOrDefaultAsync<PaymentRow>(
            "SELECT * FROM payments WHERE idempotency_key = @k", new { k = cmd.IdempotencyKey });
        if (prior is null) return null;
        // A reused key with a different payload is the client's bug; refuse it (code
        // idempotency_conflict).
        if (prior.amount != amount || prior.student_id != cmd.StudentId || prior.kind != "payment")
            throw new DomainError(
                "idempotency_conflict",
                "This request id was already used for a different payment. Start a new payment.",
                409);

        return new PostedPayment(prior, await ReceiptSnapshotAsync(prior.id), Replayed: true);
    }

    private async Task<PostedPayment> PostInTransactionAsync(PostPayment cmd, decimal amount)
    {
        var campus = db.Campus;

        var student = await db.FirstOrDefaultAsync<StudentRow>(
            "SELECT id, family_id FROM students WHERE id = @id AND campus_id = @c",
            new { id = cmd.StudentId, c = campus })
            ?? throw new DomainError("student_not_found", "That student is not on this campus.", 404);

        var scope = new List<Guid> { student.id };
        // A family or split payment widens the scope to the family's active students on this
        // campus. A single payment keeps only the student named.
        if (cmd.WholeFamily || cmd.Split is not null)
        {
            if (student.family_id is null)
                throw new DomainError("no_family", "This student is not linked to a family, so a family payment is not possible.", 422);
            // Scope is ordered by admission number, which sets the order of per-child advances on
            // a split.
            scope = (await db.QueryAsync<Guid>(
                "SELECT id FROM students WHERE family_id = @f AND campus_id = @c AND status = 'active' ORDER BY admission_no",
                new { f = student.family_id, c = campus })).ToList();
        }

        // Lock the scope's students in a fixed order.
        await db.QueryAsync<Guid>(
            "SELECT id FROM students WHERE id = ANY(@ids) ORDER BY id FOR UPDATE", new { ids = scope.ToArray() });

        // Oldest unpaid dues first. A challan payment goes first against the lines it
        // printed — including the late-fee lines minted for it — before any older dues.
        var dues = await new Ledger(db).DuesAsync(scope, forUpdate: true);
        if (cmd.ChallanId is { } challan)
        {
            // Late-fee charges minted for this challan are not challan lines, so they are found
            // through their source key.
            var onChallan = (await db.QueryAsync<Guid>(
                "SELECT fee_charge_id FROM challan_lines WHERE challan_id = @c"
                + "\nUNION ALL SELECT id FROM fee_charges WHERE source_key = 'late:challan:' || @c::text",
                new { c = challan })).ToHashSet();
            // The challan's own lines and its late fees move to the front while keeping their
            // oldest-first order. All other dues follow in their original order, so nothing is
            // dropped or paid twice.
            dues = dues.Where(d => onChallan.Contains(d.id))
                .Concat(dues.Where(d => !onChallan.Contains(d.id))).ToList();
        }

        var allocations = Allocate(dues, amount, cmd, scope, student.id);

        var now = Clock.UtcNow;
        // The posting date has no time of day,
        // so it is cut in Karachi — a payment at 1am Thursday Karachi is Thursday's revenue even
        // though it is still Wednesday in UTC.
        var posting = cmd.PostingDate
            ?? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, Clock.Karachi).DateTime);
        // Only cash is tied to a cashier session. Other methods post with no session.
        var cashierSession = cmd.Method == "cash" ? await OpenCashierSessionAsync(campus) : (Guid?)null;
        // The receipt number is drawn inside the transaction, so a rolled-back posting does not
        // leave a payment carrying it.
        var receipt = await new NumberSeries(db).NextAsync("receipt");

        var paymentId = await db.ScalarAsync<Guid>(
            """
            INSERT INTO payments (tenant_id, campus_id, family_id, student_id, challan_id, cashier_session_id, receipt_no, idempotency_key, kind, method, amount,
                                  posting_date, posted_at, posted_by, reference, payer_name)
            VALUES (@t, @c, @f, @s, @ch, @cs, @r, @k, 'payment', @m, @a, @pd, @at, @u, @ref, @payer) RETURNING id
            """,
            new
            {
                t = db.Tenant, c = campus, f = student.family_id, s = student.id, ch = cmd.ChallanId, cs = cashierSession,
                r = receipt, k = cmd.IdempotencyKey, m = cmd.Method, a = amount,
                pd = posting.ToDateTime(TimeOnly.MinValue), at = now, u = db.UserId, @ref = cmd.Reference,
                payer = cmd.PayerName,
            });

        foreach (var a in allocations)
            await db.ExecuteAsync(
                """
                INSERT INTO payment_allocations (tenant_id, payment_id, student_id, fee_charge_id, fee_head_id, amount, kind)
                VALUES (@t, @p, @s, @fc, @fh, @a, @k)
                """,
                new { t = db.Tenant, p = paymentId, s = a.student_id, fc = a.fee_charge_id, fh = a.fee_head_id, a = a.amount, k = a.kind });

        // Paying against a challan confirms it even when the money also reaches dues beyond its
        // lines.
        if (cmd.ChallanId is { } cid)
            await db.ExecuteAsync("UPDATE challans SET status = 'confirmed', updated_at = @now WHERE id = @id",
                new { now, id = cid });

        // Other open challans covering the dues just paid are superseded, with the receipt named
        // as the reason. Only due lines with a charge count; advances are left out.
        await new ChallanClosing(db).SupersedeCoveringAsync(
            allocations.Where(a => a.kind == "due" && a.fee_charge_id is not null)
                .Select(a => a.fee_charge_id!.Value).ToList(),
            $"Dues paid by receipt {receipt}", cmd.ChallanId, replacedBy: null);

        // The payment is re-read so the receipt and notification use the stored row, including
        // defaults the insert did not set.
        var payment = await db.FirstOrDefaultAsync<PaymentRow>("SELECT * FROM payments WHERE id = @id", new { id = paymentId });

        // The receipt document is an immutable fact: print "Paid Ledger" from this, never live
        // balance.
        var receiptSnapshot = await new Snapshots(db).FreezeAsync(
            "cash_receipt", "payment", paymentId, await ReceiptDataAsync(payment, scope));

        // Sync outbox + audit ride the same commit as the receipt.
        var outbox = new Outbox(db);
        // The event is built from the committed-to-be rows, so it carries the allocations inserted
        // above.
        var ev = await PaymentEventAsync(paymentId);
        await outbox.RecordAsync("payment.posted", "payment", paymentId, ev);

        await new Audit(db).RecordAsync("payment.posted", "payment", paymentId,
            after: new { amount = Money.Text(amount), receipt, cmd.Method });

        await Notifications.FeesReceivedAsync(db, payment!, allocations, posting);
        return new PostedPayment(payment!, receiptSnapshot.Id, Replayed: false);
    }

    // Allocation. Dues are settled in the order given; under a split each child's
    // dues take only that child's share. What is left over becomes an advance — one per ticked
    // child for a split, otherwise one for the payer.
    private static List<Allocation> Allocate(List<Ledger.DueRow> dues, decimal amount, PostPayment cmd,
        List<Guid> scope, Guid primary)
    {
        // Normalise each share to money before the guards read it.
        var rawSplit = cmd.Split?.ToDictionary(p => p.Key, p => Money.Of(p.Value));

        Dictionary<Guid, decimal>? split = rawSplit;
        if (split is not null)
        {
            // Every split key must be an active family student loaded into scope. Dues are only
            // loaded for scope, so a share for anyone else could never be allocated.
            if (split.Keys.Any(k => !scope.Contains(k)))
                throw new DomainError("split_outside_family", "A split names a student outside this family.", 422);
            if (split.Values.Any(v => v < 0))
                throw new DomainError("invalid_amount", "Each child's amount must be zero or more.", 422);
            // Shares must sum exactly to the amount received. Otherwise the per-child advances
            // would not match what is left, and the allocations would not total the payment.
            if (split.Values.Sum() != amount)
                throw new DomainError("split_mismatch", "The amounts per child must add up to the amount received.", 422);
        }

        var result = new List<Allocation>();
        var remaining = amount;

        foreach (var d in dues)
        {
            // Once the money is used up, the remaining dues are left untouched.
            if (remaining <= 0) break;
            // The take is the smallest of what is left overall, the student's remaining share
            // under a split, and the due's balance. With a split of A 300 and B 200 and A owing
            // 500, A's due takes 300 and B's dues take at most 200.
            var take = Math.Min(Math.Min(
                split is null ? remaining : split.GetValueOrDefault(d.student_id), d.balance), remaining);
            // A zero take happens when a split gives this student no share or the share is used
            // up, and the loop moves on to the next due rather than stopping.
            if (take <= 0) continue;
            result.Add(new(d.student_id, d.id, d.fee_head_id, take, "due"));

            remaining -= take;
            // Under a split each child's remaining share is reduced as its dues are paid, so
            // whatever a child still holds after the loop is exactly that child's advance.
            if (split is not null) split[d.student_id] -= take;
        }

        // Money left over after every due is settled is booked as an advance and never dropped.
        if (remaining > 0)
        {
            if (split is not null)
            {
                // Under a split the advance is built from the per-child leftovers, not from
                // remaining. Because the shares sum to the amount and each take reduces both,
                // those leftovers add up to remaining.
                foreach (var (holder, share) in split)
                    if (share > 0)
                        result.Add(new(holder, null, null, share, "advance"));
            }
            else
                result.Add(new(primary, null, null, remaining, "advance"));
        }

        return result;
    }

    // The campus cash desk. Cash belongs to a cashier at a terminal, so every posting
    // is attributed to one: the session already open for this user, else a new one with a zero float.
    private async Task<Guid> OpenCashierSessionAsync(Guid campus)
    {
        // Cash must be attributed to a signed-in user.
        var user = db.UserId ?? throw new DomainError("no_user", "Sign in to collect cash.", 401);
        var open = await db.ScalarAsync<Guid?>(
            "SELECT id FROM cashier_sessions WHERE campus_id = @c AND user_id = @u AND status = 'open' LIMIT 1",
            new { c = campus, u = user });
        // A new session starts with a zero float. An already open one is reused so one cashier
        // does not open several sessions.
        return open ?? await new CashierService(db).CreateAsync(0);
    }

    // The immutable snapshot id of a payment's receipt — a replay returns the ORIGINAL document
    // verbatim, so this looks up what was frozen, never re-derives it.
    public Task<Guid?> ReceiptSnapshotAsync(Guid paymentId) =>
        db.ScalarAsync<Guid?>(
            "SELECT id FROM document_snapshots WHERE subject_type = 'payment' AND subject_id = @p ORDER BY created_at LIMIT 1",
            new { p = paymentId });

    // The event envelope for a payment: the payment row and its allocations.
    public async Task<object> PaymentEventAsync(Guid paymentId)
    {
        var outbox = new Outbox(db);
        var payment = await outbox.RowAsync("payments", paymentId);
        var allocations = await outbox.RowsAsync(
            "SELECT * FROM payment_allocations WHERE payment_id = @p",
            [new NpgsqlParameter("p", paymentId)]);
        return new { payment, allocations };
    }

    // Frozen receipt content: each student's card (names, class, lines, balance after) as it
    // looked at this moment.
    public async Task<Dictionary<string, object?>> ReceiptDataAsync(PaymentRow p, IReadOnlyCollection<Guid> scope)
    {
        var lines = (await db.QueryAsync<AllocLine>(
            """
            SELECT pa.student_id, pa.amount, pa.kind, fh.name AS head, fc.period_month
            FROM payment_allocations pa LEFT JOIN fee_charges fc ON fc.id = pa.fee_charge_id LEFT JOIN fee_heads fh ON fh.id = pa.fee_head_id
            WHERE pa.payment_id = @p ORDER BY fc.due_on
            """, new { p = p.id })).ToList();

        var ledger = new Ledger(db);
        var students = new List<object>();
        // One card is produced per student who actually received money, not per student in scope.
        foreach (var group in lines.GroupBy(a => a.student_id))
        {
            var card = await db.FirstOrDefaultAsync<StudentCard>(
                """
                SELECT s.full_name, s.full_name_ur, s.admission_no, s.father_name, e.roll_no, c.name AS class_name, sec.name AS section_name
                FROM students s LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
                LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id WHERE s.id = @id
                """, new { id = group.Key });

            students.Add(new Dictionary<string, object?>
            {
                ["name"] = card!.full_name, ["name_ur"] = card.full_name_ur, ["admission_no"] = card.admission_no,
                ["father_name"] = card.father_name,
                ["class"] = $"{card.class_name} {card.section_name}".Trim(), ["roll_no"] = card.roll_no,
                // An advance prints as such; a due line names its head and, where it has one, its month.
                ["lines"] = group.Select(r => new Dictionary<string, object?>
                {
                    ["label"] = r.kind == "advance" ? "Advance"
                        : r.head + (r.period_month is { } m
                            ? " (" + m.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + ")"
                            : ""),
                    ["amount"] = Money.Text(r.amount),
                }).ToList(),
                ["balance_after"] = Money.Text((await ledger.SummaryAsync(group.Key)).Payable),
            });
        }

        // posted_at is stored as UTC and shown in Karachi time, matching the posting date cut.
        var posted = TimeZoneInfo.ConvertTime(
            new DateTimeOffset(DateTime.SpecifyKind(p.posted_at, DateTimeKind.Utc)), Clock.Karachi);

        return new Dictionary<string, object?>
        {
            ["receipt_no"] = p.receipt_no,
            ["kind"] = p.kind,
            ["posted_at"] = posted.ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture),
            ["posting_date"] = p.posting_date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            ["method"] = p.method,
            ["reference"] = p.reference,
            ["amount"] = Money.Text(p.amount),
            ["amount_words"] = NumberWords.Rupees(p.amount),
            ["payer_name"] = p.payer_name,
            ["family_code"] = p.family_id is null ? null
                : await db.ScalarAsync<string>("SELECT family_code FROM families WHERE id = @id", new { id = p.family_id }),
            ["cashier"] = p.posted_by is null ? null
                : await db.ScalarAsync<string>("SELECT name FROM users WHERE id = @id", new { id = p.posted_by }),
            ["students"] = students,
            ["related_receipt_no"] = p.related_payment_id is null ? null
                : await db.ScalarAsync<string>("SELECT receipt_no FROM payments WHERE id = @id", new { id = p.related_payment_id }),
            ["reason"] = p.reason,
        };
    }

    private sealed record StudentRow(Guid id, Guid? family_id);
    public sealed record Allocation(Guid student_id, Guid? fee_charge_id, Guid? fee_head_id, decimal amount, string kind);
    private sealed record AllocLine(Guid student_id, decimal amount, string kind, string head, DateOnly? period_month);
    private sealed record StudentCard(string full_name, string? full_name_ur, string? admission_no, string? father_name,
        string? roll_no, string? class_name, string? section_name);
}
