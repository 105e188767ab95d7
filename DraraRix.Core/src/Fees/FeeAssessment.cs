using DraraRix.Core.Data;

namespace DraraRix.Core.Fees;

/// <summary>
/// Assessment from plans — idempotent per (plan, student, period) via the charge's source_key.
/// Each batch is a single transaction: a failure rolls that batch back and the command aborts.
/// </summary>
public sealed class FeeAssessment(CampusSession db)
{
    /// <summary>
    /// Plans at admission: one-time charges, the admission year's annual charge and the admission
    /// month's monthly charge. Re-running is a no-op.
    /// </summary>
    public Task<int> OnAdmissionAsync(Guid studentId, Guid sessionId, Guid classId, DateOnly admittedOn) =>
        db.InTransactionAsync(async () =>
        {
            // Only plans in effect on the admission date itself.
            var plans = await PlansAsync(sessionId, classId, admittedOn);
            int created = 0;
            foreach (var p in plans)
            {
                // The first of the admission month. Admission on 2025-03-18 gives 2025-03-01 and
                // the key suffix 2025-03.
                var month = new DateOnly(admittedOn.Year, admittedOn.Month, 1);
                created += p.frequency switch
                {
                    "one_time" => await ChargeAsync(p, studentId, null, $"plan:{p.id}:{studentId}:once", admittedOn),
                    "annual" => await ChargeAsync(p, studentId, null, $"plan:{p.id}:{studentId}:year:{admittedOn.Year}", admittedOn),
                    // never due before the student was admitted
                    "monthly" => await ChargeAsync(p, studentId, month, $"plan:{p.id}:{studentId}:{month:yyyy-MM}",
                        Max(DueDay(month, p.due_day), admittedOn)),
                    _ => 0,
                };
            }
            return created;
        });

    public async Task<int> MonthAsync(DateOnly month)
    {
        // Normalise to the first of the month, so period_month and the yyyy-MM key are the same
        // whatever day the caller passes.
        month = new DateOnly(month.Year, month.Month, 1);
        // Last day of the month, so an enrollment starting on any day of this month is billed for
        // it.
        var monthEnd = month.AddMonths(1).AddDays(-1);
        int created = 0;

        // Active enrollments whose section runs this month.
        var enrolled = (await db.QueryAsync<EnrolledRow>(
            """
            SELECT e.student_id, e.session_id, s.class_id FROM enrollments e JOIN sections s ON s.id = e.section_id
            WHERE e.campus_id = @c AND e.status = 'active' AND e.starts_on <= @end::date
            """, new { c = db.Campus, end = monthEnd.ToDateTime(TimeOnly.MinValue) })).ToList();

        // Each block of 200 enrollments commits on its own. If one block fails, the blocks before
        // it stay committed. A re-run then skips their charges by source_key.
        foreach (var chunk in enrolled.Chunk(200))
            created += await db.InTransactionAsync(async () =>
            {
                int n = 0;
                foreach (var e in chunk)
                    foreach (var plan in await PlansAsync(e.session_id, e.class_id, month))
                    {
                        DateOnly due = DueDay(month, plan.due_day);
                        n += plan.frequency switch
                        {
                            "monthly" => await ChargeAsync(plan, e.student_id, month, $"plan:{plan.id}:{e.student_id}:{month:yyyy-MM}", due),
                            // one annual charge per plan
                            "annual" when !await db.ScalarAsync<bool>(
                                "SELECT EXISTS (SELECT 1 FROM fee_charges WHERE source_key LIKE @k)",
                                new { k = $"plan:{plan.id}:{e.student_id}:year:%" })
                                => await ChargeAsync(plan, e.student_id, null, $"plan:{plan.id}:{e.student_id}:year:{month.Year}", due),
                            _ => 0,     // one_time are charged at admission; unknown frequencies are inert
                        };
                    }
                return n;
            });

        // Transport and hostel stays bill too — one charge per active assignment per month, keyed
        // on the assignment id so a re-run for the same month is a no-op.
        created += await db.InTransactionAsync(() => MonthlyStayAsync(month, "TRANSPORT", "transport_assignments", "transport"));
        created += await db.InTransactionAsync(() => MonthlyStayAsync(month, "HOSTEL", "hostel_stays", "hostel"));
        return created;
    }

    /// <summary>
    /// Transport and hostel share this code; source becomes the prefix of the charge key and the
    /// charge's source.
    /// </summary>
    private async Task<int> MonthlyStayAsync(DateOnly month, string headCode, string table, string source)
    {
        // A campus without the head simply bills nothing.
        var head = await db.ScalarAsync<Guid?>("SELECT id FROM fee_heads WHERE code = @code LIMIT 1", new { code = headCode });
        if (head is null) return 0;

        // Monthly stays bill on the plans' own cadence (one due day per campus in practice).
        var planDue = (await db.ScalarAsync<int?>(
            "SELECT min(due_day) FROM fee_plans WHERE campus_id = @c AND frequency = 'monthly'", new { c = db.Campus })).GetValueOrDefault();
        // All stays use the smallest monthly due_day on the campus, or day 10 if there is none.
        // Plans due on the 5th and 15th put every stay on the 5th.
        var due = DueDay(month, planDue == 0 ? 10 : planDue);
        var rows = await db.QueryAsync<StayRow>(
            $"""
            SELECT a.id, a.student_id, a.monthly_fee, e.session_id FROM {table} a
            JOIN enrollments e ON e.student_id = a.student_id AND e.status = 'active'
            WHERE a.campus_id = @c AND a.starts_on <= @mid::date AND (a.ends_on IS NULL OR a.ends_on >= @m::date)
            """, new { c = db.Campus, mid = month.AddDays(14).ToDateTime(TimeOnly.MinValue), m = month.ToDateTime(TimeOnly.MinValue) });

        int n = 0;
        foreach (var r in rows)
        {
            string key = $"{source}:{r.id}:{month:yyyy-MM}";
            decimal amount = Money.Of(r.monthly_fee);
            // A missing or zero monthly_fee creates no charge.
            if (amount <= 0 || await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM fee_charges WHERE source_key = @k)", new { k = key })) continue;
            await new FeeCharges(db).CreateAsync(r.student_id, head.Value, due, amount,
                source, key, null, periodMonth: month, sessionId: r.session_id, concession: await ConcessionAsync(r.student_id, head.Value, amount, due));
            n++;
        }
        return n;
    }

    /// <summary>
    /// Clamps the due day to the month's length. A due_day of 31 in February 2025 gives 2025-02-28.
    /// </summary>
    private static DateOnly DueDay(DateOnly month, int dueDay) =>
        month.AddDays(Math.Min(dueDay, DateTime.DaysInMonth(month.Year, month.Month)) - 1);

    private sealed class Plan
    {
        public Guid id { get; set; }
        public Guid fee_head_id { get; set; }
        public Guid session_id { get; set; }
        public decimal amount { get; set; }
        public string frequency { get; set; } = "";
        public short due_day { get; set; }
    }

    private sealed record EnrolledRow(Guid student_id, Guid session_id, Guid class_id);

    private sealed record StayRow(Guid id, Guid student_id, decimal monthly_fee, Guid session_id);

    private sealed class ConcessionRow
    {
        public decimal? percent { get; set; }
        public decimal? amount { get; set; }
    }

    private async Task<List<Plan>> PlansAsync(Guid sessionId, Guid classId, DateOnly on) =>
        (await db.QueryAsync<Plan>(
            """
            SELECT id, fee_head_id, session_id, amount, frequency, due_day FROM fee_plans
            WHERE session_id = @s AND class_id = @c AND effective_from <= @on::date AND (effective_to IS NULL OR effective_to >= @on::date)
            """, new { s = sessionId, c = classId, on = on.ToDateTime(TimeOnly.MinValue) })).ToList();

    // Idempotent on the source_key — a re-run for the same period just finds nothing new.
    private async Task<int> ChargeAsync(Plan plan, Guid studentId, DateOnly? month, string key, DateOnly dueOn)
    {
        // Checks and inserts within the caller's transaction. The key lookup is the only guard
        // against a duplicate.
        if (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM fee_charges WHERE source_key = @k)", new { k = key })) return 0;
        await new FeeCharges(db).CreateAsync(studentId, plan.fee_head_id, dueOn, plan.amount,
            "assessment", key, null, periodMonth: month, sessionId: plan.session_id,
            concession: await ConcessionAsync(studentId, plan.fee_head_id, plan.amount, dueOn));
        return 1;
    }

    private async Task<decimal> ConcessionAsync(Guid studentId, Guid headId, decimal amount, DateOnly on)
    {
        // Only one concession counts per student and head: the first row in effect on the due
        // date.
        var c = await db.FirstOrDefaultAsync<ConcessionRow>(
            """
            SELECT percent, amount FROM concessions
            WHERE student_id = @s AND fee_head_id = @h AND effective_from <= @on::date AND (effective_to IS NULL OR effective_to >= @on::date) LIMIT 1
            """, new { s = studentId, h = headId, on = on.ToDateTime(TimeOnly.MinValue) });
        if (c is null) return 0m;
        // A percent concession takes precedence over a fixed amount when both are set.
        decimal byPercent = c.percent is { } p ? Money.PercentOf(amount, p) : Money.Of(c.amount ?? 0);
        return Math.Min(byPercent, amount);     // a concession can zero the charge, never go negative
    }

    private static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;
}
