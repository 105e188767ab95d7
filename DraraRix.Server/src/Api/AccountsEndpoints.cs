using Npgsql;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Academics;
using DraraRix.Core.Accounts;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;

namespace DraraRix.Server.Api;

/// <summary>
/// Accounts: the cash book and the bank book, the payment and receipt
/// vouchers behind them, the heads they are coded under, and the statement
/// that shows what came in, what went out and what is left.
/// </summary>
public static class AccountsEndpoints
{
	public sealed record VoucherRequest(string Kind, Guid? HeadId, string Method, string EntryDate,
		string Amount, string Party, string Reference, string Note, string AttachmentBase64, string AttachmentName);

	public sealed record VoidRequest(string Reason);

	public sealed record BookPrintRequest(string Book, string From, string To);

	public sealed record RangeRequest(string From, string To);

	public sealed record AssetRequest(string Name, string Category, string Location, string Supplier,
		string BoughtOn, string Cost, string Residual, string Method, string Rate, string Pay);

	public sealed record RelabelRequest(string Name, string Location);

	public sealed record DisposeRequest(string DisposedOn, string Amount, string Note, string Method);

	public sealed record AssetsPrintRequest(int? Fy, string Category);

	public sealed record BudgetRequest(int? Fy, Dictionary<string, string> Amount);

	public sealed record HeadRequest(Guid? Id, string Kind, string Name, bool? Active);

	private static string Ymd(DateOnly d) =>
		d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>The first of the asked month, never later than this month.</summary>
	private static DateOnly MonthOf(string? m)
	{
		// Any month the client names that lies after this one falls back to this month. For
		// example, "2099-01" gives the first of the current month.
		var current = new DateOnly(Clock.Today().Year, Clock.Today().Month, 1);
		// Only "yyyy-MM" is accepted. Longer or shorter text, or an impossible month such as
		// "2024-13", also gives the current month.
		return m is { Length: 7 }
			&& DateOnly.TryParseExact(m + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.None, out var d)
			&& d <= current ? d : current;
	}

	/// <summary>The asked days, this month so far when left out or unreadable, earliest first.</summary>
	private static (DateOnly from, DateOnly to) RangeOf(string? from, string? to)
	{
		var today = Clock.Today();
		var first = new DateOnly(today.Year, today.Month, 1);
		// A blank end takes its default: the start becomes the first of this month, the end
		// becomes today.
		DateOnly? f = string.IsNullOrWhiteSpace(from) ? first : SchoolDates.TryParse(from);
		DateOnly? t = string.IsNullOrWhiteSpace(to) ? today : SchoolDates.TryParse(to);
		// If either side is given but unreadable, the whole range resets to this month so far. It
		// does not keep the readable half.
		if (f is null || t is null)
			return (first, today);
		// Reversed bounds are swapped, not rejected. For example, from 2024-03-31 and to
		// 2024-03-01 gives 1 to 31 March.
		return f > t ? (t.Value, f.Value) : (f.Value, t.Value);
	}

	private static async Task<object> DocumentAsync(CampusSession db, Guid id) =>
		(await ExamsEndpoints.DocumentsAsync(db, [id])).Single();

	public static void Map(RouteGroupBuilder api)
	{
		// Every route below sits behind the staff device check. None of them is reachable without
		// it.
		var group = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

		group.MapGet("accounts", async (string? month, string? kind, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			var books = new Books(db);
			var m = MonthOf(month);
			var monthEnd = m.AddMonths(1).AddDays(-1);
			// An unknown kind widens the list to all kinds instead of failing.
			var k = kind is not null && Books.Kinds.ContainsKey(kind) ? kind : null;
			// The whole picture, not just the chosen days: both books as of
			// tomorrow (to the day, today included), the heads in use and at
			// rest, and the page behind the statement.
			var tomorrow = Clock.Today().AddDays(1);
			var auth = new Authorizer(db);
			var l = await books.HeadsAsync(true);
			return DomainJson.Data(new
			{
				month = m.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
				from = Ymd(monthEnd < Clock.Today() ? monthEnd : Clock.Today()),
				kind = k,
				kinds = Books.Kinds,
				heads = l,
				statement = await books.StatementAsync(m, monthEnd),
				trend = await books.TrendAsync(m),
				vouchers = (await books.VouchersAsync(m, monthEnd, k, null, null, new PageRequest(1, 20))).Items,
				cash = await books.BalanceAsync("cash", tomorrow),
				bank = await books.BalanceAsync("bank", tomorrow),
				canCreate = await auth.CanAsync("accounts.record"),
				canApprove = await auth.CanAsync("accounts.approve"),
			});
		});

		group.MapGet("accounts/vouchers", async (HttpContext http,
			string? month, string? kind, Guid? head, RequestContext rc) =>
		{
			var m = MonthOf(month);
			var k = kind is not null && Books.Kinds.ContainsKey(kind) ? kind : null;
			return DomainJson.Data(await new Books(await rc.DbAsync()).VouchersAsync(
				m, m.AddMonths(1).AddDays(-1), k, head,
				ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request)));
		});

		group.MapPost("accounts/vouchers", async (HttpContext http, RequestContext rc) =>
		{
			// A photo or PDF rides along with the fields. Either it is a form,
			// with the picture in it and nobody running Base64, or it is JSON
			// the way it always was.
			string? form(string k) => http.Request.HasFormContentType
				&& http.Request.Form.TryGetValue(k, out var v) ? v.ToString() : null;

			VoucherRequest? req;
			byte[]? attachment = null;
			string? attachmentName = null;
			// Form uploads carry the bill as a file part. JSON bodies carry it as Base64 in
			// AttachmentBase64.
			if (http.Request.HasFormContentType)
			{
				var f = await http.Request.ReadFormAsync();
				var head = Guid.TryParse(form("head_id"), out var id) ? (Guid?)id : null;
				req = new VoucherRequest(form("kind")!, head, form("method")!, form("entry_date")!,
					form("amount")!, form("party")!, form("reference")!, form("note")!, null!, null!);
				var file = f.Files.GetFile("attachment");
				if (file is not null)
				{
					// The cap is 5 × 1024 × 1024 = 5,242,880 bytes, checked on the declared length
					// before anything is copied into memory.
					if (file.Length > 5L * 1024 * 1024)
						throw new DomainError("invalid", "Attach a photo or PDF of the bill, up to 5 MB.", 422);
					using var ms = new MemoryStream();
					await file.CopyToAsync(ms);
					attachment = ms.ToArray();
					attachmentName = file.FileName;
				}
			}
			else
			{
				req = await http.Request.ReadFromJsonAsync<VoucherRequest>(DomainJson.Options);
				if (!string.IsNullOrEmpty(req?.AttachmentBase64))
				{
					// Text that is not valid Base64 gets the same 422 as an oversized file, so the
					// client sees one message about the bill.
					try { attachment = System.Convert.FromBase64String(req!.AttachmentBase64!); }
					catch (FormatException) { throw new DomainError("invalid", "Attach a photo or PDF of the bill, up to 5 MB.", 422); }
					attachmentName = req.AttachmentName;
				}
			}
			// A JSON body of "null" or an empty one deserializes to null. It is turned into a 422
			// here rather than left to fail inside the bookkeeping.
			if (req is null)
				throw new DomainError("invalid", "Unknown voucher type.", 422);

			var db = await rc.DbAsync();
			// A missing kind is passed as an empty string, so RecordWithBillAsync always receives
			// a non-null kind.
			var row = await new Books(db).RecordWithBillAsync(req.Kind ?? "",
				new Books.VoucherInput(req.HeadId, req.Method, req.EntryDate, req.Amount,
					req.Party, req.Reference, req.Note), attachment, attachmentName);
			var msg = MonthlyFeesEndpoints.Msg("Voucher saved.");
			// Read back through VoucherAsync so the response has the same shape as the
			// single-voucher endpoint.
			var saved = await new Books(db).VoucherAsync(row.id);
			return DomainJson.Data(new
			{
				voucher = saved,
				month = row.entry_date.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
				message = msg.message, template = msg.template, args = msg.args,
			}, 201);
		});

		group.MapGet("accounts/vouchers/{id:guid}", async (Guid id, RequestContext rc) =>
			DomainJson.Data(await new Books(await rc.DbAsync()).VoucherAsync(id)));

		group.MapPost("accounts/vouchers/{id:guid}/void", async (Guid id, VoidRequest req, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			await new Books(db).VoidAsync(id, req.Reason);
			var msg = MonthlyFeesEndpoints.Msg("Voucher voided. It stays on record, struck through, and no longer counts.");
			return DomainJson.Data(new
			{
				voucher = await new Books(db).VoucherAsync(id),
				message = msg.message, template = msg.template, args = msg.args,
			});
		});

		// The voucher frozen the moment it is taken, to print again or hand on.
		group.MapPost("accounts/vouchers/{id:guid}/print", async (Guid id, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			var doc = await new AccountsDocuments(db).VoucherAsync(id);
			return DomainJson.Data(new { document = await DocumentAsync(db, doc.Id) });
		});

		// The bill attached to a voucher, handed back as the file it was sent in.
		group.MapGet("accounts/vouchers/{id:guid}/attachment", async (Guid id, RequestContext rc) =>
		{
			var bill = await new Books(await rc.DbAsync()).AttachmentAsync(id)
				?? throw DomainError.NotFound("No bill is attached to this voucher.");
			// The bill goes back under its stored content type and file name.
			return Results.File(bill.content, bill.content_type, bill.file_name);
		});

		// One head's own account: every entry coded to it over the window, with
		// the days it spanned and what was left under it.
		group.MapGet("accounts/book", async (HttpContext http,
			string? book, string? from, string? to, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			var (f, t) = RangeOf(from, to);
			// The book name is passed without a null check, so BookAsync receives whatever the
			// query held.
			var page = await new Books(db).BookAsync(book!, f, t);
			// The register narrows and pages over the entries themselves; the
			// total left under the head stays, and its name. A page with no
			// ?per_page= is the whole of it, the way it has always been.
			var q = http.Request.Query;
			var lines = Books.PageLines(page, ListQuery.Search(http.Request),
				q.ContainsKey("page") || q.ContainsKey("per_page")
					? ListQuery.PageRequest(http.Request) : PageRequest.All);
			// The account keeps its totals over the full range, while its lines are swapped for
			// the one page shown.
			var shown = page with { lines = lines.Items };
			return DomainJson.Data(new
			{
				account = shown,
				lines,
				from = Ymd(f),
				to = Ymd(t),
				canPrint = await new Authorizer(db).CanAsync("accounts.record"),
			});
		});

		group.MapPost("accounts/book/print", async (BookPrintRequest req, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			var (f, t) = RangeOf(req.From, req.To);
			var doc = await new AccountsDocuments(db).BookAsync(req.Book, f, t);
			return DomainJson.Data(new { document = await DocumentAsync(db, doc.Id) });
		});

		group.MapGet("accounts/statement", async (string? from, string? to, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			var (f, t) = RangeOf(from, to);
			var books = new Books(db);
			var s = await books.StatementAsync(f, t);
			return DomainJson.Data(new
			{
				statement = s,
				from = Ymd(f), to = Ymd(t),
				// The summary-only option appears with a choice of campus
				// behind it, never on a single campus plan.
				consolidated = (await books.ViewableCampusesAsync()).Count > 1,
			});
		});

		// The whole network's books in the range, campus by campus: one
		// report, every campus on it.
		group.MapGet("accounts/statement/all", async (string? from, string? to, RequestContext rc) =>
		{
			var (f, t) = RangeOf(from, to);
			var c = await new Books(await rc.DbAsync()).ConsolidatedAsync(f, t);
			return DomainJson.Data(new { consolidated = c, from = Ymd(f), to = Ymd(t) });
		});

		group.MapPost("accounts/statement/print", async (RangeRequest req, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			var (f, t) = RangeOf(req.From, req.To);
			var doc = await new AccountsDocuments(db).StatementAsync(f, t);
			return DomainJson.Data(new { document = await DocumentAsync(db, doc.Id) });
		});

		// The assets, every one still in hand, every one written down, opened
		// with its category and fiscal year to choose.
		group.MapGet("accounts/assets", async (int? fy, string? category, HttpContext http, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			var current = Budgets.FyOf(Clock.Today());
			// Only the current fiscal year and the six before it can be opened. A negative year or
			// one outside that window falls back to the current year.
			var year = fy is >= 0 and var n && n >= current - 6 && n <= current ? n : current;
			var cat = category is not null && FixedAssets.Categories.ContainsKey(category) ? category : null;
			var auth = new Authorizer(db);
			var r = await new FixedAssets(db).RegisterAsync(year, cat);
			// The asset list pages (with its search) within the one register.
			var register = r with { rows = Array.Empty<FixedAssets.RegisterRow>() };
			var page = FixedAssets.Page(r, ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
			return DomainJson.Data(new
			{
				register,
				assets = page,
				inUse = r.rows.Count(x => x.asset.status == "in_use"),
				label = Budgets.Label(year),
				currentYear = current,
				category = cat,
				categories = FixedAssets.Categories,
				canCreate = await auth.CanAsync("accounts.record"),
				canApprove = await auth.CanAsync("accounts.approve"),
			});
		});

		group.MapPost("accounts/assets", async (AssetRequest req, RequestContext rc) =>
		{
			var id = await new FixedAssets(await rc.DbAsync()).AddAsync(
				new FixedAssets.AssetInput(req.Name, req.Category, req.BoughtOn, req.Cost,
					req.Residual, req.Method, req.Rate, req.Location, req.Supplier, req.Pay));
			var msg = MonthlyFeesEndpoints.Msg("Asset added to the register.");
			return DomainJson.Data(new { id, message = msg.message, template = msg.template, args = msg.args }, 201);
		});

		// Re-label an in-hand asset: its name and where it sits. Only those two
		// move; the value, dates and method are standing fixed on it.
		group.MapPost("accounts/assets/{id:guid}", async (Guid id, RelabelRequest req, RequestContext rc) =>
		{
			await new FixedAssets(await rc.DbAsync()).RelabelAsync(id, req.Name, req.Location);
			var msg = MonthlyFeesEndpoints.Msg("Asset updated.");
			return DomainJson.Data(new { id, message = msg.message, template = msg.template, args = msg.args });
		});

		// Take an asset off the register: the book value it left at and the
		// gain or loss against it.
		group.MapPost("accounts/assets/{id:guid}/dispose", async (Guid id, DisposeRequest req, RequestContext rc) =>
		{
			var d = await new FixedAssets(await rc.DbAsync()).DisposeAsync(id,
				req.DisposedOn, req.Amount, req.Note, string.IsNullOrEmpty(req.Method) ? "cash" : req.Method);
			// A positive gain, zero and a negative gain each pick their own message. A loss is
			// negated so that it reads as a positive amount.
			var msg = Money.IsPositive(d.gain)
				? MonthlyFeesEndpoints.Msg("Asset taken off the register: gain of :amount over its book value.",
					("amount", Money.Format(d.gain)))
				: Money.IsZero(d.gain)
				? MonthlyFeesEndpoints.Msg("Asset taken off the register at its book value.")
				: MonthlyFeesEndpoints.Msg("Asset taken off the register: loss of :amount against its book value.",
					("amount", Money.Format(-d.gain)));
			return DomainJson.Data(new
			{
				id, book = d.book, gain = d.gain,
				message = msg.message, template = msg.template, args = msg.args,
			});
		});

		group.MapPost("accounts/assets/print", async (AssetsPrintRequest req, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			var current = Budgets.FyOf(Clock.Today());
			// This uses the same seven-year window as the register view, so a print cannot reach a
			// year the screen cannot show.
			var year = req.Fy is >= 0 and var n && n >= current - 6 && n <= current ? n : current;
			var doc = await new AccountsDocuments(db).FixedAssetsAsync(year, req.Category);
			return DomainJson.Data(new { document = await DocumentAsync(db, doc.Id) });
		});

		// The budget of one fiscal year, with what was spent against it.
		group.MapGet("accounts/budget", async (int? fy, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			var current = Budgets.FyOf(Clock.Today());
			// The budget allows a wider window than assets: four years back and one year ahead, so
			// next year can be planned.
			var year = fy is >= 0 and var f && f >= current - 4 && f <= current + 1 ? f : current;
			var y = await new Budgets(db).YearAsync(year);
			return DomainJson.Data(new { year = y, currentYear = current,
				canEdit = await new Authorizer(db).CanAsync("accounts.approve") });
		});

		group.MapPost("accounts/budget", async (BudgetRequest req, RequestContext rc) =>
		{
			// A missing year is passed on as 0. The same value is used to read the year back after
			// saving.
			var fy = req.Fy ?? 0;
			var db = await rc.DbAsync();
			// A missing amount map is saved as empty. A count of 0 changed lines picks the
			// "Nothing changed." message.
			var n = await new Budgets(db).SaveAsync(fy, req.Amount ?? new());
			var msg = n > 0
				? MonthlyFeesEndpoints.Msg("Budget saved (:n line(s) changed).", ("n", n))
				: MonthlyFeesEndpoints.Msg("Nothing changed.");
			return DomainJson.Data(new
			{
				changed = n,
				year = await new Budgets(db).YearAsync(fy),
				message = msg.message, template = msg.template, args = msg.args,
			});
		});

		// The heads: current ones offer themselves in the voucher form, and
		// the rest are those already used or kept on file asleep.
		group.MapGet("accounts/heads", async (RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			return DomainJson.Data(new
			{
				heads = await new Books(db).HeadsAsync(false),
				canEdit = await new Authorizer(db).CanAsync("accounts.approve"),
			});
		});

		group.MapPost("accounts/heads", async (HeadRequest req, RequestContext rc) =>
		{
			var db = await rc.DbAsync();
			var id = await new Books(db).SaveHeadAsync(req.Id, req.Kind, req.Name,
				req.Id.HasValue ? req.Active ?? true : true);
			var msg = MonthlyFeesEndpoints.Msg("Head saved.");
			return DomainJson.Data(new
			{
				id,
				heads = await new Books(db).HeadsAsync(false),
				message = msg.message, template = msg.template, args = msg.args,
			});
		});
	}
}
