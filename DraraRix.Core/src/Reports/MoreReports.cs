/*
 * Builds two campus-scoped reports from the shared session: a per-subject, per-section analysis of
 * one exam's published result cards, and a one-week teacher workload view. SubjectsAsync checks
 * the permission, loads the exam, reads the result-card snapshots of its published version, folds
 * each result line into an accumulator keyed by subject and section, then sums those accumulators
 * per subject. TeacherLoadAsync finds the newest published timetable in force by the week's end,
 * counts periods per teacher and distinct weekly slots, and merges in that week's substitutions.
 * Each method checks its permission before it runs any data query.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Exams;

namespace DraraRix.Core.Reports;

public sealed class MoreReports
{
	/// <summary>
	/// Shared session; its Campus value scopes the exam, timetable, substitution and exam-list
	/// queries.
	/// </summary>
	private readonly CampusSession db;
	public MoreReports(CampusSession db) => this.db = db;

	/// <summary>The most recent exam of the campus that has a published result.</summary>
	public Task<Guid?> LatestPublishedAsync() => this.db.ScalarAsync<Guid?>(
		"SELECT id FROM exams WHERE campus_id = @c AND published_version > 0 ORDER BY starts_on DESC LIMIT 1", new { c = this.db.Campus });

	/// <summary>
	/// A teacher is weak in *some subjects of a class*, not in the class as a
	/// whole — so this is computed per (subject, section), from the result
	/// cards. Never re-graded: the snapshots are what was published.
	/// </summary>
	public async Task<SubjectAnalysis> SubjectsAsync(Guid examId)
	{
		await new Authorizer(this.db).RequireAsync("reports.academic");

		ExamRow? exam = await this.db.FirstOrDefaultAsync<ExamRow?>(
			"SELECT id, name, kind, starts_on, published_version FROM exams WHERE id = @id AND campus_id = @c",
			new { id = examId, c = this.db.Campus })
			?? throw new DomainError("not_found", "Exam not found.", 404);

		// A published_version of 0 is treated as unpublished, and the snapshot query below keys on
		// this version number.
		if (exam.published_version == 0)
		{
			throw new DomainError("not_published", "Subject analysis uses published results — publish the exam first.", 422);
		}

		// Snapshots are matched on the exam id as text and on the JSON version cast to int, so
		// cards from any other version of the exam are not counted.
		List<string> json = [.. await this.db.QueryAsync<string>(
			"SELECT data::text FROM document_snapshots WHERE kind = 'result_card' AND data->>'exam_id' = @e AND (data->>'version')::int = @v",
			new { e = examId.ToString(), v = exam.published_version })];

		List<ResultCardData> cards = [.. json.Select(CardJson.Read)];

		var acc = new Dictionary<string, SubjectAccumulator>();
		foreach (ResultCardData card in cards)
		{
			foreach (ResultLine line in card.lines)
			{
				// One accumulator per subject and section pair, e.g. key "Math|7A".
				string key = line.subject + "|" + card.section;
				if (!acc.TryGetValue(key, out SubjectAccumulator? a)) { acc[key] = a = new SubjectAccumulator { subject = line.subject, section = card.section }; }

				// A line with no obtained mark never counts as appeared; it adds to absent only
				// when its status is "absent", and otherwise adds to no count, though its key
				// entry is still created.
				if (line.obtained is null)
				{
					a.absent += line.status == "absent" ? 1 : 0;

					continue;
				}

				// Percentage is obtained × 100 / max, with max raised to at least 1 to avoid
				// dividing by zero; e.g. 42 of 50 gives 84.
				decimal pct = Money.Of(line.max) is var mx
					? Money.Of(line.obtained) * 100 / Math.Max(1, mx)
					: 0;

				a.appeared++;
				a.pct += pct;
				a.passed += line.result == "pass" ? 1 : 0;
				// Distinction is 80% or more by mark, counted apart from the line's pass result,
				// so the 84 above counts.
				a.distinction += pct >= 80 ? 1 : 0;
				// Lines without a grade are tallied under "—".
				string g = line.grade ?? "—";
				a.grades[g] = a.grades.GetValueOrDefault(g) + 1;
			}
		}

		// Each Cell is kept paired with its accumulator so the per-subject rollup can sum raw
		// totals; Avg and PassRate are null when nobody appeared, and rows sort by subject then
		// section with ordinal comparison.
		var rows = acc.Values
			.Select(ac => (Acc: ac, Cell: new Cell(
				ac.subject,
				ac.section,
				ac.appeared,
				ac.passed,
				ac.distinction,
				ac.absent,
				ac.grades,
				ac.appeared == 0 ? null : ReportMath.Round1(ac.pct / ac.appeared),
				ac.appeared == 0 ? null : ReportMath.Pct(ac.passed, ac.appeared))))
			.OrderBy(x => x.Acc.subject, StringComparer.Ordinal)
			.ThenBy(x => x.Acc.section, StringComparer.Ordinal)
			.ToList();

		/// <summary>Per subject *in the class* — sum, never an average of averages.</summary>
		List<SubjectLine> bySubject = [.. rows
			.GroupBy(r => r.Acc.subject)
			.Select(g =>
			{
				// Summing raw counts weights sections by size: section A with 10 appeared at 60%
				// and B with 30 at 80% gives (600 + 2400) / 40 = 75, not 70. Subjects are then
				// ordered by pass rate ascending, with a null rate taken as -1 so it comes first.
				int appeared = g.Sum(x => x.Acc.appeared);
				int passed = g.Sum(x => x.Acc.passed);

				return new SubjectLine(
					g.Key,
					appeared,
					passed,
					g.Sum(x => x.Acc.distinction),
					appeared == 0 ? null : ReportMath.Round1(g.Sum(x => x.Acc.pct) / appeared),
					appeared == 0 ? null : ReportMath.Pct(passed, appeared));
			})
			.OrderBy(s => s.PassRate ?? -1)];

		// Every published exam of the campus, newest first, returned with the analysis.
		List<ExamOption> exams = [.. await this.db.QueryAsync<ExamOption>(
			"SELECT id, name FROM exams WHERE campus_id = @c AND published_version > 0 ORDER BY starts_on DESC",
			new { c = this.db.Campus })];

		return new SubjectAnalysis(
			new ExamInfo(exam.id, exam.name, exam.kind, DateOnly.FromDateTime(exam.starts_on), exam.published_version),
			[.. rows.Select(x => x.Cell)],
			bySubject,
			exams);
	}

	/// <summary>The Monday-to-Sunday week around the given day, read from the latest timetable published by its end.</summary>
	public async Task<TeacherLoad> TeacherLoadAsync(DateOnly weekOf)
	{
		await new Authorizer(this.db).RequireAsync("reports.attendance");

		// Steps back to Monday: Sunday (0) gives (0 + 6) % 7 = 6 days back, Wednesday (3) gives 2.
		DateOnly from = weekOf.AddDays(-(((int)weekOf.DayOfWeek + 6) % 7));
		DateOnly to = from.AddDays(6);

		// The newest published timetable effective on or before Sunday; null if none, which leaves
		// slots 0 and the period list empty.
		TtRow? tt = await this.db.FirstOrDefaultAsync<TtRow?>(
			"""
			SELECT id, version, effective_from, shift FROM timetables WHERE campus_id = @c AND status = 'published' AND effective_from <= @to::date
			ORDER BY effective_from DESC LIMIT 1
			""",
			new { c = this.db.Campus, to = to.ToDateTime(TimeOnly.MinValue) });

		// Slots counts distinct weekday and period pairs in the timetable.
		int slots = tt is null
			? 0
			: await this.db.ScalarAsync<int>(
				"SELECT count(DISTINCT weekday || ':' || period_no)::int FROM timetable_entries WHERE timetable_id = @id", new { id = tt.id });

		// Entries without a teacher are skipped, so periods are per assigned teacher only.
		List<Load> load = tt is null
			? []
			: [.. await this.db.QueryAsync<Load>(
				"""
				SELECT teacher_id, count(*)::int AS periods, count(DISTINCT section_id)::int AS sections, count(DISTINCT subject_id)::int AS subjects
				FROM timetable_entries WHERE timetable_id = @id AND teacher_id IS NOT NULL GROUP BY teacher_id
				""",
				new { id = tt.id })];

		// Substitutions for the week are read by date and campus, not limited to the chosen
		// timetable; the join supplies the teacher originally on the entry.
		IEnumerable<Sub> subsRows = await this.db.QueryAsync<Sub>(
			"""
			SELECT x.substitute_id, x.cancelled, t.teacher_id FROM substitutions x JOIN timetable_entries t ON t.id = x.entry_id
			WHERE x.campus_id = @c AND x.date BETWEEN @f::date AND @to::date
			""",
			new { c = this.db.Campus, f = from.ToDateTime(TimeOnly.MinValue), to = to.ToDateTime(TimeOnly.MinValue) });

		List<Sub> subs = [.. subsRows];

		Dictionary<Guid, Load> byTeacher = load.ToDictionary(l => l.teacher_id);

		// Substitutes with no periods of their own are included, so they appear with zero periods.
		List<Guid> ids = [.. load.Select(l => l.teacher_id).Concat(subs.Where(s => s.substitute_id is not null).Select(s => s.substitute_id!.Value)).Distinct()];

		// Teachers with no users row show as "—".
		Dictionary<Guid, string> names = ids.Count == 0
			? []
			: (await this.db.QueryAsync<(Guid id, string name)>("SELECT id, name FROM users WHERE id = ANY(@ids)", new { ids = ids.ToArray() }))
				.ToDictionary(r => r.id, r => r.name);

		List<LoadRow> rows = [.. ids.Select(id =>
		{
			byTeacher.TryGetValue(id, out Load? l);

			// CoveredFor counts live substitutions this teacher took; coveredBy counts live ones
			// with a substitute on this teacher's entries; cancelled counts this teacher's
			// cancelled ones with or without a substitute.
			int coveredFor = subs.Count(s => s.substitute_id == id && !s.cancelled);
			int coveredBy = subs.Count(s => s.teacher_id == id && s.substitute_id is not null && !s.cancelled);
			int cancelled = subs.Count(s => s.teacher_id == id && s.cancelled);

			// Free is slots minus periods, floored at 0; e.g. 40 slots and 32 periods gives 8.
			return new LoadRow(id, names.GetValueOrDefault(id, "—"), l?.periods ?? 0, l?.sections ?? 0, l?.subjects ?? 0, coveredFor, coveredBy, cancelled, Math.Max(0, slots - (l?.periods ?? 0)));
		}).OrderByDescending(r => r.Periods)];

		// The last value is the largest periods plus cover over all rows, and at least 1, so it
		// can divide without hitting zero.
		return new TeacherLoad(
			from,
			to,
			rows,
			slots,
			tt is null ? null : new TimetableInfo(tt.id, tt.version, DateOnly.FromDateTime(tt.effective_from), tt.shift),
			Math.Max(1, rows.Count == 0 ? 1 : rows.Max(r => r.Periods + r.CoveredForOthers)));
	}

	public sealed record ExamOption(Guid Id, string Name);

	public sealed record ExamInfo(
		Guid Id,
		string Name,
		string Kind,
		DateOnly StartsOn,
		int PublishedVersion);

	public sealed record Cell(
		string Subject,
		string Section,
		int Appeared,
		int Passed,
		int Distinction,
		int Absent,
		IReadOnlyDictionary<string, int> Grades,
		double? Avg,
		double? PassRate);

	public sealed record SubjectLine(
		string Subject,
		int Appeared,
		int Passed,
		int Distinction,
		double? Avg,
		double? PassRate);

	public sealed record SubjectAnalysis(
		ExamInfo Exam,
		IReadOnlyList<Cell> Rows,
		IReadOnlyList<SubjectLine> Subjects,
		IReadOnlyList<ExamOption> Exams);

	/// <summary>
	/// Columns map onto these snake_case properties by name.
	/// </summary>
	private sealed class ExamRow
	{
		public Guid id { get; set; }
		public string name { get; set; } = "";
		public string kind { get; set; } = "";
		public DateTime starts_on { get; set; }
		public int published_version { get; set; }
	}

	/// <summary>
	/// Mutable running totals for one subject and section; pct holds the sum of line percentages,
	/// divided by appeared only when building rows.
	/// </summary>
	private sealed class SubjectAccumulator
	{
		public int appeared;
		public int passed;
		public int distinction;
		public int absent;
		public decimal pct;
		public readonly Dictionary<string, int> grades = [];
		public string subject = "";
		public string section = "";
	}

	public sealed record TimetableInfo(
		Guid Id,
		int Version,
		DateOnly EffectiveFrom,
		string Shift);

	public sealed record LoadRow(
		Guid TeacherId,
		string Teacher,
		int Periods,
		int Sections,
		int Subjects,
		int CoveredForOthers,
		int CoveredByOthers,
		int Cancelled,
		int Free);

	public sealed record TeacherLoad(
		DateOnly From,
		DateOnly To,
		IReadOnlyList<LoadRow> Rows,
		int Slots,
		TimetableInfo? Timetable,
		int Max);

	private sealed class TtRow
	{
		public Guid id { get; set; }
		public int version { get; set; }
		public DateTime effective_from { get; set; }
		public string shift { get; set; } = "";
	}

	private sealed record Load(Guid teacher_id, int periods, int sections, int subjects);

	/// <summary>
	/// teacher_id is the entry's own teacher; substitute_id may be null.
	/// </summary>
	private sealed record Sub(Guid? substitute_id, bool cancelled, Guid teacher_id);
}
