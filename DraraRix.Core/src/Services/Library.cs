/*
 * Runs a campus library on the database session. It keeps the loan rules inside the campus
 * settings JSON, adds catalogue titles with copies numbered across the campus, and finds borrowers
 * by admission or employee number. It issues and returns copies, marks them lost or withdrawn, and
 * builds the librarian's desk summary. Writes run in transactions that first lock the campus row
 * or the copy row, so two desks serialise on the same copy or on the accession sequence. Return
 * and loss charges for students go through FeeCharges under the LIBFINE or LIBLOST fee head, and
 * the loan row keeps the amount, its status and the charge id.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DraraRix.Core.Academics;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;
using Dapper;

namespace DraraRix.Core.Services;

/// <summary>
/// The campus library: the catalogue of books (one row per title), the copies on the shelf
/// (one row per physical book, numbered across the campus), issue and return, fines, and
/// what is lost. The rules — days, how many at a time, fine per day, fine cap — are the
/// campus's own settings, kept as a 'library' section of the campus settings JSON. The DESK
/// is the librarian's own page — overdue loans, what is due back today, the latest activity,
/// the shelf counts and this month's fines.
/// </summary>
public sealed partial class Library(CampusSession db)
{
    /// <summary>
    /// The keys are the only language codes that get stored; AddBookAsync stores "en" for a missing
    /// or unknown code.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Languages = new Dictionary<string, string>
    {
        ["en"] = "English", ["ur"] = "Urdu", ["ar"] = "Arabic", ["other"] = "Other",
    };

    /// <summary>
    /// The lower-case property names are also the JSON keys: SaveRulesAsync serialises the record
    /// as-is, and RulesAsync reads the same four keys back.
    /// </summary>
    public sealed record Rules(int loan_days, int max_books, int fine_per_day, int fine_cap);
    /// <summary>
    /// Fallback values: 14 days, 2 books, 5 a day, capped at 200. A fine_cap of 0 is saved as valid
    /// and means no cap in ReturnAsync and DeskAsync.
    /// </summary>
    public static readonly Rules Defaults = new(14, 2, 5, 200);

    /// <summary>
    /// Only used when a new title is created; Price is text so it can be checked with
    /// Transport.IsAmount before Money.Of converts it.
    /// </summary>
    public sealed record BookInput(
        string? Title = null, string? Author = null, string? Publisher = null,
        string? Isbn = null, string? Category = null, string? Language = null,
        string? Shelf = null, string? Price = null);

    // ----- rules -------------------------------------------------------------

    /// <summary>The campus's loan rules; the defaults fill anything not yet chosen.</summary>
    public async Task<Rules> RulesAsync()
    {
        // A plain read with no lock, because nothing is written back here.
        var settings = await db.ScalarAsync<string>("SELECT settings::text FROM campuses WHERE id = @c", new { c = db.Campus });
        // Null settings, or a root that is not a JSON object, leaves section null, so every rule
        // takes its default.
        var lib = !string.IsNullOrEmpty(settings) ? JsonNode.Parse(settings) as JsonObject : null;
        var section = lib?["library"] as JsonObject;

        // Takes a JSON number directly, else tries the value's text: {"loan_days":"21"} gives 21,
        // while 14.5 fails both reads and falls back to the default. A missing key, or a key
        // holding an object, also falls back.
        int I(string key, int def)
            => ((section?[key] as JsonValue)?.TryGetValue<int>(out var n) == true)
                ? n
                : int.TryParse((section?[key] as JsonValue)?.ToString(), out var m) ? m : def;

        return new Rules(
            I("loan_days", Defaults.loan_days),
            I("max_books", Defaults.max_books),
            I("fine_per_day", Defaults.fine_per_day),
            I("fine_cap", Defaults.fine_cap));
    }

    public async Task SaveRulesAsync(Rules r)
    {
        await new Authorizer(db).RequireAsync("library.manage");
        // Upper bounds exist only for days and books; fines only need to be zero or more, and a
        // zero cap is allowed.
        if (r.loan_days is < 1 or > 90 || r.max_books is < 1 or > 10 || r.fine_per_day < 0 || r.fine_cap < 0)
            throw new DomainError("invalid", "Loan 1–90 days, 1–10 books at a time, fines of zero or more.", 422);

        // The settings row is read with FOR UPDATE inside the transaction, so two concurrent saves
        // cannot both read the old JSON and overwrite each other's sections.
        await db.InTransactionAsync(async () =>
        {
            var settings = await db.ScalarAsync<string>(
                "SELECT settings::text FROM campuses WHERE id = @c FOR UPDATE", new { c = db.Campus });
            // Only the "library" key is replaced; every other section of the settings JSON is
            // written back unchanged.
            var root = (!string.IsNullOrEmpty(settings)
                ? JsonNode.Parse(settings) as JsonObject : null) ?? new JsonObject();
            // All four values are written together, so the section never holds a partial set after
            // a save.
            root["library"] = JsonSerializer.SerializeToNode(r);

            await db.ExecuteAsync(
                "UPDATE campuses SET settings = @s::jsonb, updated_at = now() WHERE id = @c",
                new { s = root.ToJsonString(), c = db.Campus });
            // The saved rules are recorded as the audit's new value; no old value is passed.
            await new Audit(db).RecordAsync("library.rules", "campus", db.Campus, null, r);
        });
    }

    // ----- catalogue ----------------------------------------------------------

    /// <summary>
    /// Adds a title and <paramref name="copies"/> shelf copies; passing an existing book id
    /// adds more copies of that same title instead — a second of The Alchemist does not need
    /// its details typed again, and its number continues the campus sequence. Returns the
    /// accession numbers that were allocated.
    /// </summary>
    public async Task<IReadOnlyList<int>> AddBookAsync(BookInput input, int copies = 1, Guid? bookId = null)
    {
        await new Authorizer(db).RequireAsync("library.manage");
        // The copy count is checked before any transaction starts, so a bad count touches nothing.
        if (copies is < 1 or > 200)
            throw new DomainError("invalid", "Add 1 to 200 copies at a time.", 422);

        return await db.InTransactionAsync(async () =>
        {
            // With an existing book id, the BookInput is ignored entirely; only the id's presence
            // on this campus is checked.
            if (bookId is { } existing)
            {
                if (!await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM library_books WHERE campus_id = @c AND id = @id)",
                        new { c = db.Campus, id = existing }))
                    throw new DomainError("not_found", "Book not found.", 404);
            }
            else
            {
                // The title is the one required field; whitespace alone counts as missing.
                var title = (input.Title ?? "").Trim();
                if (title == "") throw new DomainError("invalid", "Give the book’s title.", 422);
                // An empty price becomes "0", so a title can be catalogued with no price.
                var price = string.IsNullOrEmpty(input.Price) ? "0" : input.Price;
                if (!Transport.IsAmount(price))
                    throw new DomainError("invalid", "The price is an amount in rupees.", 422);

                // The new id is assigned back to bookId so the copy inserts below use it for both
                // branches alike.
                bookId = Guid.CreateVersion7();
                // The title is cut to 200 characters, and blank optional fields become null
                // through Blank. An ISBN such as "0-12-345678-X" is stored as "012345678X"; one
                // with nothing left after stripping becomes null.
                await db.ExecuteAsync(
                    """
                    INSERT INTO library_books (id, tenant_id, campus_id, title, author, publisher, isbn, category, language, shelf, price, created_at, updated_at)
                    VALUES (@id, @t, @c, @title, @author, @pub, @isbn, @cat, @lang, @shelf, @price, now(), now())
                    """,
                    new
                    {
                        id = bookId, t = db.Tenant, c = db.Campus,
                        title = title.Length > 200 ? title[..200] : title,
                        author = Blank(input.Author), pub = Blank(input.Publisher),
                        isbn = IsbnChars().Replace(input.Isbn ?? "", "") is { Length: > 0 } digits ? digits : null,
                        cat = Blank(input.Category),
                        lang = input.Language is not null && Languages.ContainsKey(input.Language) ? input.Language : "en",
                        shelf = Blank(input.Shelf), price = Money.Of(price),
                    });
            }

            // Locking the campus row serialises accession allocation: a second AddBookAsync on the
            // same campus waits here until the first commits.
            await db.ExecuteAsync("SELECT id FROM campuses WHERE id = @c FOR UPDATE", new { c = db.Campus });
            // Under ReadCommitted this max is read after the lock is granted, so it sees the other
            // transaction's copies. With no copies yet, max is null and null + 1 stays null, so ??
            // gives 1. With max 40 and copies 3, the new numbers are 41, 42 and 43.
            var next = (await db.ScalarAsync<int?>(
                "SELECT max(accession_no) FROM library_copies WHERE campus_id = @c", new { c = db.Campus })) + 1 ?? 1;
            // The numbers are contiguous because the campus lock is held until commit; lost and
            // withdrawn copies keep theirs, since max covers every row.
            var accs = Enumerable.Range(next, copies).ToList();
            foreach (var acc in accs)
                await db.ExecuteAsync(
                    """
                    INSERT INTO library_copies (id, tenant_id, campus_id, book_id, accession_no, status, acquired_on, created_at, updated_at)
                    VALUES (@id, @t, @c, @b, @n, 'available', @on::date, now(), now())
                    """,
                    new { id = Guid.CreateVersion7(), t = db.Tenant, c = db.Campus, b = bookId, n = acc, on = SchoolDates.P(Clock.Today()) });

            // Only the first and last allocated numbers are audited, which is enough because the
            // range is contiguous.
            await new Audit(db).RecordAsync("library.copies_added", "library_book", bookId, null,
                new { from = accs[0], to = accs[^1] });
            return (IReadOnlyList<int>)accs;
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Carries catalogue columns plus total, available and range, which CatalogueAsync fills from a
    /// second query; a book with no copies keeps 0, 0 and a null range.
    /// </summary>
    public sealed class BookRow
    {
        public Guid id { get; set; }
        public string title { get; set; } = "";
        public string? author { get; set; }
        public string? publisher { get; set; }
        public string? isbn { get; set; }
        public string? category { get; set; }
        public string language { get; set; } = "en";
        public string? shelf { get; set; }
        public decimal price { get; set; }
        public int total { get; set; }
        public int available { get; set; }
        public int[]? range { get; set; }
    }

    /// <summary>The whole matching catalogue, in one list.</summary>
    public async Task<IReadOnlyList<BookRow>> CatalogueAsync(string term = "", string? category = null)
        => (await CatalogueAsync(term, category, PageRequest.All)).Items;

    /// <summary>One page of the catalogue; the pager's Total is the whole match too.</summary>
    public async Task<Paged<BookRow>> CatalogueAsync(string term, string? category, PageRequest request)
    {
        // The args object is shared: search.Sql adds its own parameters to it, and the accession
        // list may be added after that.
        await new Authorizer(db).RequireAsync("library.manage");
        var args = new DynamicParameters(new { c = db.Campus, cat = category });

        // Title/author/publisher/category match as words; a number also finds the copy carrying it,
        // and an ISBN is found by its digits.
        var search = ListSearch.Parse(term);
        var clause = search.Sql(
            args, ["b.title", "b.author", "b.publisher", "b.category"], ["b.isbn"]);
        // Numeric words that parse to a positive int: "0" and numbers too large for int both drop
        // out here.
        var numbers = search.Words.Where(ListSearch.IsNumeric)
            .Select(w => int.TryParse(w, out var n) ? n : -1).Where(n => n > 0).ToArray();
        // The accession lookup joins in only when every word became a number. "12 40" also finds
        // the titles whose copies carry 12 or 40, but "Alchemist 12" does not, nor "0 12".
        if (!search.IsEmpty && numbers.Length == search.Words.Count)
        {
            args.Add("accs", numbers);
            clause =
                $"({clause} OR b.id IN (SELECT book_id FROM library_copies WHERE campus_id = @c AND accession_no = ANY(@accs)))";
        }

        // Ordering by title then id keeps the page order stable when titles repeat.
        var page = await Paging.OffsetAsync<BookRow>(db,
            "b.id, b.title, b.author, b.publisher, b.isbn, b.category, b.language, b.shelf, b.price",
            $"FROM library_books b WHERE b.campus_id = @c AND (@cat::text IS NULL OR b.category = @cat) AND {clause}",
            "b.title, b.id", args, request);

        // The copy counts are drawn for the page's own books only — never the whole catalogue.
        var ids = page.Items.Select(b => b.id).ToArray();
        // An empty page skips the count query altogether.
        if (ids.Length > 0)
        {
            // total leaves out withdrawn copies and available counts only copies on the shelf. The
            // first and last numbers span every copy of the title, withdrawn ones included.
            var counts = (await db.QueryAsync<CopyCount>(
                """
                SELECT book_id, count(*) FILTER (WHERE status <> 'withdrawn') AS total, count(*) FILTER (WHERE status = 'available') AS available,
                       min(accession_no) AS first_no, max(accession_no) AS last_no
                FROM library_copies WHERE campus_id = @c AND book_id = ANY(@ids) GROUP BY book_id
                """,
                new { c = db.Campus, ids })).ToDictionary(r => r.book_id);
            foreach (var b in page.Items)
                if (counts.TryGetValue(b.id, out var c)) { b.total = (int)c.total; b.available = (int)c.available; b.range = [c.first_no, c.last_no]; }
        }
        return page;
    }

    /// <summary>
    /// count(*) comes back as bigint, so total and available are long here and are cast to int on
    /// BookRow.
    /// </summary>
    private sealed class CopyCount
    {
        public Guid book_id { get; set; }
        public long total { get; set; }
        public long available { get; set; }
        public int first_no { get; set; }
        public int last_no { get; set; }
    }

    /// <summary>
    /// Distinct non-null categories in sorted order, usable as the values for the category filter
    /// of CatalogueAsync.
    /// </summary>
    public async Task<IReadOnlyList<string>> CategoriesAsync()
        => (await db.QueryAsync<string>(
            "SELECT DISTINCT category FROM library_books WHERE campus_id = @c AND category IS NOT NULL ORDER BY category",
            new { c = db.Campus })).ToList();

    /// <summary>
    /// One copy joined to its title, carrying the status and price that issue, return, loss and
    /// withdrawal work from.
    /// </summary>
    private sealed class CopyRow
    {
        public Guid id { get; set; }
        public Guid book_id { get; set; }
        public int accession_no { get; set; }
        public string status { get; set; } = "";
        public string title { get; set; } = "";
        public string? author { get; set; }
        public decimal price { get; set; }
    }

    /// <summary>
    /// With lockRow, FOR UPDATE OF c locks only the copy row, not the shared book row. A missing
    /// accession number throws a 404 not_found naming the number.
    /// </summary>
    private async Task<CopyRow> CopyByNoAsync(int no, bool lockRow = false)
        => await db.FirstOrDefaultAsync<CopyRow>(
               $"""
               SELECT c.id, c.book_id, c.accession_no, c.status, b.title, b.author, b.price FROM library_copies c JOIN library_books b ON b.id = c.book_id
               WHERE c.campus_id = @c AND c.accession_no = @no{(lockRow ? " FOR UPDATE OF c" : "")}
               """, new { c = db.Campus, no })
           ?? throw DomainError.Of("not_found", "No book with accession number :no.", 404, ("no", no));

    // ----- borrower -----------------------------------------------------------

    public sealed record Borrower(string kind, Guid id, string name, string label);

    /// <summary>
    /// Students are searched before staff, so a code matching both resolves to the student.
    /// </summary>
    public async Task<Borrower> BorrowerAsync(string code)
    {
        await new Authorizer(db).RequireAsync("library.manage");
        // Codes are trimmed and upper-cased before comparing, so "a-12 " and "A-12" are the same
        // code.
        code = (code ?? "").Trim().ToUpperInvariant();
        // The class-and-section text is null when the student has no active enrollment. The label
        // then ends at the separator, because C# concatenation treats null as empty.
        var st = await db.FirstOrDefaultAsync<(Guid id, string full_name, string status, string admission_no, string section)?>(
            """
            SELECT st.id, st.full_name, st.status, st.admission_no, c.name || ' ' || sec.name AS section FROM students st
            LEFT JOIN enrollments e ON e.student_id = st.id AND e.status = 'active' LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id
            WHERE st.campus_id = @c AND st.admission_no = @code LIMIT 1
            """, new { c = db.Campus, code });
        if (st is { } s)
        {
            // A student who is found but not active is refused outright; the search does not fall
            // through to staff with the same number.
            if (s.status != "active")
                throw DomainError.Of("invalid", ":name is no longer studying here.", ("name", s.full_name));
            return new Borrower("student", s.id, s.full_name, s.admission_no + " · " + s.section);
        }
        // Staff are matched only while active, so an inactive staff number ends in the not_found
        // error below.
        var staff = await db.FirstOrDefaultAsync<(Guid id, string full_name, string? designation, string employee_no)?>(
            "SELECT id, full_name, designation, employee_no FROM staff WHERE campus_id = @c AND employee_no = @code AND status = 'active' LIMIT 1",
            new { c = db.Campus, code });
        if (staff is { } t) return new Borrower("staff", t.id, t.full_name, t.employee_no + " · " + t.designation);
        throw DomainError.Of("not_found", "No student or staff member with number :code.", 404, ("code", code));
    }

    // ----- issue --------------------------------------------------------------

    /// <summary>Hand a book out; returns the date it is due back.</summary>
    public async Task<DateOnly> IssueAsync(int accessionNo, string borrowerCode, DateOnly? dueOn = null)
    {
        await new Authorizer(db).RequireAsync("library.manage");
        // The borrower and the rules are resolved before the transaction opens; only the copy and
        // loan checks run under the lock.
        var b = await BorrowerAsync(borrowerCode);
        var r = await RulesAsync();
        var today = Clock.Today();
        // The default due date is today plus loan_days: issued on the 1st with 14 days, it is due
        // on the 15th. Today itself is an allowed due date.
        var due = dueOn ?? today.AddDays(r.loan_days);
        if (due < today) throw new DomainError("invalid", "The return date cannot be in the past.", 422);

        return await db.InTransactionAsync(async () =>
        {
            // Locking the copy means a second desk issuing the same number waits, then sees status
            // issued and is refused.
            var copy = await CopyByNoAsync(accessionNo, lockRow: true);
            if (copy.status != "available")
            {
                // The holder's name is looked up only for an issued copy; a lost or withdrawn copy
                // is reported by its status instead.
                var holder = copy.status == "issued"
                    ? await db.ScalarAsync<string>("SELECT coalesce(s.full_name, t.full_name) FROM library_loans l LEFT JOIN students s ON s.id = l.student_id LEFT JOIN staff t ON t.id = l.staff_id\nWHERE l.copy_id = @id AND l.returned_on IS NULL LIMIT 1", new { id = copy.id })
                    : null;
                throw holder is not null
                    ? DomainError.Of("unavailable", "“:title” (:no) is already issued to :who.", ("title", copy.title), ("no", accessionNo), ("who", holder))
                    : DomainError.Of("unavailable", "“:title” (:no) is :status.", ("title", copy.title), ("no", accessionNo), ("status", copy.status));
            }

            // The column name comes from two fixed literals, which is what makes the interpolation
            // into SQL below possible.
            var col = b.kind == "student" ? "student_id" : "staff_id";
            var open = (await db.QueryAsync<DateOnly>(
                $"SELECT due_on FROM library_loans WHERE {col} = @id AND returned_on IS NULL", new { id = b.id })).ToList();
            if (b.kind == "student")
            {
                // Only students are blocked by an overdue book; staff may borrow with overdue
                // loans.
                if (open.Any(d => d < today))
                    throw DomainError.Of("overdue", ":name has an overdue book. Return it first.", ("name", b.name));
            }
            // The book limit also applies only to students: with max_books 2 and two open loans, a
            // third issue is refused.
            if (b.kind == "student" && open.Count >= r.max_books)
                throw new DomainError("limit", $"{b.name} already has {open.Count} book(s); the limit is {r.max_books}.", 422);

            await db.ExecuteAsync(
                $"""
                INSERT INTO library_loans (id, tenant_id, campus_id, copy_id, {col}, issued_on, due_on, issued_by, created_at, updated_at)
                VALUES (@id, @t, @c, @copy, @who, @on::date, @due::date, @u, now(), now())
                """, new
                {
                    id = Guid.CreateVersion7(), t = db.Tenant, c = db.Campus, copy = copy.id, who = b.id,
                    on = SchoolDates.P(today), due = SchoolDates.P(due), u = db.UserId,
                });
            // The copy status changes in the same transaction as the loan insert, so a failure
            // leaves neither behind.
            await db.ExecuteAsync("UPDATE library_copies SET status = 'issued', updated_at = now() WHERE id = @id", new { id = copy.id });

            await new Audit(db).RecordAsync("library.issued", b.kind, b.id, null, new { accession = accessionNo });
            return due;
        });
    }

    // ----- return -------------------------------------------------------------

    public sealed record Returned(string title, string borrower, int late_days, decimal fine, bool waived);

    /// <summary>
    /// Every day an issued book is kept past its due date costs the campus's fine per day,
    /// up to its cap — recorded as a charge on the student's own account so it is paid with
    /// the fees. A late return by a staff member is noted but not fined.
    /// <paramref name="waiveReason"/> writes the fine off instead of charging it.
    /// </summary>
    public async Task<Returned> ReturnAsync(int accessionNo, string? waiveReason = null, DateOnly? on = null)
    {
        await new Authorizer(db).RequireAsync("library.manage");
        var r = await RulesAsync();
        // A given date lets a return be recorded as of an earlier day, and lateness is measured
        // from that day.
        var day = on ?? Clock.Today();

        return await db.InTransactionAsync(async () =>
        {
            var copy = await CopyByNoAsync(accessionNo, lockRow: true);
            // The open loan is read FOR UPDATE as well; a copy with no open loan cannot be
            // returned.
            var loan = await OpenLoanAsync(copy.id) ?? throw DomainError.Of("not_issued",
                "“:title” (:no) is not issued.", ("title", copy.title), ("no", accessionNo));

            // Late days count whole days past due: due on the 10th and returned on the 13th gives
            // 3. An early return gives 0, not a negative number.
            var late = Math.Max(0, day.DayNumber - loan.due_on.DayNumber);
            // Staff loans are never fined. For students, 3 late days at 5 a day is 15, while 50
            // days would be 250, capped to 200. A cap of 0 becomes long.MaxValue, so the fine is
            // uncapped; the long product avoids int overflow.
            var fine = loan.student_id is null ? 0m
                : Money.Of(Math.Min((long)late * r.fine_per_day, r.fine_cap == 0 ? long.MaxValue : r.fine_cap));
            var reason = (waiveReason ?? "").Trim();
            // A waive reason matters only when the fine is positive; with no fine the status stays
            // "none" and the reason is dropped.
            var status = !Money.IsPositive(fine) ? "none" : reason != "" ? "waived" : "charged";

            Guid? charge = null;
            // A charge is raised only for a charged fine; waived and zero fines leave charge_id
            // null.
            if (status == "charged")
                charge = await RaiseAsync(loan, "LIBFINE", fine, $"Returned {late} day(s) late: {copy.title} ({accessionNo})");

            await db.ExecuteAsync(
                """
                UPDATE library_loans SET returned_on = @d::date, outcome = 'returned', fine = @f, fine_status = @s, waive_reason = @w, charge_id = @ch, returned_by = @u, updated_at = now()
                WHERE id = @id
                """,
                new
                {
                    d = SchoolDates.P(day), f = fine, s = status,
                    w = status == "waived" ? Cut(reason, 200) : null,
                    ch = charge, u = db.UserId, id = loan.id,
                });
            // The copy returns to the shelf in the same transaction that closes the loan.
            await db.ExecuteAsync("UPDATE library_copies SET status = 'available', updated_at = now() WHERE id = @id", new { id = copy.id });

            // The name comes from whichever of the two ids the loan carries; a missing row yields
            // "" in the result.
            var who = loan.student_id is { } s ? await db.ScalarAsync<string>("SELECT full_name FROM students WHERE id = @id", new { id = s })
                                              : await db.ScalarAsync<string>("SELECT full_name FROM staff WHERE id = @id", new { id = loan.staff_id });
            // The waive reason goes in the audit's note field only when the fine was actually
            // waived.
            await new Audit(db).RecordAsync("library.returned", loan.student_id is null ? "staff" : "student",
                loan.student_id ?? loan.staff_id, status == "waived" ? reason : null,
                new { accession = accessionNo, late, fine = Money.Text(fine), fine_status = status });
            return new Returned(copy.title, who ?? "", late, fine, status == "waived");
        });
    }

    /// <summary>
    /// The book is gone: the loan closes lost and, for a student, the book's price — or the
    /// given <paramref name="amount"/> — is charged.
    /// </summary>
    public async Task<decimal> LostAsync(int accessionNo, string? amount = null)
    {
        await new Authorizer(db).RequireAsync("library.manage");
        return await db.InTransactionAsync(async () =>
        {
            var copy = await CopyByNoAsync(accessionNo, lockRow: true);
            var loan = await OpenLoanAsync(copy.id) ?? throw DomainError.Of("not_issued",
                "“:title” (:no) is not issued.", ("title", copy.title), ("no", accessionNo));

            // With no amount given, the book's price is formatted and then goes through the same
            // amount check as a typed value.
            var raw = string.IsNullOrEmpty(amount) ? Money.Text(copy.price) : amount;
            if (!Transport.IsAmount(raw)) throw new DomainError("invalid", "The amount is in rupees.", 422);
            var charge = Money.Of(raw);
            // RaiseAsync returns null for a staff loan or a zero amount, so chargeId may be null
            // here.
            Guid? chargeId = await RaiseAsync(loan, "LIBLOST", charge, $"Lost library book: {copy.title} ({accessionNo})");

            await db.ExecuteAsync(
                """
                UPDATE library_loans SET returned_on = @d::date, outcome = 'lost', fine = @f, fine_status = @s, charge_id = @ch, returned_by = @u, updated_at = now()
                WHERE id = @id
                """,
                new { d = SchoolDates.P(Clock.Today()), f = loan.student_id is not null ? charge : 0m,
                      s = loan.student_id is not null && Money.IsPositive(charge) ? "charged" : "none",
                      ch = chargeId, u = db.UserId, id = loan.id });
            // A lost copy stays in the catalogue with status lost; CatalogueAsync counts it in
            // total but not in available.
            await db.ExecuteAsync("UPDATE library_copies SET status = 'lost', updated_at = now() WHERE id = @id", new { id = copy.id });
            await new Audit(db).RecordAsync("library.lost", loan.student_id is not null ? "student" : "staff",
                loan.student_id ?? loan.staff_id, null, new { accession = accessionNo, amount = Money.Text(charge) });
            return charge;
        });
    }

    private async Task<Guid?> RaiseAsync(LoanRow loan, string headCode, decimal amount, string why)
    {
        // Gives null, and creates no charge, for staff loans or zero amounts; callers rely on this
        // to skip charging.
        if (loan.student_id is not { } student || !Money.IsPositive(amount)) return null;
        // A missing fee head throws inside the caller's transaction, so the whole return or loss
        // is rolled back, not just the charge.
        var head = await db.ScalarAsync<Guid?>("SELECT id FROM fee_heads WHERE code = @code LIMIT 1", new { code = headCode })
            ?? throw DomainError.Of("setup", "The fee head :code is missing — add it in Fees & banks.", ("code", headCode));
        // The fee session comes from the student's active enrollment and stays null without one.
        var session = await db.ScalarAsync<Guid?>(
            "SELECT session_id FROM enrollments WHERE student_id = @s AND status = 'active' LIMIT 1", new { s = student });
        // The reference text joins the head code and the loan id, tying each charge to exactly one
        // loan and kind.
        return await new FeeCharges(db).CreateAsync(student, head, Clock.Today(), amount,
            "library", $"library:{headCode}:{loan.id}", why, sessionId: session);
    }

    /// <summary>
    /// Locks the open loan row and gives null when the copy is not out on loan.
    /// </summary>
    private Task<LoanRow?> OpenLoanAsync(Guid copyId)
        => db.FirstOrDefaultAsync<LoanRow>(
            "SELECT * FROM library_loans WHERE copy_id = @id AND returned_on IS NULL FOR UPDATE", new { id = copyId });

    /// <summary>
    /// A copy that can never be lent again is marked withdrawn, with the reason noted on it.
    /// </summary>
    public async Task WithdrawAsync(int accessionNo, string reason)
    {
        await new Authorizer(db).RequireAsync("library.manage");
        // A reason made only of spaces counts as missing.
        if ((reason ?? "").Trim() == "")
            throw new DomainError("invalid", "Give the reason (worn out, damaged, outdated edition…).", 422);
        // The copy is read and checked before the transaction, with no row lock.
        var copy = await CopyByNoAsync(accessionNo);
        if (copy.status != "available")
            throw new DomainError("invalid", "Only a copy on the shelf can be withdrawn.", 422);

        await db.InTransactionAsync(async () =>
        {
            // The trimmed reason is stored on the copy, cut to 200 characters; the audit below
            // keeps the reason as it was given.
            await db.ExecuteAsync("UPDATE library_copies SET status = 'withdrawn', note = @n, updated_at = now() WHERE id = @id",
                new { n = Cut(reason.Trim(), 200), id = copy.id });
            await new Audit(db).RecordAsync("library.withdrawn", "library_book", copy.book_id, reason, new { accession = accessionNo });
        });
    }

    // ----- the desk -----------------------------------------------------------

    public sealed class LoanRow
    {
        /// <summary>
        /// The columns of library_loans come from SELECT l.*; accession_no, title and the borrower
        /// fields come from the joins in LoanSelect.
        /// </summary>
        public Guid id { get; set; }
        public Guid copy_id { get; set; }
        public Guid? student_id { get; set; }
        public Guid? staff_id { get; set; }
        public DateOnly issued_on { get; set; }
        public DateOnly due_on { get; set; }
        public DateOnly? returned_on { get; set; }
        public string? outcome { get; set; }
        public decimal fine { get; set; }
        public string fine_status { get; set; } = "none";
        public string? waive_reason { get; set; }
        public Guid? charge_id { get; set; }
        public int accession_no { get; set; }
        public string title { get; set; } = "";
        public string? borrower { get; set; }
        public string? borrower_no { get; set; }
        public string? borrower_label { get; set; }
        public DateTime? updated_at { get; set; }
        /// <summary>
        /// late and fine_so_far are not columns: DeskAsync computes them for overdue rows only, and
        /// they stay 0 on every other list.
        /// </summary>
        public int late { get; set; }
        public int fine_so_far { get; set; }
    }

    /// <summary>
    /// copies counts every status except withdrawn; issued, available and lost are counted
    /// separately.
    /// </summary>
    public sealed record DeskCounts(long titles, long copies, long issued, long available, long lost);
    public sealed record Desk(IReadOnlyList<LoanRow> overdue, IReadOnlyList<LoanRow> due_today,
        IReadOnlyList<LoanRow> recent, DeskCounts counts, decimal fines_month, Rules rules);

    public async Task<Desk> DeskAsync()
    {
        await new Authorizer(db).RequireAsync("library.manage");
        var today = Clock.Today();
        var r = await RulesAsync();
        var args = new { c = db.Campus, d = SchoolDates.P(today) };

        // Overdue means due strictly before today and not returned, listed oldest due date first.
        var overdue = (await db.QueryAsync<LoanRow>(LoanSelect + " AND l.returned_on IS NULL AND l.due_on < @d::date ORDER BY l.due_on", args)).ToList();
        foreach (var l in overdue)
        {
            // A loan due on the 1st, seen on the 5th, shows 4 days late.
            l.late = today.DayNumber - l.due_on.DayNumber;
            // Same formula as ReturnAsync, kept as int: a zero cap becomes int.MaxValue, so the
            // cast cannot overflow. With 4 days at 5 a day and a cap of 200, the fine shown is 20.
            l.fine_so_far = l.student_id is null ? 0 : (int)Math.Min((long)l.late * r.fine_per_day, r.fine_cap == 0 ? int.MaxValue : r.fine_cap);
        }
        // Loans due back today, not yet returned, listed in title order.
        var dueToday = (await db.QueryAsync<LoanRow>(LoanSelect + " AND l.returned_on IS NULL AND l.due_on = @d::date ORDER BY b.title", args)).ToList();
        // The 15 most recently changed loans, open or closed, since a return or a loss also
        // updates updated_at.
        var recent = (await db.QueryAsync<LoanRow>(LoanSelect + " ORDER BY l.updated_at DESC LIMIT 15", args)).ToList();

        // Statuses with no copies are missing from the dictionary, so the lookups below default to
        // 0.
        var counts = (await db.QueryAsync<(string status, long n)>("SELECT status, count(*) FROM library_copies WHERE campus_id = @c GROUP BY status", args))
            .ToDictionary(x => x.status, x => x.n);
        var titles = await db.ScalarAsync<long>("SELECT count(*) FROM library_books WHERE campus_id = @c", args);

        // The first day of the current month: on 17 March this is 1 March.
        var month = new DateOnly(today.Year, today.Month, 1);
        // Sums fines closed from the month's first day with status charged, which includes
        // lost-book charges that LostAsync marks as charged.
        var fines = await db.ScalarAsync<decimal>(
            "SELECT coalesce(sum(fine), 0) FROM library_loans WHERE campus_id = @c AND fine_status = 'charged' AND returned_on >= @m::date",
            new { c = db.Campus, m = SchoolDates.P(month) });

        // The total of copies adds up every status except withdrawn, so lost copies still count in
        // it.
        return new Desk(overdue, dueToday, recent,
            new DeskCounts(titles, counts.Where(x => x.Key != "withdrawn").Sum(x => x.Value),
                counts.GetValueOrDefault("issued"), counts.GetValueOrDefault("available"), counts.GetValueOrDefault("lost")),
            Money.Of(fines), r);
    }

    /// <summary>One student's own loans — their books, current and past — for their page.</summary>
    public async Task<IReadOnlyList<StudentLoan>> ForStudentAsync(Guid studentId, int limit = 10)
        => (await db.QueryAsync<StudentLoan>(
            """
            SELECT l.issued_on, l.due_on, l.returned_on, l.outcome, l.fine, l.fine_status, c.accession_no, b.title, b.author
            FROM library_loans l JOIN library_copies c ON c.id = l.copy_id JOIN library_books b ON b.id = c.book_id
            WHERE l.student_id = @s ORDER BY l.returned_on IS NOT NULL, l.due_on DESC LIMIT @n
            """, new { s = studentId, n = limit })).ToList();

    /// <summary>
    /// A student's view of one loan: the book, its dates, the outcome and any fine with its status.
    /// </summary>
    public sealed class StudentLoan
    {
        public string title { get; set; } = "";
        public DateOnly issued_on { get; set; }
        public DateOnly due_on { get; set; }
        public DateOnly? returned_on { get; set; }
        public string? outcome { get; set; }
        public decimal fine { get; set; }
        public string fine_status { get; set; } = "";
        public int accession_no { get; set; }
        public string? author { get; set; }
    }

    /// <summary>
    /// The text ends with the WHERE on campus, so each caller appends "AND …" conditions and its
    /// own ORDER BY. Students get their admission number and class-and-section label, staff their
    /// employee number and designation.
    /// </summary>
    private const string LoanSelect = """
        SELECT l.*, c.accession_no, b.title, coalesce(s.full_name, t.full_name) AS borrower, coalesce(s.admission_no, t.employee_no) AS borrower_no,
               coalesce(k.name || ' ' || sec.name, t.designation) AS borrower_label
        FROM library_loans l JOIN library_copies c ON c.id = l.copy_id JOIN library_books b ON b.id = c.book_id
        LEFT JOIN students s ON s.id = l.student_id LEFT JOIN staff t ON t.id = l.staff_id
        LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active' LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes k ON k.id = sec.class_id
        WHERE l.campus_id = @c
        """;

    /// <summary>
    /// Cuts a string to at most n characters and returns it unchanged when it is already short
    /// enough.
    /// </summary>
    private static string? Cut(string s, int n) => s.Length <= n ? s : s[..n];
    /// <summary>An ISBN arrives in either the 10-digit or the 13-digit form — only its digits and the check letter X are kept.</summary>
    [GeneratedRegex(@"[^0-9Xx]")] private static partial Regex IsbnChars();
    /// <summary>
    /// Treats null, empty and whitespace alike as null; anything else is stored trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;
}
