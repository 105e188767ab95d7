using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Fees;

/// <summary>
/// One-off charges and late fines.
///
/// A generated fee has a <c>source_key</c>, and a key already present is
/// skipped. Assigning the same charge to the same student twice is therefore
/// a <em>no-op</em>, not an error or an accidental duplicate — so clicking
/// "charge" twice, or running the job again after a crash, cannot bill anyone
/// twice for admission or the transport charge.
/// </summary>
public sealed class ExtraCharges(CampusSession db)
{
	public static readonly string[] Scopes = ["student", "section", "class", "campus"];

	/// <summary>
	/// Add a one-off charge for a head to one student, a section, a class or
	/// the whole campus. Even when a whole class is assigned in one click the
	/// amount is stored per student.
	/// </summary>
	public async Task<Added> AddAsync(
		string scope, Guid? targetId, Guid headId, decimal amount,
		DateOnly dueOn, string description, Guid batchKey)
	{
		await new Authorizer(db).RequireAsync("fees.assess");
		// Every scope except "campus" needs a target id; for "campus" any targetId is ignored by
		// the student query and the audit records the campus instead.
		if (!Scopes.Contains(scope) || scope != "campus" && !targetId.HasValue)
			throw new DomainError("invalid", "Choose who the charge is for.", 422);
		if (amount <= 0 || amount > 10_000_000 || (description ?? "").Trim().Length < 3)
			throw new DomainError("invalid", "Enter the amount (more than zero) and what the charge is for.", 422);

		var head = await db.FirstOrDefaultAsync<(Guid id, string code)>(
			"SELECT id, code FROM fee_heads WHERE id = @id AND is_active", new { id = headId });
		// A missing or inactive head yields the default tuple, so an empty id is taken as not
		// found.
		if (head.id == Guid.Empty) throw new DomainError("invalid", "Choose the fee head.", 422);

		var students = scope == "student"
			? await db.QueryAsync<Guid>(
				"SELECT id FROM students WHERE campus_id = @c AND id = @id AND status = 'active'",
				new { c = db.Campus, id = targetId })
			: await db.QueryAsync<Guid>("""
				SELECT DISTINCT s.id FROM enrollments e JOIN students s ON s.id = e.student_id JOIN sections sec ON sec.id = e.section_id
				WHERE s.campus_id = @c AND s.status = 'active' AND e.status = 'active'
				""" + "\n  " + (scope == "section" ? "AND e.section_id = @t" : scope == "class" ? "AND sec.class_id = @t" : ""),
				new { c = db.Campus, t = targetId });
		var ids = students.ToList();
		// Throws before the transaction opens, so an empty match writes nothing.
		if (ids.Count == 0) throw new DomainError("nobody", "No enrolled student matches — nothing was charged.", 422);

		// Null when there is no current session; the charges are then created without one.
		var session = await db.ScalarAsync<Guid?>(
			"SELECT id FROM academic_sessions WHERE campus_id = @c AND is_current", new { c = db.Campus });

		var value = Money.Of(amount);
		var text = description.Trim();

		return await db.InTransactionAsync(async () =>
		{
			// One query for every key already used by this batch, so reassigning
			// to the same class is immediately a no-op rather than N probes.
			var keys = ids.ToDictionary(s => s, s => $"oneoff:{batchKey}:{s}");
			// Keys are built per student from the caller's batchKey, so the same batchKey with the
			// same students finds every key here and creates nothing; a new batchKey charges them
			// all again.
			var have = (await db.QueryAsync<string>(
				"SELECT source_key FROM fee_charges WHERE source_key = ANY(@k)",
				new { k = keys.Values.ToArray() })).ToHashSet();

			var charges = new FeeCharges(db);
			int created = 0, already = 0;
			foreach (var (studentId, key) in keys)
			{
				// Already-present keys are counted, not charged, so a repeat over a class of 40
				// with 38 done returns Created 2, Already 38.
				if (have.Contains(key)) { already++; continue; }
				await charges.CreateAsync(studentId, head.id, dueOn, value, "one_off", key, text,
					sessionId: session);
				created++;
			}
			// A call that created nothing leaves no audit entry, so repeats do not clutter the
			// trail.
			if (created > 0)
				await new Audit(db).RecordAsync("fees.charge_added",
					scope == "student" ? "student" : scope, scope == "campus" ? db.Campus : targetId,
					data: new { head = head.code, amount = Money.Text(value), students = created, text, batchKey });

			// Total covers only the charges created in this call; Students is everyone matched,
			// including those skipped as already charged.
			return new Added(created, already, value * created, ids.Count);
		});
	}

	/// <summary>
	/// A one-off charge or a late fine is cancelled (for a fine, recorded as a
	/// waiver) — these are the only lines an accountant may withdraw, because
	/// they are the ones nobody owes as a matter of course. Never for a charge
	/// already paid (refund the receipt instead).
	/// </summary>
	public async Task CancelAsync(Guid chargeId, string reason)
	{
		if ((reason ?? "").Trim().Length < 3)
			throw new DomainError("reason_required", "Write why the charge is being cancelled.", 422);
		await db.InTransactionAsync(async () =>
		{
			// FOR UPDATE holds the row until commit, so two cancels of the same charge cannot both
			// pass the status check.
			var c = await db.FirstOrDefaultAsync<Charge>(
				"SELECT id, student_id, source, status, amount FROM fee_charges WHERE id = @id AND campus_id = @c FOR UPDATE",
				new { id = chargeId, c = db.Campus }) ?? throw DomainError.NotFound("That charge was not found.");
			// Late fines need fees.approve to waive; every other source is checked against
			// fees.assess before being refused below.
			await new Authorizer(db).RequireAsync(
				c.source == "one_off" ? "fees.assess" : c.source == "late_fee" ? "fees.approve" : "fees.assess");
			if (c.source is not ("one_off" or "late_fee"))
				throw new DomainError("not_extra", "Only one-off charges and late fines are cancelled here. Monthly fees are reduced with a concession.", 422);
			if (c.status != "active") throw new DomainError("already_cancelled", "This charge is already cancelled.", 422);
			// Any allocation at all blocks cancelling, even a partial one.
			if (await db.ScalarAsync<bool>(
				"SELECT EXISTS (SELECT 1 FROM payment_allocations WHERE fee_charge_id = @id)", new { id = c.id }))
				throw new DomainError("charge_paid",
					"Something has been paid against this charge. Refund the receipt instead of cancelling.", 422);
			// A charge already printed on an open challan should be dealt with
			// on the challan, not quietly removed.
			var onOpen = await db.ScalarAsync<string>(
				"SELECT ch.challan_no FROM challan_lines cl JOIN challans ch ON ch.id = cl.challan_id WHERE cl.fee_charge_id = @id AND ch.status = 'issued' LIMIT 1",
				new { id = c.id });
			// Only an issued challan blocks; lines on challans in any other status do not.
			if (onOpen != null)
				throw DomainError.Of("on_challan", "This charge is on open challan :no — cancel that challan first.", ("no", (object)onOpen));

			await db.ExecuteAsync("UPDATE fee_charges SET status = 'cancelled', cancelled_reason = @r, updated_at = now() WHERE id = @id",
				new { r = reason.Trim(), id = c.id });
			// The change is queued for sync inside the same transaction as the update.
			await new Outbox(db).UpsertAsync("fee_charges", c.id);
			await new Audit(db).RecordAsync(c.source == "late_fee" ? "fees.fine_waived" : "fees.charge_cancelled",
				"student", c.student_id, reason.Trim(), new { charge = c.id, amount = Money.Text(c.amount) });
		});
	}

	private sealed class Charge
	{
		public Guid id { get; set; }
		public Guid student_id { get; set; }
		public decimal amount { get; set; }
		public string source { get; set; } = "";
		public string status { get; set; } = "";
	}

	public sealed record Added(int Created, int Already, decimal Total, int Students);

	public sealed class Line
	{
		public Guid id { get; set; }
		public string source { get; set; } = "";
		public string? source_key { get; set; }
		public decimal amount { get; set; }
		public DateOnly due_on { get; set; }
		public string? description { get; set; }
		public string status { get; set; } = "";
		public string? cancelled_reason { get; set; }
		public DateTime created_at { get; set; }
		public Guid student_id { get; set; }
		public string head { get; set; } = "";
		public string full_name { get; set; } = "";
		public string admission_no { get; set; } = "";
		public string @class { get; set; } = "";
		public decimal paid { get; set; }
	}

	/// <summary>
	/// The extra charges that were created together, newest first: each one a
	/// whole round of charges (a fine for a day, an excursion fee, transport),
	/// with how many students it has, how many of them have paid, how much is
	/// still owed in all, and the lines themselves.
	/// </summary>
	public async Task<IReadOnlyList<Batch>> BatchesAsync(int days = 120)
	{
		await new Authorizer(db).RequireAsync("fees.view");
		var rows = await db.QueryAsync<Line>("""
			SELECT fc.id, fc.source, fc.source_key, fc.amount, fc.due_on, fc.description, fc.status, fc.cancelled_reason, fc.created_at, fh.name AS head,
			       s.id AS student_id, s.full_name, s.admission_no, trim(coalesce(c.name, '') || ' ' || coalesce(sec.name, '')) AS class,
			       coalesce((SELECT sum(pa.amount) FROM payment_allocations pa WHERE pa.fee_charge_id = fc.id), 0) AS paid
			  FROM fee_charges fc JOIN students s ON s.id = fc.student_id JOIN fee_heads fh ON fh.id = fc.fee_head_id
			  LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
			  LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id
			 WHERE fc.campus_id = @c AND fc.source IN ('one_off', 'late_fee') AND fc.created_at >= now() - make_interval(days => @days)
			 ORDER BY fc.created_at DESC, s.full_name LIMIT 3000
			""", new { c = db.Campus, days });

		// One-off rows group by the batchKey taken from "oneoff:{batchKey}:{student}"; a key
		// without a colon groups the row alone by its id. Late fines group by description, so
		// fines with the same text fall into one round.
		return rows.GroupBy(r => r.source == "one_off"
				? (r.source_key?.Split(':') is { Length: > 1 } p ? p[1] : r.id.ToString())
				: "late:" + r.description)
			.Select(g =>
			{
				// Rows arrive newest first, so description, head and due date come from the newest
				// line of the round.
				var first = g.First();
				// Counts and totals cover active lines only; cancelled lines appear in Rows and
				// CancelledN.
				var active = g.Where(r => r.status == "active").ToList();
				return new Batch(g.Key, first.source,
					string.IsNullOrEmpty(first.description) ? first.head : first.description,
					first.head, first.due_on, g.Max(r => r.created_at), active.Count,
					active.Sum(r => r.amount), active.Sum(r => r.paid),
					active.Count(r => r.paid >= r.amount), g.Count() - active.Count, g.ToList());
			})
			.OrderByDescending(b => b.CreatedAt).ToList();
	}

	public sealed record Batch(
		string Key, string Source, string Description, string Head, DateOnly DueOn,
		DateTime CreatedAt, int N, decimal Amount, decimal Paid, int PaidN, int CancelledN,
		IReadOnlyList<Line> Rows);

	/// <summary>The pick lists this screen assigns through.</summary>
	public async Task<(IEnumerable<(Guid id, string code, string name)> heads, IEnumerable<(Guid id, string name)> classes, IEnumerable<(Guid id, string name)> sections)> ChoicesAsync() =>
		(await db.QueryAsync<(Guid, string, string)>("SELECT id, code, name FROM fee_heads WHERE is_active ORDER BY sort_order"),
		 await db.QueryAsync<(Guid, string)>("SELECT id, name FROM school_classes WHERE campus_id = @c ORDER BY level_order", new { c = db.Campus }),
		 await db.QueryAsync<(Guid, string)>("""
				SELECT sec.id, c.name || ' ' || sec.name FROM sections sec JOIN school_classes c ON c.id = sec.class_id
				 WHERE sec.campus_id = @c ORDER BY c.level_order, sec.name
				""", new { c = db.Campus }));
}
