/*
 * Turns each desk operation into one HTTP request on a shared ApiClient. A method builds a
 * relative path, escapes its query values, shapes an anonymous object with snake_case member names
 * as the body, and returns the client's task typed to the reply record. The only state is the
 * client given to the constructor, reached through both the _http field and the Http property, so
 * every call shares whatever that client holds and nothing is cached here. Dates leave as
 * yyyy-MM-dd, money as invariant two-decimal text and files as base64, while paged reads fold in a
 * PageQuery, usually a fresh one when none is given. A few calls add an idempotency key or
 * ApiClient.LongRequestTimeout, and a few unwrap the reply (Items, Layout) or return raw bytes for
 * the caller to save.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Client.Http;

namespace DraraRix.Client;

/// <summary>
/// The desktop's calls, one named method per job. Every method is a thin mapping to one server
/// endpoint; nothing here makes its own decisions.
/// </summary>
public sealed class DraraRixApi
{
    /// <summary>
    /// Escapes one value for the accounts query strings, turning null into "" first. An unset month
    /// or kind therefore still travels as "month=" with nothing after it rather than being left
    /// out. Uri.EscapeDataString percent-encodes reserved characters, so a value containing "&amp;"
    /// or "=" cannot split into a second parameter; "a&amp;b" travels as "a%26b".
    /// </summary>
    private static string AccQ(string v) => Uri.EscapeDataString(v ?? "");

    /// <summary>Cash and bank accounts for the month, the chart of heads, and any payables outstanding.</summary>
    public Task<AccountsOverview> AccountsAsync(string? month = null, string? kind = null, CancellationToken ct = default) =>
        Http.GetAsync<AccountsOverview>($"accounts?month={AccQ(month)}&kind={AccQ(kind)}", ct);

    /// <summary>
    /// Records a cash or bank voucher; with a bill file attached, keeps it against the voucher. The file
    /// is base64 in the post's body.
    /// </summary>
    public Task<VoucherSaved> RecordVoucherAsync(NewVoucher v, CancellationToken ct = default) =>
        Http.PostAsync<VoucherSaved>("accounts/vouchers", new
        {
            kind = v.Kind,
            head_id = v.HeadId,
            method = v.Method,
            entry_date = v.EntryDate,
            amount = v.Amount,
            party = v.Party,
            reference = v.Reference,
            note = v.Note,
            attachment_base64 = v.Bill is { Length: > 0 } ? Convert.ToBase64String(v.Bill) : null,
            attachment_name = v.BillFileName,
        }, ct: ct);

    /// <summary>One voucher — its numbers, its account and its bill.</summary>
    public Task<VoucherDetail> VoucherAsync(string voucherId, CancellationToken ct = default) =>
        Http.GetAsync<VoucherDetail>($"accounts/vouchers/{voucherId}", ct);

    /// <summary>Voids a voucher, reversing what it recorded.</summary>
    public Task<VoucherVoided> VoidVoucherAsync(string voucherId, string reason, CancellationToken ct = default) =>
        Http.PostAsync<VoucherVoided>($"accounts/vouchers/{voucherId}/void", new { reason }, ct: ct);

    /// <summary>Issues the frozen copy of a voucher.</summary>
    public Task<AccountsDocumentPrinted> PrintVoucherAsync(string voucherId, CancellationToken ct = default) =>
        Http.PostAsync<AccountsDocumentPrinted>($"accounts/vouchers/{voucherId}/print", new { }, ct: ct);

    /// <summary>
    /// The bill the voucher has on file — the bytes behind the attachment endpoint, loaded with the
    /// caller's session.
    /// </summary>
    public Task<byte[]> VoucherBillAsync(string voucherId, CancellationToken ct = default) =>
        Http.GetBytesAsync($"accounts/vouchers/{voucherId}/attachment", true, ct);

    /// <summary>
    /// The cash or bank book between two dates — the running balance is the server's to work out and
    /// this only lays it out.
    /// </summary>
    public Task<AccountsBookPage> AccountsBookAsync(string book = "cash", string? from = null,
        string? to = null, PageQuery? page = null, CancellationToken ct = default) =>
        Http.GetAsync<AccountsBookPage>(
            $"accounts/book?book={AccQ(book)}&from={AccQ(from)}&to={AccQ(to)}"
            + (page == null ? "" : "&" + page.ToQueryString()), ct);

    /// <summary>The month's vouchers as records, of one kind or of one head, paged.</summary>
    public Task<PagedList<VoucherRow>> AccountVouchersAsync(string? month = null, string? kind = null,
        string? headId = null, PageQuery? page = null, CancellationToken ct = default) =>
        Http.GetAsync<PagedList<VoucherRow>>(
            $"accounts/vouchers?month={AccQ(month)}&kind={AccQ(kind)}"
            + (string.IsNullOrEmpty(headId) ? "" : $"&head={AccQ(headId)}")
            + $"&{(page ?? new PageQuery()).ToQueryString()}", ct);

    /// <summary>Issues the printable copy of the cash or bank book for the period.</summary>
    public Task<AccountsDocumentPrinted> PrintAccountsBookAsync(string book, string? from = null, string? to = null, CancellationToken ct = default) =>
        Http.PostAsync<AccountsDocumentPrinted>("accounts/book/print", new { book, from, to }, ct: ct);

    /// <summary>The income statement between two dates — income against expenditure.</summary>
    public Task<StatementPage> IncomeStatementAsync(string? from = null, string? to = null, CancellationToken ct = default) =>
        Http.GetAsync<StatementPage>($"accounts/statement?from={AccQ(from)}&to={AccQ(to)}", ct);

    /// <summary>
    /// The owner's selected-period statement: every campus's income against expenditure side by side
    /// and their total.
    /// </summary>
    public Task<ConsolidatedPage> ConsolidatedStatementAsync(string? from = null, string? to = null,
        CancellationToken ct = default) =>
        Http.GetAsync<ConsolidatedPage>($"accounts/statement/all?from={AccQ(from)}&to={AccQ(to)}", ct);

    /// <summary>Issues the printable income statement.</summary>
    public Task<AccountsDocumentPrinted> PrintIncomeStatementAsync(string? from = null, string? to = null, CancellationToken ct = default) =>
        Http.PostAsync<AccountsDocumentPrinted>("accounts/statement/print", new { from, to }, ct: ct);

    /// <summary>What the school owns, and what each of it has cost so far.</summary>
    public Task<FixedAssetsPage> FixedAssetsAsync(int? fy = null, string? category = null, CancellationToken ct = default, PageQuery? page = null) =>
        Http.GetAsync<FixedAssetsPage>(
            $"accounts/assets?{(page ?? new PageQuery()).ToQueryString()}&category={AccQ(category)}{(fy is int a ? "&fy=" + a.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")}", ct);

    /// <summary>Registers a fixed asset; the depreciation figures come from the server's rules.</summary>
    public Task<AssetSaved> AddFixedAssetAsync(NewFixedAsset a, CancellationToken ct = default) =>
        Http.PostAsync<AssetSaved>("accounts/assets", new
        {
            name = a.Name,
            category = a.Category,
            bought_on = a.BoughtOn,
            cost = a.Cost,
            residual = a.Residual,
            method = a.Method,
            rate = a.Rate,
            location = a.Location,
            supplier = a.Supplier,
            pay = a.Pay,
        }, ct: ct);

    /// <summary>Corrects a register entry's name or location.</summary>
    public Task<AssetSaved> RelabelFixedAssetAsync(string assetId, string name, string location, CancellationToken ct = default) =>
        Http.PostAsync<AssetSaved>($"accounts/assets/{assetId}", new { name, location }, ct: ct);

    /// <summary>Puts an asset off the register — by sale or by write-off.</summary>
    public Task<AssetDisposed> DisposeFixedAssetAsync(string assetId, string disposedOn,
        string amount, string note, string method = "cash", CancellationToken ct = default) =>
        Http.PostAsync<AssetDisposed>($"accounts/assets/{assetId}/dispose",
            new { disposed_on = disposedOn, amount, note, method }, ct: ct);

    /// <summary>Issues the frozen copy of the fixed-asset schedule.</summary>
    public Task<AccountsDocumentPrinted> PrintFixedAssetsAsync(int? fy = null, string? category = null, CancellationToken ct = default) =>
        Http.PostAsync<AccountsDocumentPrinted>("accounts/assets/print", new { fy, category }, ct: ct);

    /// <summary>The cash budget for the financial year and what has actually come in and gone out against it.</summary>
    public Task<BudgetPage> BudgetAsync(int? fy = null, CancellationToken ct = default) =>
        Http.GetAsync<BudgetPage>($"accounts/budget{(fy is { } a ? "?fy=" + a.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")}", ct);

    /// <summary>Saves the budget head by head, amounts keyed by head id.</summary>
    public Task<BudgetSaved> SaveBudgetAsync(int fy, IReadOnlyDictionary<string, string> amounts, CancellationToken ct = default) =>
        Http.PostAsync<BudgetSaved>("accounts/budget", new { fy, amount = amounts }, ct: ct);

    /// <summary>The chart of accounts offered on every voucher.</summary>
    public Task<HeadsPage> AccountHeadsAsync(CancellationToken ct = default) =>
        Http.GetAsync<HeadsPage>("accounts/heads", ct);

    /// <summary>Registers a new head or renames one.</summary>
    public Task<HeadSaved> SaveAccountHeadAsync(string? headId, string kind, string name,
        bool active = true, CancellationToken ct = default) =>
        Http.PostAsync<HeadSaved>("accounts/heads", new { id = headId, kind, name, active }, ct: ct);

    /// <summary>
    /// Escapes query values for the inquiry, board, transport, library, store and hostel calls,
    /// with null mapped to "" as in the accounts helper. Filters such as status, source or find are
    /// therefore present on every request, empty when unset, and spaces arrive as %20.
    /// </summary>
    private static string SvcQ(string v) => Uri.EscapeDataString(v ?? "");

    /// <summary>The campus's inquiries, one page a list; the total counts every one the filters match, not this page.</summary>
    public Task<InquiriesPage> InquiriesAsync(string? view = null, string? status = null,
        string? source = null, string? q = null, CancellationToken ct = default) =>
        InquiriesAsync(view, status, source, new PageQuery(Q: q), ct);

    /// <summary>
    /// This is the paged overload that the convenience overload above forwards to after folding its
    /// free-text q into new PageQuery(Q: q). view, status and source are sent on every request,
    /// empty when null, and the page query's own text follows the last "&amp;". A caller that needs
    /// paging settings other than that record's defaults calls this overload directly.
    /// </summary>
    public Task<InquiriesPage> InquiriesAsync(string? view, string? status, string? source,
        PageQuery page, CancellationToken ct = default) =>
        Http.GetAsync<InquiriesPage>(
            $"inquiries?view={SvcQ(view)}&status={SvcQ(status)}&source={SvcQ(source)}&{page.ToQueryString()}", ct);

    /// <summary>Logs a new inquiry at the desk.</summary>
    public Task<InquirySaved> CreateInquiryAsync(NewInquiry i, CancellationToken ct = default) =>
        Http.PostAsync<InquirySaved>("inquiries", new
        {
            child_name = i.ChildName,
            parent_name = i.ParentName,
            phone = i.Phone,
            source = i.Source,
            class_id = i.ClassId,
            gender = i.Gender,
            date_of_birth = i.DateOfBirth,
            alt_phone = i.AltPhone,
            area = i.Area,
            previous_school = i.PreviousSchool,
            referred_by = i.ReferredBy,
            notes = i.Notes,
            follow_up_on = i.FollowUpOn,
        }, ct: ct);

    /// <summary>One inquiry — its details and its follow-up trail, one request.</summary>
    public Task<InquiryPage> InquiryAsync(string id, CancellationToken ct = default) =>
        Http.GetAsync<InquiryPage>($"inquiries/{id}", ct);

    /// <summary>Moves an inquiry and records the contact in its feed; only the fields given are sent.</summary>
    public Task<InquiryUpdated> UpdateInquiryAsync(string id, InquiryFollowUp f, CancellationToken ct = default)
    {
        // The body is a string dictionary rather than an anonymous object, so a field left unset
        // is absent from the JSON instead of appearing with a null value.
        var body = new Dictionary<string, string>();
        // Put skips only null, so an empty string is still stored and sent. Passing "" clears
        // nothing on the client side and is distinct from passing null: with Status "" and Body
        // null the body becomes {"status": ""} with no body key.
        void Put(string k, string? v) { if (v != null) body[k] = v; }
        // Each key is written at most once, so the order of these calls has no effect on the
        // request; the eight Put calls cover every field the follow-up record offers.
        Put("kind", f.Kind); Put("body", f.Body); Put("status", f.Status);
        Put("follow_up_on", f.FollowUpOn); Put("visit_at", f.VisitAt);
        // The test score travels as text like every other value in this dictionary, and the client
        // does not check that it is numeric.
        Put("test_at", f.TestAt); Put("test_score", f.TestScore);
        // A lost reason is sent only when the caller fills it, the same as any other field;
        // nothing here ties it to a particular status value.
        Put("lost_reason", f.LostReason);
        // This posts to the same inquiries/{id} path that InquiryAsync reads with GET. A follow-up
        // whose fields are all null posts an empty JSON object.
        return Http.PostAsync<InquiryUpdated>($"inquiries/{id}", body, ct: ct);
    }

    /// <summary>The sections to register into and what the admission form needs for this inquiry.</summary>
    public Task<InquiryAdmission> InquiryAdmissionAsync(string id, CancellationToken ct = default) =>
        Http.GetAsync<InquiryAdmission>($"inquiries/{id}/admission", ct);

    /// <summary>Converts an inquiry into an admitted student.</summary>
    public Task<StudentAdmitted> AdmitFromInquiryAsync(string inquiryId, NewAdmission a, CancellationToken ct = default) =>
        Http.PostAsync<StudentAdmitted>($"inquiries/{inquiryId}/admit", new
        {
            full_name = a.FullName,
            full_name_ur = a.FullNameUr,
            father_name = a.FatherName,
            gender = a.Gender,
            date_of_birth = a.DateOfBirth,
            b_form_no = a.BFormNo,
            previous_school = a.PreviousSchool,
            section_id = a.SectionId,
            roll_no = a.RollNo,
            subject_group = a.SubjectGroup,
            admitted_on = a.AdmittedOn,
            family_id = a.FamilyId,
            family_name = a.FamilyName,
            guardian_ids = a.GuardianIds,
            guardian = a.Guardian is { } g
                ? new { full_name = g.FullName, relation = g.Relation, phone = g.Phone, cnic = g.Cnic }
                : null,
            rights = a.Rights,
        }, ct: ct);

    /// <summary>
    /// Turns a set of section ids into repeated "sections=" pairs joined by "&amp;": ids "a" and
    /// "b" give "sections=a&amp;sections=b". A null or empty set gives "", which leaves the
    /// board-registration paths ending in a bare "?". Each id goes through SvcQ, so a null id
    /// inside the set becomes an empty "sections=" pair rather than an exception.
    /// </summary>
    private static string SvcSections(IEnumerable<string>? ids) =>
        string.Join("&", (ids ?? Array.Empty<string>()).Select(i => "sections=" + SvcQ(i)));

    /// <summary>The register's rows for the given sections and the completeness counts the board's paperwork needs.</summary>
    public Task<BoardRegistrationPage> BoardRegistrationAsync(IEnumerable<string>? sectionIds = null,
        CancellationToken ct = default) =>
        Http.GetAsync<BoardRegistrationPage>("board-registration?" + SvcSections(sectionIds), ct);

    /// <summary>Completes one student's board details.</summary>
    public Task<ServiceSaved> SaveBoardDetailsAsync(string studentId, string? religion,
        string? nationality, string? address, CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>($"board-registration/students/{studentId}",
            new { religion, nationality, address }, ct: ct);

    /// <summary>
    /// The hand-off file for the board's importer, written to disk by the caller. Raw bytes out of
    /// this method because writing them is the desk's act, not the API's.
    /// </summary>
    public async Task<byte[]> BoardCsvAsync(IEnumerable<string> sectionIds,
        CancellationToken ct = default) =>
        await Http.GetBytesAsync("board-registration/csv?" + SvcSections(sectionIds), false, ct);

    /// <summary>One ZIP of every listed student's registration photo.</summary>
    public async Task<byte[]> BoardPhotosAsync(IEnumerable<string> sectionIds,
        CancellationToken ct = default) =>
        await Http.GetBytesAsync("board-registration/photos?" + SvcSections(sectionIds), false, ct);

    /// <summary>The route register — paged rows.</summary>
    public Task<TransportRoutes> TransportRoutesAsync(CancellationToken ct = default, PageQuery? page = null) =>
        Http.GetAsync<TransportRoutes>($"transport/routes?{(page ?? new PageQuery()).ToQueryString()}", ct);

    /// <summary>
    /// Builds the route body in one place so that creating and amending a route send the same
    /// eleven fields; SaveRouteAsync varies only the path. The return type is object because an
    /// anonymous type cannot be named in a signature, and the serializer still sees the runtime
    /// shape.
    /// </summary>
    private static object SvcRouteBody(TransportRouteInput r) => new
    {
        name = r.Name,
        capacity = r.Capacity,
        monthly_fee = r.MonthlyFee,
        vehicle_kind = r.VehicleKind,
        vehicle_no = r.VehicleNo,
        driver_name = r.DriverName,
        driver_phone = r.DriverPhone,
        driver_cnic = r.DriverCnic,
        attendant_name = r.AttendantName,
        is_active = r.IsActive,
    };

    /// <summary>Creates (id null) or amends a route.</summary>
    public Task<ServiceSaved> SaveRouteAsync(string? routeId, TransportRouteInput r,
        CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>(
            routeId == null ? "transport/routes" : $"transport/routes/{routeId}",
            SvcRouteBody(r), ct: ct);

    /// <summary>One route with its ordered stops and its current riders, riders paged.</summary>
    public Task<TransportRoutePage> TransportRouteAsync(string routeId, string? q = null,
        CancellationToken ct = default, PageQuery? riders = null)
        => Http.GetAsync<TransportRoutePage>(
            $"transport/routes/{routeId}?{(riders ?? new PageQuery()).ToQueryString()}&find={SvcQ(q)}", ct);

    /// <summary>Replaces a route's whole stop list in the order sent.</summary>
    public Task<StopsSaved> SaveStopsAsync(string routeId, IReadOnlyList<TransportStopInput> stops,
        CancellationToken ct = default) =>
        Http.PostAsync<StopsSaved>($"transport/routes/{routeId}/stops",
            new { stops = stops.Select(s => new { id = s.Id, name = s.Name, pickup_at = s.PickupAt, drop_at = s.DropAt, monthly_fee = s.MonthlyFee }) },
            ct: ct);

    /// <summary>Puts a student on a route for a trip, from a stop when one is named.</summary>
    public Task<ServiceSaved> AssignTransportAsync(string routeId, string studentId,
        string? stopId, string trip = "both", string? startsOn = null,
        string? monthlyFee = null, CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>($"transport/routes/{routeId}/riders",
            new { student_id = studentId, stop_id = stopId, trip, starts_on = startsOn, monthly_fee = monthlyFee }, ct: ct);

    /// <summary>Takes a rider off the route.</summary>
    public Task<TransportEnded> EndTransportAsync(string assignmentId, string? lastDay = null,
        CancellationToken ct = default) =>
        Http.PostAsync<TransportEnded>($"transport/assignments/{assignmentId}/end", new { last_day = lastDay }, ct: ct);

    /// <summary>Hands out the route's driver list, frozen — vehicle, the riders and their pick-up stops.</summary>
    public Task<DriverListPrinted> PrintDriverListAsync(string routeId, CancellationToken ct = default) =>
        Http.PostAsync<DriverListPrinted>($"transport/routes/{routeId}/print", new { }, ct: ct);

    /// <summary>A student's route, stop and active trips.</summary>
    public Task<StudentTransport> StudentTransportAsync(string studentId, CancellationToken ct = default) =>
        Http.GetAsync<StudentTransport>($"students/{studentId}/transport", ct);

    /// <summary>Everything the counter needs before anyone hands a book across.</summary>
    public Task<LibraryDesk> LibraryDeskAsync(CancellationToken ct = default) =>
        Http.GetAsync<LibraryDesk>("library/desk", ct);

    /// <summary>What this borrower owes and holds against the rules that apply to them.</summary>
    public Task<LibraryBorrower> LibraryBorrowerAsync(string code, CancellationToken ct = default) =>
        Http.GetAsync<LibraryBorrower>($"library/borrowers/{SvcQ(code)}", ct);

    /// <summary>Lends the copy on this accession number to that code.</summary>
    public Task<LibraryIssued> IssueBookAsync(int accessionNo, string borrower,
        string? dueOn = null, CancellationToken ct = default) =>
        Http.PostAsync<LibraryIssued>("library/issue",
            new { accession_no = accessionNo, borrower, due_on = dueOn }, ct: ct);

    /// <summary>Takes the copy on this accession number back and prices whatever it owes; any fine may be waived with its reason.</summary>
    public Task<LibraryReturned> ReturnBookAsync(int accessionNo, string? waiveReason = null,
        CancellationToken ct = default) =>
        Http.PostAsync<LibraryReturned>("library/return",
            new { accession_no = accessionNo, waive_reason = waiveReason }, ct: ct);

    /// <summary>Takes a book the borrower cannot return and charges what it cost.</summary>
    public Task<LibraryLost> BookLostAsync(int accessionNo, string? amount = null,
        CancellationToken ct = default) =>
        Http.PostAsync<LibraryLost>("library/lost", new { accession_no = accessionNo, amount }, ct: ct);

    /// <summary>The school's books, each with its copies, one page of titles.</summary>
    public Task<LibraryCatalogue> LibraryCatalogueAsync(string? q = null, string? category = null,
        CancellationToken ct = default, PageQuery? page = null) =>
        Http.GetAsync<LibraryCatalogue>($"library/catalogue?{((page ?? new PageQuery()) with { Q = q }).ToQueryString()}"
            + $"&category={SvcQ(category)}", ct);

    /// <summary>Catalogues a book and puts some copies onto the shelf; filling a known id adds to its stock rather than replacing it.</summary>
    public Task<BooksAdded> AddBooksAsync(LibraryNewBook b, CancellationToken ct = default) =>
        Http.PostAsync<BooksAdded>("library/books", new
        {
            book_id = b.BookId,
            copies = b.Copies,
            title = b.Title,
            author = b.Author,
            publisher = b.Publisher,
            isbn = b.Isbn,
            category = b.Category,
            language = b.Language,
            shelf = b.Shelf,
            price = b.Price,
        }, ct: ct);

    /// <summary>Takes one copy out of circulation, and says why.</summary>
    public Task<ServiceSaved> WithdrawCopyAsync(int accessionNo, string reason,
        CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>("library/withdraw", new { accession_no = accessionNo, reason }, ct: ct);

    /// <summary>Saves the lending policy.</summary>
    public Task<LibraryRulesSaved> SaveLibraryRulesAsync(LibraryRules r, CancellationToken ct = default) =>
        Http.PostAsync<LibraryRulesSaved>("library/rules", new
        {
            loan_days = r.LoanDays,
            max_books = r.MaxBooks,
            fine_per_day = r.FinePerDay,
            fine_cap = r.FineCap,
        }, ct: ct);

    /// <summary>What one student has out and any fine still owing.</summary>
    public Task<IReadOnlyList<LibraryStudentLoan>> StudentLibraryAsync(string studentId, CancellationToken ct = default) =>
        Http.GetAsync<IReadOnlyList<LibraryStudentLoan>>($"students/{studentId}/library", ct);

    /// <summary>Stock and what it is worth, in selling prices and in cost.</summary>
    public Task<StorePage> StoreAsync(string? q = null, string? category = null, bool low = false,
        CancellationToken ct = default, PageQuery? page = null) =>
        Http.GetAsync<StorePage>(
            $"store?{((page ?? new PageQuery()) with { Q = q }).ToQueryString()}&category={SvcQ(category)}&low={(low ? "true" : "false")}",
            ct);

    /// <summary>Adds an item, or renames and re-prices one already in the catalogue.</summary>
    public Task<ServiceSaved> SaveStoreItemAsync(string? itemId, StoreItemInput i,
        CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>(
            itemId == null ? "store/items" : $"store/items/{itemId}",
            new
            {
                code = i.Code,
                name = i.Name,
                sale_price = i.SalePrice,
                category = i.Category,
                cost_price = i.CostPrice,
                unit = i.Unit,
                reorder_level = i.ReorderLevel,
                is_active = i.IsActive,
            },
            ct: ct);

    /// <summary>Stock coming in, optionally buying it — the amount and where it paid from, together.</summary>
    public Task<ServiceSaved> ReceiveStockAsync(string itemId, int qty,
        string? unitCost = null, string? reference = null, string? paidFrom = null,
        string? supplier = null, CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>($"store/items/{itemId}/receive",
            new { qty, unit_cost = unitCost, reference, paid_from = paidFrom, supplier }, ct: ct);

    /// <summary>A write-off, spoilage or a stocktake correction; the reason is kept.</summary>
    public Task<ServiceSaved> AdjustStockAsync(string itemId, int qty, string reason,
        CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>($"store/items/{itemId}/adjust", new { qty, reason }, ct: ct);

    /// <summary>Sells to a child's account.</summary>
    public Task<StoreSold> SellAsync(string admissionNo, IReadOnlyDictionary<string, int> qty,
        CancellationToken ct = default) =>
        Http.PostAsync<StoreSold>("store/sell", new { admission_no = admissionNo, qty }, ct: ct);

    /// <summary>The movements behind the stock, optionally one item's own; the first page of them.</summary>
    public async Task<IReadOnlyList<StoreMove>> StoreMovesAsync(string? itemId = null, CancellationToken ct = default) =>
        (await StoreMovementsAsync(new PageQuery(1, 100), itemId, ct)).Items;

    /// <summary>
    /// This is the paged movement read; StoreMovesAsync calls it with new PageQuery(1, 100) and
    /// keeps only that page's Items. The item filter is appended only when itemId is not null. A
    /// null itemId lists movements across items, while an empty string still sends "&amp;item="
    /// with no value.
    /// </summary>
    public Task<PagedList<StoreMove>> StoreMovementsAsync(PageQuery page, string? itemId = null, CancellationToken ct = default) =>
        Http.GetAsync<PagedList<StoreMove>>(
            $"store/moves?{page.ToQueryString()}" + (itemId == null ? "" : "&item=" + SvcQ(itemId)), ct);

    /// <summary>Rooms, the boarders in them, and who is out.</summary>
    public Task<HostelPage> HostelAsync(string? q = null,
        string? outFor = null, CancellationToken ct = default, PageQuery? rooms = null) =>
        Http.GetAsync<HostelPage>(
            $"hostel?{(rooms ?? new PageQuery()).ToQueryString()}&find={SvcQ(q)}"
            + (outFor == null ? "" : "&out=" + SvcQ(outFor)), ct);

    /// <summary>The outpass register, paged.</summary>
    public Task<PagedList<HostelOutpass>> HostelOutpassesAsync(PageQuery page, CancellationToken ct = default) =>
        Http.GetAsync<PagedList<HostelOutpass>>($"hostel/outpasses?{page.ToQueryString()}", ct);

    /// <summary>Creates (id null) or amends a room.</summary>
    public Task<ServiceSaved> SaveRoomAsync(string? roomId, HostelRoomInput r,
        CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>(
            roomId == null ? "hostel/rooms" : $"hostel/rooms/{roomId}",
            new { name = r.Name, gender = r.Gender, beds = r.Beds, monthly_fee = r.MonthlyFee, block = r.Block, is_active = r.IsActive }, ct: ct);

    /// <summary>Takes a boarder on.</summary>
    public Task<ServiceSaved> GiveBedAsync(string studentId, string roomId, int? bedNo = null,
        string? startsOn = null, string? monthlyFee = null, CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>("hostel/stays",
            new { student_id = studentId, room_id = roomId, bed_no = bedNo, starts_on = startsOn, monthly_fee = monthlyFee }, ct: ct);

    /// <summary>Ends a boarder's stay through the last night they actually had.</summary>
    public Task<ServiceSaved> LeaveHostelAsync(string stayId, string? lastNight = null,
        CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>($"hostel/stays/{stayId}/leave", new { last_night = lastNight }, ct: ct);

    /// <summary>Hands over a boarder, with the guardian's declared name and CNIC and when they are back.</summary>
    public Task<ServiceSaved> IssueOutpassAsync(HostelOutpassInput o, CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>("hostel/outpasses", new
        {
            student_id = o.StudentId,
            guardian_id = o.GuardianId,
            taken_by = o.TakenBy,
            taken_by_cnic = o.TakenByCnic,
            reason = o.Reason,
            out_at = o.OutAt,
            due_back_at = o.DueBackAt,
        }, ct: ct);

    /// <summary>Records that the child is back.</summary>
    public Task<ServiceSaved> MarkBackAsync(string outpassId, CancellationToken ct = default) =>
        Http.PostAsync<ServiceSaved>($"hostel/outpasses/{outpassId}/back", new { }, ct: ct);
    /// <summary>
    /// This is the one client every call goes through. The constructor sets it and nothing here
    /// reassigns it, so whatever state ApiClient holds is shared by every request made through this
    /// instance.
    /// </summary>
    private readonly ApiClient _http;

    /// <summary>
    /// Takes the client as given and holds nothing else, so two DraraRixApi objects built over the
    /// same ApiClient behave identically.
    /// </summary>
    public DraraRixApi(ApiClient http) => _http = http;

    /// <summary>
    /// Exposes the same object as _http. The accounts, inquiry and service calls near the top use
    /// this property and the rest use the field, which makes no difference because both reach one
    /// client. Outside code can also use it for a request that no method here covers.
    /// </summary>
    public ApiClient Http => _http;

    /// <summary>
    /// A plain GET of campus/hello with no query and no body, typed as CampusHello.
    /// </summary>
    public Task<CampusHello> HelloAsync(CancellationToken ct = default)
        => _http.GetAsync<CampusHello>("campus/hello", ct);

    /// <summary>Signs a staff member in.</summary>
    public Task<TokenIssued> SignInAsync(string login, string password, string deviceName,
        CancellationToken ct = default)
        => _http.PostAsync<TokenIssued>("auth/token",
            new { login, password, device_name = deviceName }, ct: ct);

    /// <summary>
    /// This takes no identifier, like the other "me/..." paths here (locale, attendance, leave,
    /// check, menu). What it returns depends only on the identity the client's requests carry, not
    /// on any argument.
    /// </summary>
    public Task<Me> MeAsync(CancellationToken ct = default)
        => _http.GetAsync<Me>("me", ct);

    /// <summary>
    /// Remembers the language the desk is in; send an empty string to fall back to the school's.
    /// </summary>
    public Task<JsonElement> SetLocaleAsync(string locale, CancellationToken ct = default)
        => _http.PostAsync<JsonElement>("me/locale", new { locale }, ct: ct);

    /// <summary>
    /// Trades the staff session for a one-time ticket to open one page of the web printing surface.
    /// </summary>
    public Task<Handoff> HandoffAsync(string to = "/app", CancellationToken ct = default)
        => _http.PostAsync<Handoff>("session/handoff", new { to }, ct: ct);

    /// <summary>
    /// The search text is escaped with Uri.EscapeDataString directly, without the null-to-empty
    /// step the query helpers apply. A null q therefore throws ArgumentNullException before any
    /// request is made. Spaces are percent-encoded, so "ali khan" travels as q=ali%20khan.
    /// </summary>
    public Task<IReadOnlyList<StudentHit>> SearchAsync(string q, CancellationToken ct = default)
        => _http.GetAsync<IReadOnlyList<StudentHit>>(
            "students/search?q=" + Uri.EscapeDataString(q), ct);

    /// <summary>
    /// Reads students/{id}/account as an Account. AccountExtrasAsync reads the very same path into
    /// AccountExtras, so one response shape is seen through two records, at the cost of a separate
    /// request for each.
    /// </summary>
    public Task<Account> AccountAsync(string studentId, CancellationToken ct = default)
        => _http.GetAsync<Account>($"students/{studentId}/account", ct);

    /// <summary>
    /// Posts a payment. The idempotency key rides in the header, not the body, and is minted once per
    /// press by the caller and reused on every retry, so a post that arrives twice books one receipt.
    /// </summary>
    public Task<PostedPayment> PostPaymentAsync(PaymentAttempt attempt, CancellationToken ct = default)
        => _http.PostAsync<PostedPayment>("payments",
            new
            {
                student_id = attempt.StudentId,
                amount = attempt.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                method = attempt.Method,
                whole_family = attempt.WholeFamily,
                reference = attempt.Reference,
            },
            idempotencyKey: attempt.IdempotencyKey, ct: ct);

    /// <summary>
    /// Discounts, late fines and challan state ride on the account record itself, so they arrive
    /// pre-parsed here instead of every screen fishing through raw JSON for them.
    /// </summary>
    public Task<AccountExtras> AccountExtrasAsync(string studentId, CancellationToken ct = default)
        => _http.GetAsync<AccountExtras>($"students/{studentId}/account", ct);

    // ---- The till ----------------------------------------------------

    /// <summary>The drawer for this machine today, or none when nobody is taking money on it.</summary>
    public Task<Drawer> DrawerAsync(CancellationToken ct = default)
        => _http.GetAsync<Drawer>("cashier/current", ct);

    /// <summary>Opens this machine's drawer for today with the float in it.</summary>
    public Task<Drawer> OpenDrawerAsync(decimal openingFloat, CancellationToken ct = default)
        => _http.PostAsync<Drawer>("cashier/open",
            new { opening_float = openingFloat.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) }, ct: ct);

    /// <summary>The drawer's own books for the figure sat in it — computed where the payments are.</summary>
    public Task<DrawerClosing> DrawerClosingAsync(CancellationToken ct = default)
        => _http.GetAsync<DrawerClosing>("cashier/closing", ct);

    /// <summary>
    /// Hands today over, with what was found in it. The whole breakdown travels as it was put together,
    /// so what is filed is what was counted.
    /// </summary>
    public Task<Drawer> CloseDrawerAsync(decimal counted, string notes, IReadOnlyDictionary<int, int>? denominations,
        string? handedOverTo = null, CancellationToken ct = default)
        => _http.PostAsync<Drawer>("cashier/close", new
            {
                counted = counted.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                notes,
                handed_over_to = handedOverTo,
                denominations = denominations?.ToDictionary(
                    d => d.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), d => d.Value),
            }, ct: ct);

    // ---- Fees ---------------------------------------------------------

    public Task<IssuedChallan> IssueChallanAsync(string studentId, DateOnly dueOn,
        DateOnly validUntil, decimal lateFee, bool forFamily, CancellationToken ct = default)
        => _http.PostAsync<IssuedChallan>("challans", new
            {
                student_id = studentId,
                due_on = dueOn.ToString("yyyy-MM-dd"),
                valid_until = validUntil.ToString("yyyy-MM-dd"),
                late_fee = lateFee.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                for_family = forFamily,
            }, ct: ct);

    /// <summary>
    /// Posts the reason and hands back the raw JsonElement, so callers pick what they need from the
    /// reply without a typed record. The challan id goes into the path as given.
    /// </summary>
    public Task<JsonElement> CancelChallanAsync(string challanId, string reason,
        CancellationToken ct = default)
        => _http.PostAsync<JsonElement>($"challans/{challanId}/cancel", new { reason }, ct: ct);

    /// <summary>
    /// GET of fees/late with no parameters; the reply carries the late-fine state as a LateFines
    /// record.
    /// </summary>
    public Task<LateFines> LateFinesAsync(CancellationToken ct = default)
        => _http.GetAsync<LateFines>("fees/late", ct);

    /// <summary>
    /// amount and cap go out as invariant two-decimal text, so 50m becomes "50.00". A null cap
    /// stays null rather than becoming "0.00", because the ?. stops before ToString. grace is sent
    /// as a JSON number.
    /// </summary>
    public Task<JsonElement> SaveLateRuleAsync(string mode, decimal amount, decimal? cap,
        int grace, CancellationToken ct = default)
        => _http.PostAsync<JsonElement>("fees/late/rule", new
            {
                mode,
                amount = amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                cap = cap?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                grace,
            }, ct: ct);

    /// <summary>
    /// An empty JSON object is posted; the action is named entirely by the path, and the reply
    /// comes back as a LatePlan.
    /// </summary>
    public Task<LatePlan> ApplyLateFinesAsync(CancellationToken ct = default)
        => _http.PostAsync<LatePlan>("fees/late/apply", new { }, ct: ct);

    /// <summary>
    /// GET of fees/charges, typed as ChargesPage, with no filter or paging arguments.
    /// </summary>
    public Task<ChargesPage> ChargesAsync(CancellationToken ct = default)
        => _http.GetAsync<ChargesPage>("fees/charges", ct);

    /// <summary>
    /// scope and targetId together say who is charged. amount is formatted to two decimals and
    /// dueOn to yyyy-MM-dd. batchKey is sent as the Guid itself, so a caller that reuses one key
    /// for several posts sends an identical batch_key each time.
    /// </summary>
    public Task<ChargesAdded> AddChargeAsync(string scope, string targetId, string feeHeadId,
        decimal amount, DateOnly dueOn, string description, Guid batchKey,
        CancellationToken ct = default)
        => _http.PostAsync<ChargesAdded>("fees/charges", new
            {
                scope,
                target_id = targetId,
                fee_head_id = feeHeadId,
                amount = amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                due_on = dueOn.ToString("yyyy-MM-dd"),
                description,
                batch_key = batchKey,
            }, ct: ct);

    /// <summary>
    /// Same shape as the challan cancel: the reason is the only body field and the reply stays an
    /// untyped JsonElement.
    /// </summary>
    public Task<JsonElement> CancelChargeAsync(string chargeId, string reason,
        CancellationToken ct = default)
        => _http.PostAsync<JsonElement>($"fees/charges/{chargeId}/cancel", new { reason }, ct: ct);


    /// <summary>
    /// family is written as the lowercase words "true" or "false" explicitly, since bool.ToString
    /// would give "True" or "False" in the query string.
    /// </summary>
    public Task<Statement> StatementAsync(string studentId, bool family, CancellationToken ct = default)
        => _http.GetAsync<Statement>($"students/{studentId}/statement?family={(family ? "true" : "false")}", ct);

    /// <summary>The frozen copy of a document by the id it was issued under.</summary>
    public Task<FrozenDocument> DocumentAsync(string snapshotId, CancellationToken ct = default)
        => _http.GetAsync<FrozenDocument>($"documents/{snapshotId}", ct);

    // ---- Students -------------------------------------------------

    /// <summary>
    /// The register, filtered as the screen asks. Everything travels on the query string, and optional
    /// filters are omitted rather than sent empty.
    /// </summary>
    public Task<StudentList> StudentsAsync(StudentFilters? filters = null, CancellationToken ct = default)
    {
        // A null filters argument falls back to a fresh StudentFilters, so status, sort and paging
        // then come from that record's defaults.
        var f = filters ?? new StudentFilters();
        // status and sort go on every request and are escaped with Uri.EscapeDataString directly,
        // so a null Status or Sort would throw ArgumentNullException rather than send an empty
        // value.
        var query = new List<string>
        {
            $"status={Uri.EscapeDataString(f.Status)}",
            $"sort={Uri.EscapeDataString(f.Sort)}",
        };
        // Builds a PageQuery from the filter's page, page size and search text, with the two
        // middle positions null, and hands it the list through Append. Whatever it adds lands
        // after sort and before the optional filters below.
        new PageQuery(f.Page, f.PerPage, null, null, f.Q).Append(query);
        // section is added only when SectionId has visible text; null, "" and whitespace alike
        // leave it out.
        if (!string.IsNullOrWhiteSpace(f.SectionId)) query.Add("section=" + Uri.EscapeDataString(f.SectionId));
        // class follows the same rule. Nothing here stops a caller from sending both section and
        // class at once.
        if (!string.IsNullOrWhiteSpace(f.ClassId)) query.Add("class=" + Uri.EscapeDataString(f.ClassId));
        // The owes flag travels as "owes=1" only when true. False adds nothing, so it is never
        // sent as owes=0.
        if (f.Owes) query.Add("owes=1");
        // The pairs are joined with "&" behind "students?". For example Status "active", Sort
        // "name", Owes true and no section or class give "students?status=active&sort=name&"
        // followed by the page pairs and then "owes=1".
        return _http.GetAsync<StudentList>("students?" + string.Join("&", query), ct);
    }

    /// <summary>
    /// GET of students/sections; the reply is a bare list of SectionOption, not a page record.
    /// </summary>
    public Task<IReadOnlyList<SectionOption>> SectionsAsync(CancellationToken ct = default)
        => _http.GetAsync<IReadOnlyList<SectionOption>>("students/sections", ct);

    /// <summary>
    /// Reads one student's profile by id; the id is placed in the path as given.
    /// </summary>
    public Task<StudentProfile> StudentAsync(string studentId, CancellationToken ct = default)
        => _http.GetAsync<StudentProfile>($"students/{studentId}", ct);

    /// <summary>
    /// Corrects a child's names, gender, date of birth, B-form number or previous school. Blank B-form
    /// and previous school clear the value.
    /// </summary>
    public Task<RecordSaved> UpdateStudentAsync(string studentId, StudentDetails details,
        CancellationToken ct = default)
        => _http.PostAsync<RecordSaved>($"students/{studentId}/details", new
            {
                full_name = details.FullName,
                full_name_ur = details.FullNameUr,
                father_name = details.FatherName,
                gender = details.Gender,
                date_of_birth = details.DateOfBirth,
                b_form_no = details.BFormNo,
                previous_school = details.PreviousSchool,
            }, ct: ct);

    /// <summary>Moves a student to another section under a new roll number.</summary>
    public Task<RecordSaved> ChangeSectionAsync(string studentId, string sectionId,
        string rollNo, string reason, CancellationToken ct = default)
        => _http.PostAsync<RecordSaved>($"students/{studentId}/section", new
            {
                section_id = sectionId,
                roll_no = rollNo,
                reason,
            }, ct: ct);

    /// <summary>Records that a student has transferred or left.</summary>
    public Task<LeaveRecorded> LeaveAsync(string studentId, string status, DateOnly on,
        string reason, CancellationToken ct = default)
        => _http.PostAsync<LeaveRecorded>($"students/{studentId}/leave", new
            {
                status,
                on = on.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                reason,
            }, ct: ct);

    /// <summary>
    /// One body carries either an existing guardian_id or the name, phone, CNIC and relation of a
    /// new guardian. All of these fields are always sent, null when unused, and the client does not
    /// enforce that only one way is filled.
    /// </summary>
    public Task<GuardianLinked> AddGuardianAsync(string studentId, NewGuardian guardian,
        CancellationToken ct = default)
        => _http.PostAsync<GuardianLinked>($"students/{studentId}/guardians", new
            {
                guardian_id = guardian.GuardianId,
                full_name = guardian.FullName,
                phone = guardian.Phone,
                cnic = guardian.Cnic,
                relation = guardian.Relation,
                is_primary = guardian.IsPrimary,
                rights = guardian.Rights,
            }, ct: ct);

    /// <summary>
    /// rights is materialised with ToArray, so a lazy sequence is enumerated once here and
    /// serialised as a JSON array. isPrimary travels beside it in the same post.
    /// </summary>
    public Task<RecordSaved> SetGuardianRightsAsync(string linkId, IEnumerable<string> rights,
        bool isPrimary, CancellationToken ct = default)
        => _http.PostAsync<RecordSaved>($"guardian-links/{linkId}/rights", new
            {
                rights = rights.ToArray(),
                is_primary = isPrimary,
            }, ct: ct);

    /// <summary>Ends a guardian link.</summary>
    public Task<RecordSaved> RevokeGuardianAsync(string linkId, string reason,
        CancellationToken ct = default)
        => _http.PostAsync<RecordSaved>($"guardian-links/{linkId}/remove", new { reason }, ct: ct);

    /// <summary>
    /// Gives a guardian a sign-in for the web portal. The password is the school's to set and the
    /// family's to keep.
    /// </summary>
    public Task<FamilyLoginSet> CreateFamilyLoginAsync(string guardianId, string email,
        string phone, string password, CancellationToken ct = default)
        => _http.PostAsync<FamilyLoginSet>($"guardians/{guardianId}/login",
            new { email, phone, password }, ct: ct);

    /// <summary>Puts a fresh password on a family's sign-in.</summary>
    public Task<FamilyLoginSet> ResetFamilyLoginAsync(string guardianId, string password,
        CancellationToken ct = default)
        => _http.PostAsync<FamilyLoginSet>($"guardians/{guardianId}/login/reset", new { password }, ct: ct);

    /// <summary>Turns a family's portal access off or back on without forgetting the sign-in.</summary>
    public Task<RecordSaved> SetFamilyLoginActiveAsync(string guardianId, bool active,
        CancellationToken ct = default)
        => _http.PostAsync<RecordSaved>($"guardians/{guardianId}/login/active", new { active }, ct: ct);

    // ---- Admissions -----------------------------------------------

    public Task<AdmissionRegister> AdmissionsAsync(CancellationToken ct = default)
        => AdmissionsAsync(null, ct);

    /// <summary>
    /// A null page becomes new PageQuery(), so the path always carries its query part. The
    /// parameterless overload above simply passes null.
    /// </summary>
    public Task<AdmissionRegister> AdmissionsAsync(PageQuery? page, CancellationToken ct = default)
        => _http.GetAsync<AdmissionRegister>("admissions?" + (page ?? new PageQuery()).ToQueryString(), ct);

    /// <summary>
    /// The desk's data for admitting one child. Pass the family's code to pre-fill from it; omit it to
    /// start someone new.
    /// </summary>
    public Task<AdmissionForm> AdmissionFormAsync(string? familyCode = null, CancellationToken ct = default)
        => _http.GetAsync<AdmissionForm>("admissions/form" +
            (string.IsNullOrWhiteSpace(familyCode) ? "" : "?family=" + Uri.EscapeDataString(familyCode.Trim())), ct);

    /// <summary>
    /// Enrols a child. One guardian travels either by id or as the details of a new one.
    /// </summary>
    public Task<StudentAdmitted> AdmitAsync(NewAdmission a, CancellationToken ct = default)
        => _http.PostAsync<StudentAdmitted>("admissions", new
            {
                full_name = a.FullName,
                full_name_ur = a.FullNameUr,
                father_name = a.FatherName,
                gender = a.Gender,
                date_of_birth = a.DateOfBirth,
                b_form_no = a.BFormNo,
                previous_school = a.PreviousSchool,
                section_id = a.SectionId,
                roll_no = a.RollNo,
                subject_group = a.SubjectGroup,
                admitted_on = a.AdmittedOn,
                family_id = a.FamilyId,
                family_name = a.FamilyName,
                guardian_ids = a.GuardianIds,
                guardian = a.Guardian is { } g
                    ? new { full_name = g.FullName, relation = g.Relation, phone = g.Phone, cnic = g.Cnic }
                    : null,
                rights = a.Rights,
            }, ct: ct);

    /// <summary>A child together with what was raised at enrolment, one read.</summary>
    public Task<AdmissionComplete> AdmissionCompleteAsync(string studentId,
        CancellationToken ct = default)
        => _http.GetAsync<AdmissionComplete>($"admissions/{studentId}", ct);

    /// <summary>Raises a newly admitted child's first challan.</summary>
    public Task<IssuedChallan> FirstChallanAsync(string studentId, CancellationToken ct = default)
        => _http.PostAsync<IssuedChallan>($"admissions/{studentId}/challan", new { }, ct: ct);

    /// <summary>Issues the frozen admission form for a student.</summary>
    public Task<AdmissionFormIssued> PrintAdmissionFormAsync(string studentId,
        CancellationToken ct = default)
        => _http.PostAsync<AdmissionFormIssued>($"admissions/{studentId}/form", new { },
            ct: ct);

    // ---- Imports ----------------------------------------------------

    /// <summary>The import spreadsheet template.</summary>
    public async Task<byte[]> ImportTemplateAsync(CancellationToken ct = default) =>
        await _http.GetBytesAsync("imports/template", false, ct).ConfigureAwait(false);

    /// <summary>The campus's recent batches, the first page of them.</summary>
    public async Task<IReadOnlyList<ImportRecent>> ImportsAsync(CancellationToken ct = default) =>
        (await ImportsAsync(null, ct)).Items;

    /// <summary>
    /// This is the paged import list. The overload above passes null, which becomes new
    /// PageQuery(), and returns only the resulting Items.
    /// </summary>
    public Task<PagedList<ImportRecent>> ImportsAsync(PageQuery? page, CancellationToken ct = default) =>
        _http.GetAsync<PagedList<ImportRecent>>("imports?" + (page ?? new PageQuery()).ToQueryString(), ct);

    /// <summary>
    /// Uploads a worksheet and gets back the preview. The file travels base64-encoded in the JSON body.
    /// </summary>
    public Task<ImportPreview> PreviewImportAsync(string filename, byte[] content,
        CancellationToken ct = default)
        => _http.PostAsync<ImportPreview>("imports", new
            {
                filename,
                content_base64 = Convert.ToBase64String(content),
            }, ct: ct);

    /// <summary>
    /// onlyErrors adds "?only=errors"; false requests the bare imports/{id} path with no query at
    /// all.
    /// </summary>
    public Task<ImportDetail> ImportAsync(string importId, bool onlyErrors = false,
        CancellationToken ct = default)
        => _http.GetAsync<ImportDetail>($"imports/{importId}" + (onlyErrors ? "?only=errors" : ""), ct);

    /// <summary>
    /// Posts an empty object to commit an import identified by an id obtained earlier, for example
    /// from PreviewImportAsync's reply.
    /// </summary>
    public Task<ImportCommitted> CommitImportAsync(string importId, CancellationToken ct = default)
        => _http.PostAsync<ImportCommitted>($"imports/{importId}/commit", new { }, ct: ct);

    // ---- ID cards -------------------------------------------------

    /// <summary>
    /// Roster and design state together — the page needs both before it can draw one card.
    /// </summary>
    public Task<IdCardsPage> IdCardsAsync(string? sectionId = null, CancellationToken ct = default)
        => _http.GetAsync<IdCardsPage>("id-cards" +
            (string.IsNullOrWhiteSpace(sectionId) ? "" : "?section=" + Uri.EscapeDataString(sectionId)), ct);

    /// <summary>
    /// Reads the same id-cards/design path that SaveCardDraftAsync posts to, typed as CardDesigner.
    /// </summary>
    public Task<CardDesigner> CardDesignerAsync(CancellationToken ct = default)
        => _http.GetAsync<CardDesigner>("id-cards/design", ct);

    /// <summary>
    /// Saves where each printed element sits, as the desk laid it out. The object travels as-is; the
    /// server is the authority on what is valid.
    /// </summary>
    public Task<CardDraftSaved> SaveCardDraftAsync(JsonElement layout, CancellationToken ct = default)
        => _http.PostAsync<CardDraftSaved>("id-cards/design", new { layout }, ct: ct);

    /// <summary>
    /// Sends no layout of its own. Layouts travel only through SaveCardDraftAsync, and this post
    /// carries an empty object.
    /// </summary>
    public Task<CardDesignPublished> PublishCardDesignAsync(CancellationToken ct = default)
        => _http.PostAsync<CardDesignPublished>("id-cards/design/publish", new { }, ct: ct);

    /// <summary>
    /// Student ids are turned into an array. A null validUntil sends valid_until as null; otherwise
    /// it goes as invariant yyyy-MM-dd.
    /// </summary>
    public Task<CardsIssued> IssueCardsAsync(IEnumerable<string> studentIds,
        DateOnly? validUntil = null, CancellationToken ct = default)
        => _http.PostAsync<CardsIssued>("id-cards/issue", new
            {
                students = studentIds.ToArray(),
                valid_until = validUntil?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            }, ct: ct);

    /// <summary>
    /// A read done as a POST: the snapshot ids travel in the JSON body as ids, and the reply is a
    /// plain list of IssuedCard.
    /// </summary>
    public Task<IReadOnlyList<IssuedCard>> CardsAsync(IEnumerable<string> snapshotIds,
        CancellationToken ct = default)
        => _http.PostAsync<IReadOnlyList<IssuedCard>>("id-cards/cards",
            new { ids = snapshotIds.ToArray() }, ct: ct);

    /// <summary>Uploads a registration photo.</summary>
    public Task<PhotoSaved> UploadPhotoAsync(string studentId, byte[] picture,
        CancellationToken ct = default)
        => _http.PostAsync<PhotoSaved>($"students/{studentId}/photo",
            new { photo_base64 = Convert.ToBase64String(picture) }, ct: ct);

    /// <summary>A registration photo.</summary>
    public Task<byte[]> PhotoAsync(string studentId, CancellationToken ct = default)
        => _http.GetBytesAsync($"students/{studentId}/photo", true, ct);

    /// <summary>Checks a card by its id and code.</summary>
    public Task<CardCheck> VerifyCardAsync(string snapshotId, string code,
        CancellationToken ct = default)
        => _http.GetAsync<CardCheck>($"verify/card/{Uri.EscapeDataString(snapshotId)}/{Uri.EscapeDataString(code)}", ct);

    // ---- CTC and SLC ------------------------------------------------

    public Task<CertificateRegister> CertificatesAsync(string? kind = null, string? q = null, CancellationToken ct = default)
        => CertificatesAsync(kind, new PageQuery(Q: q), ct);

    /// <summary>
    /// This is the paged certificate register. The other overload builds new PageQuery(Q: q), so
    /// its search text reaches the server through the page query.
    /// </summary>
    public Task<CertificateRegister> CertificatesAsync(string? kind, PageQuery page, CancellationToken ct = default)
    {
        // Query pairs are collected first and joined once at the end, so optional pairs never
        // leave stray separators of their own.
        var query = new List<string>();
        // kind is added only when it has visible text; blank or null lists every kind.
        if (!string.IsNullOrWhiteSpace(kind)) query.Add("kind=" + Uri.EscapeDataString(kind));
        // page is not nullable in this overload, so Append is always called and its pairs follow
        // kind.
        page.Append(query);
        // When kind is blank, everything after "certificates?" comes from the page query alone.
        return _http.GetAsync<CertificateRegister>("certificates?" + string.Join("&", query), ct);
    }

    /// <summary>Everything the form needs about the child, in one read.</summary>
    public Task<CertificateForm> CertificateFormAsync(string studentId, string? kind = null,
        CancellationToken ct = default) =>
        _http.GetAsync<CertificateForm>($"students/{studentId}/certificates/new" +
            (string.IsNullOrWhiteSpace(kind) ? "" : "?kind=" + Uri.EscapeDataString(kind)), ct);

    /// <summary>Issues the certificate and returns the number it went out under.</summary>
    public Task<CertificateIssued> IssueCertificateAsync(string studentId, NewCertificate c,
        CancellationToken ct = default) =>
        _http.PostAsync<CertificateIssued>($"students/{studentId}/certificates", new
            {
                kind = c.Kind,
                conduct = c.Conduct,
                remarks = c.Remarks,
                father_name = c.FatherName,
                class_admitted = c.ClassAdmitted,
                class_left = c.ClassLeft,
                session = c.Session,
                left_on = c.LeftOn,
                reason = c.Reason,
                dues_waiver = c.DuesWaiver,
                mark_left = c.MarkLeft,
                left_as = c.LeftAs,
                purpose = c.Purpose,
            }, ct: ct);

    /// <summary>
    /// The certificate id goes in the path and the reason is the only body field; the reply is a
    /// RecordSaved.
    /// </summary>
    public Task<RecordSaved> CancelCertificateAsync(string certificateId, string reason,
        CancellationToken ct = default) =>
        _http.PostAsync<RecordSaved>($"certificates/{certificateId}/cancel", new { reason }, ct: ct);

    /// <summary>Checks a certificate by its id and code.</summary>
    public Task<CertificateCheck> VerifyCertificateAsync(string certificateId, string code,
        CancellationToken ct = default)
        => _http.GetAsync<CertificateCheck>(
            $"verify/certificate/{Uri.EscapeDataString(certificateId)}/{Uri.EscapeDataString(code)}", ct);

    // ---- Updates -----------------------------------------------------

    /// <summary>
    /// Asks whether a newer installer has been posted. No announced version, or one not newer than the
    /// caller's, reports nothing, and the desk shows no banner.
    /// </summary>
    public Task<AppUpdate> CheckUpdateAsync(string currentVersion, CancellationToken ct = default) =>
        _http.GetAsync<AppUpdate>("app/update?current=" + Uri.EscapeDataString(currentVersion), ct);

    /// <summary>Sends one exception report.</summary>
    /// <param name="error">The exception being described; its type, message and stack are what travels.</param>
    /// <param name="appVersion">The running assembly's version.</param>
    /// <param name="screen">Where the user was, in the desk's own vocabulary.</param>
    public Task<ErrorReceived> ReportErrorAsync(Exception error, string appVersion, string screen,
        CancellationToken ct = default) =>
        _http.PostAsync<ErrorReceived>("errors", new
            {
                exception = error.GetType().FullName ?? "Exception",
                // The client clamps too — a report is sent precisely when things have gone wrong, and
                // a refusal here for length would lose the one that mattered.
                message = error.Message.Length > 2000 ? error.Message[..2000] : error.Message,
                stack = error.StackTrace is { Length: > 20000 } trace ? trace[..20000] : error.StackTrace,
                location = error.TargetSite is { } site ? $"{site.DeclaringType?.FullName}.{site.Name}" : null,
                app_version = appVersion,
                os = Environment.OSVersion.VersionString,
                screen,
            }, ct: ct);

    /// <summary>Keeps a record of what was printed, and whether it reached the printer.</summary>
    public Task<PrintRecorded> RecordPrintAsync(string snapshotId, IEnumerable<string> copies,
        bool sent, string? printer, string? error, CancellationToken ct = default) =>
        _http.PostAsync<PrintRecorded>(
            $"documents/{snapshotId}/prints",
            new
            {
                copies = copies.ToArray(),
                outcome = sent ? "sent" : "failed",
                printer,
                workstation = Environment.MachineName,
                error,
            },
            ct: ct);

    // ---- Monthly fees and delivery ------------------------------------------

    private static string Ymd(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Rs and Ymd are the formatters the fees section and many later calls share. Rs gives two
    /// decimals with a point whatever the machine's culture, so 1500m becomes "1500.00" and 12.5m
    /// becomes "12.50". Ymd writes a DateOnly as yyyy-MM-dd in the invariant culture. Amt in the
    /// staff section formats exactly like Rs.
    /// </summary>
    private static string Rs(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>One month's fees: who is due and who is covered.</summary>
    public Task<MonthlyFees> MonthlyFeesAsync(string? month = null, CancellationToken ct = default) =>
        _http.GetAsync<MonthlyFees>("fees/monthly" +
            (string.IsNullOrWhiteSpace(month) ? "" : "?month=" + Uri.EscapeDataString(month!)), ct);

    /// <summary>Raises one whole month at once.</summary>
    public Task<MonthRaised> RaiseMonthAsync(string month, CancellationToken ct = default) =>
        _http.PostAsync<MonthRaised>("fees/monthly/raise", new { month }, ct: ct);

    /// <summary>Challans for a whole section at once.</summary>
    public Task<SectionChallansIssued> IssueSectionChallansAsync(string sectionId, DateOnly dueOn,
        DateOnly validUntil, decimal lateFee, CancellationToken ct = default) =>
        _http.PostAsync<SectionChallansIssued>($"fees/monthly/sections/{sectionId}/challans",
            new { due_on = Ymd(dueOn), valid_until = Ymd(validUntil), late_fee = Rs(lateFee) }, ct: ct);

    /// <summary>Challans already issued for one section in a month, so a repeated click does not print twice.</summary>
    public Task<IReadOnlyList<FrozenDocument>> SectionChallansAsync(string sectionId, string month,
        CancellationToken ct = default) =>
        _http.GetAsync<IReadOnlyList<FrozenDocument>>(
            $"fees/monthly/sections/{sectionId}/challans?month={Uri.EscapeDataString(month)}", ct);

    /// <summary>Several issued challans at once, by their snapshot ids.</summary>
    public Task<IReadOnlyList<FrozenDocument>> ChallanBatchAsync(IEnumerable<string> snapshotIds,
        CancellationToken ct = default) =>
        _http.PostAsync<IReadOnlyList<FrozenDocument>>("fees/challans/batch",
            new { ids = snapshotIds.ToArray() }, ct: ct);

    /// <summary>
    /// What the school has actually billed, month by month or over any stretch.
    /// </summary>
    public Task<ChallansReport> ChallansReportAsync(DateOnly? from = null, DateOnly? to = null,
        PageQuery? page = null, CancellationToken ct = default)
    {
        // Optional parameters are gathered here so that a report with no filters needs no query
        // string at all.
        var query = new List<string>();
        // from is added only when a date is given.
        if (from is { } a) query.Add("from=" + Ymd(a));
        // to follows the same rule, and the client does not check that from comes before to.
        if (to is { } b) query.Add("to=" + Ymd(b));
        // A null page adds nothing, because the ?. skips Append entirely.
        page?.Append(query);
        // "?" is prefixed only when some pair exists: with no dates and no page the path is just
        // "fees/challans", and with only a from date it becomes "fees/challans?from=" followed by
        // the date.
        return _http.GetAsync<ChallansReport>(
            "fees/challans" + (query.Count > 0 ? "?" + string.Join("&", query) : ""), ct);
    }

    /// <summary>A child's bills.</summary>
    public Task<IReadOnlyList<ChallanListItem>> StudentChallansAsync(string studentId,
        CancellationToken ct = default) =>
        _http.GetAsync<IReadOnlyList<ChallanListItem>>($"students/{studentId}/challans", ct);

    /// <summary>Standing discounts: who carries one and what it is worth.</summary>
    public Task<ConcessionsPage> ConcessionsAsync(bool endedToo = false, PageQuery? page = null, CancellationToken ct = default) =>
        _http.GetAsync<ConcessionsPage>($"fees/concessions?{(endedToo ? "ended=true&" : "")}{(page ?? new PageQuery()).ToQueryString()}", ct);

    /// <summary>
    /// Grants a concession. Optionally applies it to whatever this month is already raised.
    /// </summary>
    public Task<ConcessionGranted> GrantConcessionAsync(NewConcession c, CancellationToken ct = default) =>
        _http.PostAsync<ConcessionGranted>("fees/concessions", new
        {
            student_id = c.StudentId,
            fee_head_id = c.FeeHeadId,
            kind = c.Kind,
            percent = c.Percent?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            amount = c.Amount is { } a ? Rs(a) : null,
            reason = c.Reason,
            effective_from = c.EffectiveFrom is { } f ? Ymd(f) : null,
            apply_to_raised = c.ApplyToRaised,
        }, ct: ct);

    /// <summary>
    /// A null on date sends on as null; otherwise it goes through Ymd like every other date in this
    /// section.
    /// </summary>
    public Task<ConcessionEnded> EndConcessionAsync(string concessionId, DateOnly? on = null,
        CancellationToken ct = default) =>
        _http.PostAsync<ConcessionEnded>($"fees/concessions/{concessionId}/end",
            new { on = on is { } d ? Ymd(d) : null }, ct: ct);

    /// <summary>The bank statements this school has uploaded, paged.</summary>
    public Task<BankPage> BankAsync(PageQuery? page = null, CancellationToken ct = default) =>
        _http.GetAsync<BankPage>($"bank?{(page ?? new PageQuery()).ToQueryString()}", ct);

    /// <summary>
    /// Uploads a statement CSV and gets back the review: every line, how it resolved, and which are
    /// still waiting for a human to look at them.
    /// </summary>
    public Task<BankReview> UploadBankStatementAsync(string filename, byte[] content, string? bankAccountId = null,
        CancellationToken ct = default) =>
        _http.PostAsync<BankReview>("bank", new
        {
            filename,
            content_base64 = Convert.ToBase64String(content),
            bank_account_id = bankAccountId,
        }, ct: ct);

    /// <summary>A bank statement with one page of its lines, optionally one tab's.</summary>
    public Task<BankReview> BankStatementAsync(string statementId, string? tab = null, PageQuery? page = null,
        CancellationToken ct = default)
    {
        // Same collect-then-join pattern as the challan report, so an unfiltered read asks for
        // bank/{id} with no query.
        var query = new List<string>();
        // tab is skipped only when null or "". A whitespace-only tab is still escaped and sent,
        // unlike the IsNullOrWhiteSpace checks used elsewhere.
        if (!string.IsNullOrEmpty(tab)) query.Add("tab=" + Uri.EscapeDataString(tab));
        // Paging pairs come only when a page is given; null leaves the reply to the server's
        // default page.
        page?.Append(query);
        // With neither tab nor page the path is bare. With tab "x" and no page it becomes
        // "bank/{id}?tab=x".
        return _http.GetAsync<BankReview>(
            $"bank/{statementId}" + (query.Count > 0 ? "?" + string.Join("&", query) : ""), ct);
    }

    /// <summary>Posts the chosen lines to the payment ledger.</summary>
    public Task<BankLinesConfirmed> ConfirmBankLinesAsync(string statementId, IEnumerable<string> lineIds,
        CancellationToken ct = default) =>
        _http.PostAsync<BankLinesConfirmed>($"bank/{statementId}/confirm", new { lines = lineIds.ToArray() }, ct: ct);

    /// <summary>
    /// Returns the statement's BankReview rather than a result for the single line, so the caller
    /// receives the statement again after the line is ignored.
    /// </summary>
    public Task<BankReview> IgnoreBankLineAsync(string statementId, string lineId, CancellationToken ct = default) =>
        _http.PostAsync<BankReview>($"bank/{statementId}/lines/{lineId}/ignore", new { }, ct: ct);

    /// <summary>
    /// The challan number travels as text in the body. The line is addressed by both the statement
    /// id and the line id in the path.
    /// </summary>
    public Task<BankLineAssigned> AssignBankLineAsync(string statementId, string lineId, string challanNo,
        CancellationToken ct = default) =>
        _http.PostAsync<BankLineAssigned>($"bank/{statementId}/lines/{lineId}/assign", new { challan_no = challanNo }, ct: ct);

    /// <summary>A sample statement to try the feature with.</summary>
    public async Task<byte[]> PracticeStatementAsync(CancellationToken ct = default) =>
        await _http.GetBytesAsync("bank/practice.csv", false, ct).ConfigureAwait(false);

    // ---- Online payments -----------------------------------------------

    /// <summary>Online attempts in a period, and any still not heard from.</summary>
    public Task<OnlinePaymentsPage> OnlinePaymentsAsync(int days = 30, PageQuery? page = null, CancellationToken ct = default) =>
        _http.GetAsync<OnlinePaymentsPage>($"fees/online?days={days.ToString(System.Globalization.CultureInfo.InvariantCulture)}&{(page ?? new PageQuery()).ToQueryString()}", ct);

    /// <summary>Asks every payment still waiting how it went.</summary>
    public Task<OnlineSettled> SettleOnlinePaymentsAsync(CancellationToken ct = default) =>
        _http.PostAsync<OnlineSettled>("fees/online/settle", new { }, ct: ct);

    /// <summary>
    /// Who is behind on their fees. <paramref name="byFamily"/> is the family register's view.
    /// </summary>
    public Task<DefaultersReport> DefaultersAsync(DateOnly? asOf = null, bool byFamily = false,
        string? sectionId = null, PageQuery? page = null, CancellationToken ct = default)
    {
        // Same optional-pair list as the other reports; with no arguments the request is the bare
        // "reports/defaulters".
        var query = new List<string>();
        // as_of is sent only when a date is given.
        if (asOf is { } d) query.Add("as_of=" + Ymd(d));
        // The family view is requested with "family=true" only when byFamily is true; false adds
        // nothing.
        if (byFamily) query.Add("family=true");
        // section is added only when it has visible text.
        if (!string.IsNullOrWhiteSpace(sectionId)) query.Add("section=" + Uri.EscapeDataString(sectionId));
        // A null page adds no paging pairs.
        page?.Append(query);
        // The "?" appears only when at least one pair was added, so the path never ends with a
        // bare "?".
        return _http.GetAsync<DefaultersReport>(
            "reports/defaulters" + (query.Count > 0 ? "?" + string.Join("&", query) : ""), ct);
    }

    // ---- Attendance workspace ---------------------------------------

    private static string At(DateTime? at) =>
        at is { } t ? "?at=" + Uri.EscapeDataString(t.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)) : "";

    /// <summary>
    /// Copies the read-only marks into a concrete Dictionary with the same keys and values.
    /// {"k1":"x","k2":"y"} travels unchanged, and duplicate keys cannot arise because the source is
    /// already a dictionary.
    /// </summary>
    private static Dictionary<string, string> MarksBody(IReadOnlyDictionary<string, string> marks) =>
        marks.ToDictionary(m => m.Key, m => m.Value);

    /// <summary>
    /// Everything the teacher's day consists of: the teacher, the school day, and every period with
    /// its register. <paramref name="at"/> lets the desk ask as of any instant rather than now.
    /// </summary>
    public Task<TeacherDayView> TeacherTodayAsync(DateTime? at = null, CancellationToken ct = default) =>
        _http.GetAsync<TeacherDayView>("teacher/today" + At(at), ct);

    /// <summary>Who in the desk's section is marked today.</summary>
    public Task<AttendanceToday> AttendanceTodayAsync(DateTime? at = null, CancellationToken ct = default) =>
        _http.GetAsync<AttendanceToday>("attendance/today" + At(at), ct);

    /// <summary>One period's register on one date.</summary>
    public Task<RegisterSheet> PeriodRegisterAsync(string entryId, DateOnly date, CancellationToken ct = default) =>
        _http.GetAsync<RegisterSheet>($"attendance/{entryId}/{Ymd(date)}", ct);

    /// <summary>The whole-day register for a section.</summary>
    public Task<RegisterSheet> DailyRegisterAsync(string sectionId, DateOnly date, CancellationToken ct = default) =>
        _http.GetAsync<RegisterSheet>($"attendance/daily/{sectionId}/{Ymd(date)}", ct);

    /// <summary>Saves a register's marks, optionally submitting it.</summary>
    public Task<RegisterSaved> SaveRegisterAsync(string registerId,
        IReadOnlyDictionary<string, string> marks, bool submit, CancellationToken ct = default) =>
        _http.PostAsync<RegisterSaved>($"attendance/registers/{registerId}",
            new { marks = MarksBody(marks), submit }, ct: ct);

    /// <summary>A late structured change request, which administration must decide explicitly.</summary>
    public Task<CorrectionSent> RequestCorrectionAsync(string registerId,
        IReadOnlyDictionary<string, string> marks, string reason, CancellationToken ct = default) =>
        _http.PostAsync<CorrectionSent>($"attendance/registers/{registerId}/correction",
            new { marks = MarksBody(marks), reason }, ct: ct);

    /// <summary>
    /// This passes null through to the paged overload, which turns it into new PageQuery().
    /// </summary>
    public Task<CorrectionsPage> CorrectionsAsync(CancellationToken ct = default) =>
        CorrectionsAsync(null, ct);

    /// <summary>
    /// The decided parameter is the PageQuery for the corrections list, and null becomes new
    /// PageQuery() so the query part is always present.
    /// </summary>
    public Task<CorrectionsPage> CorrectionsAsync(PageQuery? decided, CancellationToken ct = default) =>
        _http.GetAsync<CorrectionsPage>("attendance/corrections?" + (decided ?? new PageQuery()).ToQueryString(), ct);

    /// <summary>
    /// approve true sends decision "approve" and false sends "reject". Student leave below uses
    /// "decline" for refusal, so the two endpoints take different words.
    /// </summary>
    public Task<Decided> DecideCorrectionAsync(string correctionId, bool approve,
        string? note = null, CancellationToken ct = default) =>
        _http.PostAsync<Decided>($"attendance/corrections/{correctionId}",
            new { decision = approve ? "approve" : "reject", note }, ct: ct);

    /// <summary>
    /// This passes null through to the paged overload, which turns it into new PageQuery().
    /// </summary>
    public Task<StudentLeavePage> StudentLeaveAsync(CancellationToken ct = default) =>
        StudentLeaveAsync(null, ct);

    /// <summary>
    /// Mirrors the corrections list: a null page becomes new PageQuery(), so the query part is
    /// always present.
    /// </summary>
    public Task<StudentLeavePage> StudentLeaveAsync(PageQuery? decided, CancellationToken ct = default) =>
        _http.GetAsync<StudentLeavePage>("attendance/leave?" + (decided ?? new PageQuery()).ToQueryString(), ct);

    /// <summary>
    /// Refusal is sent as "decline" here, not "reject" as for corrections and staff leave; note is
    /// optional and goes as null when not given.
    /// </summary>
    public Task<Decided> DecideStudentLeaveAsync(string leaveId, bool approve,
        string? note = null, CancellationToken ct = default) =>
        _http.PostAsync<Decided>($"attendance/leave/{leaveId}",
            new { decision = approve ? "approve" : "decline", note }, ct: ct);

    // ---- Timetable ------------------------------------------------------

    public Task<TimetableOverview> TimetableAsync(CancellationToken ct = default) =>
        _http.GetAsync<TimetableOverview>("timetable", ct);

    /// <summary>
    /// The effective date goes through Ymd and notes may be null. PublishTimetableAsync also sends
    /// an effective_from, so the date is given again at publishing.
    /// </summary>
    public Task<DraftCreated> CreateTimetableDraftAsync(DateOnly effectiveFrom, string? notes = null,
        CancellationToken ct = default) =>
        _http.PostAsync<DraftCreated>("timetable/draft",
            new { effective_from = Ymd(effectiveFrom), notes }, ct: ct);

    /// <summary>
    /// Addresses one section within one timetable through two path segments and returns the
    /// editor's page for it.
    /// </summary>
    public Task<TimetableEditorPage> TimetableEditorAsync(string timetableId, string sectionId,
        CancellationToken ct = default) =>
        _http.GetAsync<TimetableEditorPage>($"timetable/{timetableId}/{sectionId}", ct);

    /// <summary>
    /// Same two path segments as the editor read with "/grid" added. The cell, move and autofill
    /// calls below return the same TimetableGrid shape, or AutoFilledGrid.
    /// </summary>
    public Task<TimetableGrid> TimetableGridAsync(string timetableId, string sectionId,
        CancellationToken ct = default) =>
        _http.GetAsync<TimetableGrid>($"timetable/{timetableId}/{sectionId}/grid", ct);

    /// <summary>
    /// weekday and periodNo are plain integers and room and group are optional nulls. The reply is
    /// the section's grid, so the caller sees the result without a second read.
    /// </summary>
    public Task<TimetableGrid> SetTimetableCellAsync(string timetableId, string sectionId, int weekday,
        int periodNo, string subjectId, string teacherId, string? roomId = null, string? groupKey = null,
        CancellationToken ct = default) =>
        _http.PostAsync<TimetableGrid>($"timetable/{timetableId}/{sectionId}/cell", new
        {
            weekday,
            period_no = periodNo,
            group_key = groupKey,
            subject_id = subjectId,
            teacher_id = teacherId,
            room_id = roomId,
        }, ct: ct);

    /// <summary>
    /// Each position is sent as "day:period" text, so fromDay 2 with fromPeriod 3 and toDay 4 with
    /// toPeriod 1 give from "2:3" and to "4:1".
    /// </summary>
    public Task<TimetableGrid> MoveTimetableCellAsync(string timetableId, string sectionId,
        int fromDay, int fromPeriod, int toDay, int toPeriod, CancellationToken ct = default) =>
        _http.PostAsync<TimetableGrid>($"timetable/{timetableId}/{sectionId}/move",
            new { from = $"{fromDay}:{fromPeriod}", to = $"{toDay}:{toPeriod}" }, ct: ct);

    /// <summary>
    /// Each need is projected to a snake_case object and the sequence is materialised with ToList,
    /// so the needs are enumerated once, in the caller's order, under the key "requirements".
    /// </summary>
    public Task<AutoFilledGrid> AutoFillTimetableAsync(string timetableId, string sectionId,
        IReadOnlyList<PlacementNeed> needs, CancellationToken ct = default) =>
        _http.PostAsync<AutoFilledGrid>($"timetable/{timetableId}/{sectionId}/autofill", new
        {
            requirements = needs.Select(n => new
            {
                subject_id = n.SubjectId,
                teacher_id = n.TeacherId,
                room_id = n.RoomId,
                per_week = n.PerWeek,
            }).ToList(),
        }, ct: ct);

    /// <summary>
    /// Checks a whole timetable rather than one section, so the path has no section segment.
    /// </summary>
    public Task<TimetableCheck> CheckTimetableAsync(string timetableId, CancellationToken ct = default) =>
        _http.GetAsync<TimetableCheck>($"timetable/{timetableId}/check", ct);

    /// <summary>
    /// Publishing sends the effective date again through Ymd; the reply is the same Decided record
    /// the correction and leave decisions return.
    /// </summary>
    public Task<Decided> PublishTimetableAsync(string timetableId, DateOnly effectiveFrom,
        CancellationToken ct = default) =>
        _http.PostAsync<Decided>($"timetable/{timetableId}/publish",
            new { effective_from = Ymd(effectiveFrom) }, ct: ct);

    /// <summary>
    /// Posts an empty object to drop the draft; the reply is a SavedItem.
    /// </summary>
    public Task<SavedItem> DiscardTimetableDraftAsync(string timetableId, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>($"timetable/{timetableId}/discard", new { }, ct: ct);

    /// <summary>
    /// Both filters are optional, and with neither the request is the bare "substitutions".
    /// </summary>
    public Task<SubstitutionsPage> SubstitutionsAsync(DateOnly? date = null, string? teacherId = null,
        CancellationToken ct = default)
    {
        // Query pairs are collected first so the "?" is added only when there is something to
        // send.
        var query = new List<string>();
        // The date is included only when given, formatted with Ymd.
        if (date is { } d) query.Add("date=" + Ymd(d));
        // teacher is added only when it has visible text.
        if (!string.IsNullOrWhiteSpace(teacherId)) query.Add("teacher=" + Uri.EscapeDataString(teacherId));
        // With only a teacher filter "t1" the path is "substitutions?teacher=t1".
        return _http.GetAsync<SubstitutionsPage>(
            "substitutions" + (query.Count > 0 ? "?" + string.Join("&", query) : ""), ct);
    }

    /// <summary>
    /// action is free text; substitute, room and reason are optional and go as null when not given.
    /// The date always travels through Ymd.
    /// </summary>
    public Task<SubstitutionSaved> SaveSubstitutionAsync(string entryId, DateOnly date, string action,
        string? substituteId = null, string? roomId = null, string? reason = null,
        CancellationToken ct = default) =>
        _http.PostAsync<SubstitutionSaved>("substitutions", new
        {
            entry_id = entryId,
            date = Ymd(date),
            action,
            substitute_id = substituteId,
            room_id = roomId,
            reason,
        }, ct: ct);

    // ---- Diary and notices ----------------------------------------------

    public Task<DiaryDay> DiaryAsync(DateOnly? date = null, string? sectionId = null,
        CancellationToken ct = default)
    {
        // Same collect-then-join pattern: with neither a date nor a section the request is just
        // "diary".
        var query = new List<string>();
        // date is added only when given.
        if (date is { } d) query.Add("date=" + Ymd(d));
        // section is added only when it has visible text.
        if (!string.IsNullOrWhiteSpace(sectionId)) query.Add("section=" + Uri.EscapeDataString(sectionId));
        // "?" is prefixed only when at least one pair exists.
        return _http.GetAsync<DiaryDay>("diary" + (query.Count > 0 ? "?" + string.Join("&", query) : ""), ct);
    }

    /// <summary>
    /// for_date and due_on go as null when the entry leaves them unset, otherwise as yyyy-MM-dd.
    /// </summary>
    public Task<SavedItem> PostDiaryAsync(NewDiaryEntry e, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("diary", new
        {
            section_id = e.SectionId,
            subject_id = e.SubjectId,
            kind = e.Kind,
            body = e.Body,
            for_date = e.ForDate is { } f ? Ymd(f) : null,
            due_on = e.DueOn is { } d ? Ymd(d) : null,
        }, ct: ct);

    /// <summary>
    /// Posts an empty object to withdraw a diary entry named by its id.
    /// </summary>
    public Task<SavedItem> WithdrawDiaryAsync(string entryId, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>($"diary/{entryId}/withdraw", new { }, ct: ct);

    /// <summary>
    /// This passes null through to the paged overload, which turns it into new PageQuery().
    /// </summary>
    public Task<NoticesPage> NoticesAsync(CancellationToken ct = default) =>
        NoticesAsync(null, ct);

    /// <summary>
    /// A null page becomes new PageQuery(), so the notices path always carries a query part.
    /// </summary>
    public Task<NoticesPage> NoticesAsync(PageQuery? page, CancellationToken ct = default) =>
        _http.GetAsync<NoticesPage>("notices?" + (page ?? new PageQuery()).ToQueryString(), ct);

    /// <summary>
    /// A null SectionIds is sent as an empty array rather than null, so section_ids is always a
    /// JSON array. Publish and expiry dates go as null when unset.
    /// </summary>
    public Task<SavedItem> PublishNoticeAsync(NewNotice n, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("notices", new
        {
            title = n.Title,
            body = n.Body,
            audience = n.Audience,
            section_ids = n.SectionIds ?? Array.Empty<string>(),
            needs_ack = n.NeedsAck,
            publish_on = n.PublishOn is { } p ? Ymd(p) : null,
            expires_on = n.ExpiresOn is { } x ? Ymd(x) : null,
        }, ct: ct);

    /// <summary>
    /// Reads one notice with its acknowledgements, keyed by the notice id in the path.
    /// </summary>
    public Task<NoticeAcknowledgements> NoticeAsync(string noticeId, CancellationToken ct = default) =>
        _http.GetAsync<NoticeAcknowledgements>($"notices/{noticeId}", ct);

    /// <summary>
    /// Posts an empty object to withdraw a notice.
    /// </summary>
    public Task<SavedItem> WithdrawNoticeAsync(string noticeId, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>($"notices/{noticeId}/withdraw", new { }, ct: ct);

    /// <summary>
    /// Returns "" for a blank section or "?section=" plus the escaped id. Because the result starts
    /// with "?", it is appended only to paths with no query of their own: promotion, remarks,
    /// gazette, gazette print, result cards and slip printing.
    /// </summary>
    private static string SectionQuery(string? sectionId) =>
        string.IsNullOrWhiteSpace(sectionId) ? "" : "?section=" + Uri.EscapeDataString(sectionId);

    // ---- Exams & results ------------------------------

    public Task<ExamsPage> ExamsAsync(CancellationToken ct = default, PageQuery? exams = null, int papersPage = 1)
        => _http.GetAsync<ExamsPage>($"exams?{(exams ?? new PageQuery()).ToQueryString()}" + (papersPage > 1 ? $"&papers_page={papersPage.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : ""), ct);

    /// <summary>
    /// GET of exams/new, typed as NewExamForm.
    /// </summary>
    public Task<NewExamForm> NewExamFormAsync(CancellationToken ct = default)
        => _http.GetAsync<NewExamForm>("exams/new", ct);

    /// <summary>Creates an exam with its sections and, per subject, the theory and practical maxima and passes.</summary>
    public Task<ExamCreated> CreateExamAsync(NewExam exam, CancellationToken ct = default)
        => _http.PostAsync<ExamCreated>("exams", new
        {
            name = exam.Name,
            kind = exam.Kind,
            starts_on = Ymd(exam.StartsOn),
            pass_rule = exam.PassRule,
            sections = exam.SectionIds,
            grade_scale_id = exam.GradeScaleId,
            subjects = exam.Subjects.ToDictionary(
                s => s.Key,
                s => new
                {
                    on = s.Value.On, max = s.Value.Max, pass = s.Value.Pass,
                    practical = s.Value.Practical, pmax = s.Value.Pmax, ppass = s.Value.Ppass,
                }),
        }, ct: ct);

    /// <summary>
    /// Reads one exam by id.
    /// </summary>
    public Task<ExamDetail> ExamAsync(string examId, CancellationToken ct = default)
        => _http.GetAsync<ExamDetail>($"exams/{examId}", ct);

    /// <summary>
    /// Same exam path with "/summary" added.
    /// </summary>
    public Task<ExamSummary> ExamSummaryAsync(string examId, CancellationToken ct = default)
        => _http.GetAsync<ExamSummary>($"exams/{examId}/summary", ct);

    /// <summary>
    /// GET of exams/combined/new, typed as CombinedExamForm.
    /// </summary>
    public Task<CombinedExamForm> NewCombinedExamFormAsync(CancellationToken ct = default)
        => _http.GetAsync<CombinedExamForm>("exams/combined/new", ct);

    /// <summary>
    /// The weights are copied into a new Dictionary keyed as given. The grade scale is optional and
    /// sent as null when not chosen.
    /// </summary>
    public Task<SavedItem> CreateCombinedExamAsync(string name, IReadOnlyDictionary<string, int> weights,
        string? gradeScaleId = null, CancellationToken ct = default)
        => _http.PostAsync<SavedItem>("exams/combined", new
        {
            name,
            weights = weights.ToDictionary(w => w.Key, w => w.Value),
            grade_scale_id = gradeScaleId,
        }, ct: ct);

    /// <summary>
    /// The reply is a bare list of GradeScale, not a page record.
    /// </summary>
    public Task<IReadOnlyList<GradeScale>> GradeScalesAsync(CancellationToken ct = default)
        => _http.GetAsync<IReadOnlyList<GradeScale>>("exams/grade-scales", ct);

    /// <summary>
    /// A scale is named and published as MIN% plus grade. Percentages travel as text; the server parses
    /// them, so '40.5' is not rounded in transit.
    /// </summary>
    public Task<GradeScaleSaved> SaveGradeScaleAsync(string? id, string name,
        IReadOnlyList<GradeBandInput> bands, CancellationToken ct = default)
        => _http.PostAsync<GradeScaleSaved>("exams/grade-scales", new
        {
            id, name,
            bands = bands.Select(b => new { min = b.Min, grade = b.Grade, remark = b.Remark }).ToArray(),
        }, ct: ct);

    /// <summary>Uses a grade scale for every paper of the exam.</summary>
    public Task<SavedItem> UseGradeScaleAsync(string examId, string gradeScaleId, CancellationToken ct = default)
        => _http.PostAsync<SavedItem>($"exams/{examId}/grade-scale", new { grade_scale_id = gradeScaleId }, ct: ct);

    /// <summary>
    /// Every student of the section with their mark rows. <c>LockVersion</c> is the
    /// optimistic-concurrency guard: the server refuses a save from a version it has moved past.
    /// </summary>
    public Task<MarksSheet> MarksSheetAsync(string paperId, CancellationToken ct = default)
        => _http.GetAsync<MarksSheet>($"marks/{paperId}", ct);

    /// <summary>Rows keyed by enrolment id. Only the status and the mark travel, never the grade.</summary>
    public Task<MarksSaved> SaveMarksAsync(string paperId, int lockVersion,
        IReadOnlyDictionary<string, MarkEntry> rows, string? reason = null, bool submit = false,
        CancellationToken ct = default)
        => _http.PostAsync<MarksSaved>($"marks/{paperId}", new
        {
            lock_version = lockVersion,
            reason,
            submit,
            rows = rows.ToDictionary(r => r.Key, r => new { status = r.Value.Status, obtained = r.Value.Obtained }),
        }, ct: ct);

    /// <summary>Changes a paper's state; the action names the change and the reason travels with it.</summary>
    public Task<PaperDecided> DecidePaperAsync(string paperId, string action, string? reason = null,
        CancellationToken ct = default)
        => _http.PostAsync<PaperDecided>($"marks/{paperId}/decision", new { action, reason }, ct: ct);

    /// <summary>
    /// Publishes the exam's results; a reason accompanies an override.
    /// </summary>
    public Task<ResultsPublished> PublishResultsAsync(string examId, string? reason = null, CancellationToken ct = default)
        => _http.PostAsync<ResultsPublished>($"exams/{examId}/publish", new { reason }, ct: ct);

    /// <summary>One section's results.</summary>
    public Task<SectionResults> SectionResultsAsync(string examId, string sectionId, CancellationToken ct = default)
        => _http.GetAsync<SectionResults>($"exams/{examId}/results/{sectionId}", ct);

    /// <summary>Stored remarks for the exam, optionally one section's.</summary>
    public Task<RemarksPage> ResultRemarksAsync(string examId, string? sectionId = null, CancellationToken ct = default)
        => _http.GetAsync<RemarksPage>($"exams/{examId}/remarks{SectionQuery(sectionId)}", ct);

    /// <summary>Saves the remarks for a section, keyed by enrolment.</summary>
    public Task<RemarksSaved> SaveResultRemarksAsync(string examId, string sectionId,
        IReadOnlyDictionary<string, RemarkInput> rows, CancellationToken ct = default)
        => _http.PostAsync<RemarksSaved>($"exams/{examId}/remarks/{sectionId}", new
        {
            rows = rows.ToDictionary(r => r.Key, r => new
            {
                conduct = r.Value.Conduct,
                co_curricular = r.Value.CoCurricular,
                teacher_remark = r.Value.TeacherRemark,
                principal_remark = r.Value.PrincipalRemark,
            }),
        }, ct: ct);

    /// <summary>The gazette preview, optionally narrowed to one section.</summary>
    public Task<GazettePage> GazetteAsync(string examId, string? sectionId = null, CancellationToken ct = default)
        => _http.GetAsync<GazettePage>($"exams/{examId}/gazette{SectionQuery(sectionId)}", ct);

    /// <summary>The gazette as one frozen document, optionally narrowed to one section.</summary>
    public Task<FrozenDocument> PrintGazetteAsync(string examId, string? sectionId = null,
        CancellationToken ct = default)
        => _http.PostAsync<FrozenDocument>($"exams/{examId}/gazette/print{SectionQuery(sectionId)}", new { }, ct: ct);

    /// <summary>All the result-card preview pages for an exam, optionally narrowed to one section.</summary>
    public Task<ResultCardsBatch> ResultCardsAsync(string examId, string? sectionId = null, CancellationToken ct = default)
        => _http.GetAsync<ResultCardsBatch>($"exams/{examId}/result-cards{SectionQuery(sectionId)}", ct);

    // ---- Date sheets & slips -------------------------

    public Task<DateSheetPage> DateSheetAsync(string examId, CancellationToken ct = default)
        => _http.GetAsync<DateSheetPage>($"exams/{examId}/date-sheet", ct);

    /// <summary>Replaces the whole sheet.</summary>
    public Task<DateSheetSaved> SaveDateSheetAsync(string examId, IReadOnlyList<DateSheetSlotInput> rows, CancellationToken ct = default)
        => _http.PostAsync<DateSheetSaved>($"exams/{examId}/date-sheet", new
        {
            rows = rows.Select(r => new
            {
                class_id = r.ClassId, subject_id = r.SubjectId,
                sits_on = r.SitsOn is { } d ? Ymd(d) : null,
                starts_at = r.StartsAt, ends_at = r.EndsAt, room = r.Room, note = r.Note,
            }).ToArray(),
        }, ct: ct);

    /// <summary>Assigns roll numbers to the exam's candidates, from the given start.</summary>
    public Task<RollNumbersGiven> AssignRollNumbersAsync(string examId, int start = 1001, CancellationToken ct = default)
        => _http.PostAsync<RollNumbersGiven>($"exams/{examId}/roll-numbers", new { start }, ct: ct);

    /// <summary>Withholds slips of candidates below the attendance threshold.</summary>
    public Task<SlipsWithheld> WithholdSlipsAsync(string examId, decimal threshold, CancellationToken ct = default)
        => _http.PostAsync<SlipsWithheld>($"exams/{examId}/withhold", new
        {
            threshold = threshold.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
        }, ct: ct);

    /// <summary>Marks a candidate eligible or not, with the reason.</summary>
    public Task<CandidateDecided> SetCandidateStatusAsync(string candidateId, bool eligible, string reason, CancellationToken ct = default)
        => _http.PostAsync<CandidateDecided>($"exam-candidates/{candidateId}", new { eligible, reason }, ct: ct);

    /// <summary>The frozen date-sheet document.</summary>
    public Task<FrozenDocument> PrintDateSheetAsync(string examId, CancellationToken ct = default)
        => _http.PostAsync<FrozenDocument>($"exams/{examId}/date-sheet/print", new { }, ct: ct);

    /// <summary>
    /// Roll slips for the exam's candidates (optionally one section).
    /// <see cref="SlipsPrinted.Withheld"/> names whose slip did not print and why.
    /// </summary>
    public Task<SlipsPrinted> PrintSlipsAsync(string examId, string? sectionId = null, CancellationToken ct = default)
        => _http.PostAsync<SlipsPrinted>($"exams/{examId}/slips/print{SectionQuery(sectionId)}", new { }, ct: ct);

    // ==================================================================
    // Family portal
    // ==================================================================

    /// <summary>The children linked to the signed-in guardian.</summary>
    public Task<IReadOnlyList<FamilyChild>> FamilyChildrenAsync(CancellationToken ct = default) =>
        _http.GetAsync<IReadOnlyList<FamilyChild>>($"family/children", ct);

    /// <summary>A child's day — periods in order.</summary>
    public Task<TimetableDay> ChildTodayAsync(string studentId, DateTime? at = null, CancellationToken ct = default) =>
        _http.GetAsync<TimetableDay>($"family/children/{studentId}/today{At(at)}", ct);

    /// <summary>A child's diary, grouped by date.</summary>
    public Task<IReadOnlyDictionary<string, IReadOnlyList<FamilyDiaryEntry>>> ChildDiaryAsync(string studentId, CancellationToken ct = default) =>
        _http.GetAsync<IReadOnlyDictionary<string, IReadOnlyList<FamilyDiaryEntry>>>($"family/children/{studentId}/diary", ct);

    /// <summary>Notices addressed to a child.</summary>
    public Task<IReadOnlyList<FamilyNotice>> ChildNoticesAsync(string studentId, CancellationToken ct = default) =>
        _http.GetAsync<IReadOnlyList<FamilyNotice>>($"family/children/{studentId}/notices", ct);

    /// <summary>Acknowledges a notice for one of this family's children.</summary>
    public Task<NoticeAcknowledged> AcknowledgeNoticeAsync(string noticeId, string studentId, CancellationToken ct = default) =>
        _http.PostAsync<NoticeAcknowledged>($"family/notices/{noticeId}/ack", new { student_id = studentId }, ct: ct);

    /// <summary>The child's leave requests.</summary>
    public Task<IReadOnlyList<LeaveRequestRow>> ChildLeaveAsync(string studentId, CancellationToken ct = default) =>
        _http.GetAsync<IReadOnlyList<LeaveRequestRow>>($"family/children/{studentId}/leave", ct);

    /// <summary>Files a leave request for the child on a date range; a single day has the same from and to.</summary>
    public Task<LeaveApplied> ApplyLeaveAsync(string studentId, DateOnly from, DateOnly to, string reason, CancellationToken ct = default) =>
        _http.PostAsync<LeaveApplied>($"family/leave", new { student_id = studentId, from = Ymd(from), to = Ymd(to), reason }, ct: ct);

    /// <summary>The child's marked days, read only.</summary>
    public Task<ChildAttendance> ChildAttendanceAsync(string studentId, CancellationToken ct = default) =>
        _http.GetAsync<ChildAttendance>($"family/children/{studentId}/attendance", ct);

    /// <summary>The child's published results.</summary>
    public Task<IReadOnlyList<PublishedResult>> ChildResultsAsync(string studentId, CancellationToken ct = default) =>
        _http.GetAsync<IReadOnlyList<PublishedResult>>($"family/children/{studentId}/results", ct);

    /// <summary>A frozen document as the family may see it.</summary>
    public Task<FrozenDocument> FamilyDocumentAsync(string snapshotId, CancellationToken ct = default) =>
        _http.GetAsync<FrozenDocument>($"family/documents/{snapshotId}", ct);

    // ==================================================================
    // Academic calendar — promotion
    // ==================================================================

    /// <summary>The school's setup state: classes with their sections.</summary>
    public Task<SetupPage> SetupAsync(CancellationToken ct = default) =>
        _http.GetAsync<SetupPage>("setup", ct);

    /// <summary>
    /// medium and shift default to "english" and "morning", the same defaults SaveSectionAsync uses
    /// in the settings section.
    /// </summary>
    public Task<SetupSaved> AddSetupSectionAsync(string classId, string name, string medium = "english",
        string shift = "morning", CancellationToken ct = default) =>
        _http.PostAsync<SetupSaved>("setup/section", new { class_id = classId, name, medium, shift }, ct: ct);

    /// <summary>
    /// Every bank field goes as given, including nulls; the client does not validate the IBAN or
    /// account number.
    /// </summary>
    public Task<SetupSaved> SaveSetupBankAsync(NewSetupBank b, CancellationToken ct = default) =>
        _http.PostAsync<SetupSaved>("setup/bank", new
        {
            bank_name = b.BankName,
            account_title = b.AccountTitle,
            account_no = b.AccountNo,
            branch_name = b.BranchName,
            branch_code = b.BranchCode,
            iban = b.Iban,
        }, ct: ct);

    /// <summary>
    /// With a blank section the path is just "promotion"; otherwise SectionQuery adds "?section="
    /// and the escaped id.
    /// </summary>
    public Task<PromotionPage> PromotionAsync(string? sectionId = null, CancellationToken ct = default) =>
        _http.GetAsync<PromotionPage>("promotion" + SectionQuery(sectionId), ct);

    /// <summary>
    /// Records the decisions without ending the year. Re-saving overwrites.
    /// </summary>
    public Task<PromotionPlanned> SavePromotionPlanAsync(IReadOnlyDictionary<string, string> decisions,
        CancellationToken ct = default) =>
        _http.PostAsync<PromotionPlanned>("promotion", new
        {
            decisions = decisions.ToDictionary(d => d.Key, d => d.Value),
        }, ct: ct);

    /// <summary>
    /// Ends the year: every decision is applied. Requires a plan; refuses without the confirmation word.
    /// </summary>
    public Task<SessionStarted> StartNewSessionAsync(string confirm, bool carryFees = true,
        CancellationToken ct = default) =>
        _http.PostAsync<SessionStarted>("promotion/start", new
        {
            confirm,
            carry_fees = carryFees,
        }, ct: ct);

    // ---- Staff --------------------------------------------------------

    private static string Amt(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// includeLeft defaults to false and the page is null, which the paged overload turns into new
    /// PageQuery().
    /// </summary>
    public Task<StaffDirectory> StaffAsync(bool includeLeft = false, CancellationToken ct = default) =>
        StaffAsync(includeLeft, null, ct);

    /// <summary>
    /// The directory read always carries page pairs, and carries "left=true" first when staff who
    /// have left are included.
    /// </summary>
    public Task<StaffDirectory> StaffAsync(bool includeLeft, PageQuery? page, CancellationToken ct = default)
    {
        // Pairs are collected so the optional "left" flag and the page pairs join with single "&"
        // separators.
        var query = new List<string>();
        // Staff who have left are asked for only with "left=true"; false adds nothing.
        if (includeLeft) query.Add("left=true");
        (page ?? new PageQuery()).Append(query);
        // The query part always follows "staff?"; with includeLeft true it begins "left=true&"
        // before the page pairs.
        return _http.GetAsync<StaffDirectory>("staff?" + string.Join("&", query), ct);
    }

    /// <summary>
    /// Salary amounts go through Amt, so 25000m becomes "25000.00". Allowances and deductions are
    /// each projected to name and formatted amount, or sent as null when the form has none. id null
    /// and id set share this one path.
    /// </summary>
    public Task<StaffAction> SaveStaffAsync(StaffForm form, CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>("staff", new
        {
            id = form.Id,
            full_name = form.FullName,
            full_name_ur = form.FullNameUr,
            father_name = form.FatherName,
            cnic = form.Cnic,
            phone = form.Phone,
            designation = form.Designation,
            department = form.Department,
            joined_on = form.JoinedOn,
            bank_name = form.BankName,
            account_no = form.AccountNo,
            basic_salary = Amt(form.BasicSalary),
            allowances = form.Allowances?.Select(a => new { name = a.Name, amount = Amt(a.Amount) }).ToList(),
            deductions = form.Deductions?.Select(a => new { name = a.Name, amount = Amt(a.Amount) }).ToList(),
            user_id = form.UserId,
            deduct_tax = form.DeductTax,
            pf_member = form.PfMember,
            ntn = form.Ntn,
            biometric_pin = form.BiometricPin,
        }, ct: ct);

    /// <summary>
    /// A null date sends on as null; otherwise it goes through Ymd.
    /// </summary>
    public Task<StaffAction> StaffLeftAsync(string staffId, DateOnly? on = null, CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>($"staff/{staffId}/left", new { on = on is { } d ? Ymd(d) : null }, ct: ct);

    /// <summary>
    /// Both the advance and its monthly instalment go through Amt: 30000m and 5000m travel as
    /// "30000.00" and "5000.00". The note travels beside them.
    /// </summary>
    public Task<StaffAction> GiveAdvanceAsync(string staffId, decimal amount, decimal monthly, string note,
        CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>($"staff/{staffId}/advance",
            new { amount = Amt(amount), monthly = Amt(monthly), note }, ct: ct);

    /// <summary>
    /// With no date the path is bare "staff/attendance"; a date adds "?date=" and the Ymd text.
    /// </summary>
    public Task<StaffAttendanceDay> StaffAttendanceDayAsync(DateOnly? date = null, CancellationToken ct = default) =>
        _http.GetAsync<StaffAttendanceDay>("staff/attendance" + (date is { } d ? "?date=" + Ymd(d) : ""), ct);

    /// <summary>
    /// Each mark is keyed by the caller's key and projected to status, check-in, check-out and
    /// note, so the body is one object per key.
    /// </summary>
    public Task<StaffMarksSaved> MarkStaffAttendanceAsync(DateOnly date,
        IReadOnlyDictionary<string, StaffMarkInput> marks, CancellationToken ct = default) =>
        _http.PostAsync<StaffMarksSaved>("staff/attendance", new
        {
            date = Ymd(date),
            marks = marks.ToDictionary(m => m.Key, m => new
            {
                status = m.Value.Status,
                check_in = m.Value.CheckIn,
                check_out = m.Value.CheckOut,
                note = m.Value.Note,
            }),
        }, ct: ct);

    /// <summary>
    /// The date goes through Ymd; no marks are sent.
    /// </summary>
    public Task<StaffMarksSaved> MarkRestPresentAsync(DateOnly date, CancellationToken ct = default) =>
        _http.PostAsync<StaffMarksSaved>("staff/attendance/rest-present", new { date = Ymd(date) }, ct: ct);

    /// <summary>
    /// A null month leaves the query off, while an empty string still sends "?month=" with nothing
    /// after it.
    /// </summary>
    public Task<StaffAttendanceMonth> StaffAttendanceMonthAsync(string? month = null, CancellationToken ct = default) =>
        _http.GetAsync<StaffAttendanceMonth>("staff/attendance/month" +
            (month == null ? "" : "?month=" + Uri.EscapeDataString(month)), ct);

    /// <summary>
    /// The month rides in the query string of a POST whose body is an empty object.
    /// </summary>
    public Task<FrozenDocument> PrintStaffAttendanceAsync(string month, CancellationToken ct = default) =>
        _http.PostAsync<FrozenDocument>("staff/attendance/month/print?month=" + Uri.EscapeDataString(month), new { }, ct: ct);

    /// <summary>
    /// Four policy values are renamed to snake_case and sent as given.
    /// </summary>
    public Task<ServerMessage> SaveStaffPolicyAsync(StaffPolicy policy, CancellationToken ct = default) =>
        _http.PostAsync<ServerMessage>("staff/attendance/policy", new
        {
            starts_at = policy.StartsAt,
            grace_minutes = policy.GraceMinutes,
            lates_per_day = policy.LatesPerDay,
            paid_leave_days = policy.PaidLeaveDays,
        }, ct: ct);

    /// <summary>
    /// Reads the caller's own attendance today; like the other "me" paths it takes no id.
    /// </summary>
    public Task<MyAttendanceToday> MyAttendanceAsync(CancellationToken ct = default) =>
        _http.GetAsync<MyAttendanceToday>("me/attendance", ct);

    /// <summary>
    /// Posts an empty object to me/check and returns SelfChecked.
    /// </summary>
    public Task<SelfChecked> CheckInOutAsync(CancellationToken ct = default) =>
        _http.PostAsync<SelfChecked>("me/check", new { }, ct: ct);

    /// <summary>
    /// GET of me/leave, typed as MyLeavePage.
    /// </summary>
    public Task<MyLeavePage> MyLeaveAsync(CancellationToken ct = default) =>
        _http.GetAsync<MyLeavePage>("me/leave", ct);

    /// <summary>
    /// Posts to the same me/leave path the read uses, with staff_id sent as null when no staffId is
    /// given. Both dates go through Ymd.
    /// </summary>
    public Task<StaffLeaveApplied> ApplyStaffLeaveAsync(DateOnly from, DateOnly to, string kind, string reason,
        string? staffId = null, CancellationToken ct = default) =>
        _http.PostAsync<StaffLeaveApplied>("me/leave",
            new { staff_id = staffId, from = Ymd(from), to = Ymd(to), kind, reason }, ct: ct);

    /// <summary>
    /// This passes null through to the paged overload, which turns it into new PageQuery().
    /// </summary>
    public Task<StaffLeaveInbox> StaffLeaveInboxAsync(CancellationToken ct = default) =>
        StaffLeaveInboxAsync(null, ct);

    /// <summary>
    /// A null page becomes new PageQuery() for the recent list, so the query part is always
    /// present.
    /// </summary>
    public Task<StaffLeaveInbox> StaffLeaveInboxAsync(PageQuery? recent, CancellationToken ct = default) =>
        _http.GetAsync<StaffLeaveInbox>("staff/leave?" + (recent ?? new PageQuery()).ToQueryString(), ct);

    /// <summary>
    /// Staff leave uses "approve" or "reject", sent as action with the note beside it.
    /// </summary>
    public Task<StaffLeaveDecided> DecideStaffLeaveAsync(string requestId, bool approve, string note,
        CancellationToken ct = default) =>
        _http.PostAsync<StaffLeaveDecided>($"staff/leave/{requestId}",
            new { action = approve ? "approve" : "reject", note }, ct: ct);

    /// <summary>
    /// Posts an empty object to cancel the request named in the path.
    /// </summary>
    public Task<StaffAction> CancelStaffLeaveAsync(string requestId, CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>($"staff/leave/{requestId}/cancel", new { }, ct: ct);

    /// <summary>
    /// GET of biometric, typed as BiometricPage.
    /// </summary>
    public Task<BiometricPage> BiometricAsync(CancellationToken ct = default) =>
        _http.GetAsync<BiometricPage>("biometric", ct);

    /// <summary>
    /// The serial number and name go in the body; the reply is a ServerMessage.
    /// </summary>
    public Task<ServerMessage> RegisterBiometricAsync(string serialNo, string name, CancellationToken ct = default) =>
        _http.PostAsync<ServerMessage>("biometric", new { serial_no = serialNo, name }, ct: ct);

    /// <summary>
    /// The device id goes in the path and enabled is the only body field.
    /// </summary>
    public Task<StaffAction> SetBiometricEnabledAsync(string deviceId, bool enabled, CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>($"biometric/{deviceId}", new { enabled }, ct: ct);

    /// <summary>
    /// The punch data travels as one string under content, not as a file or base64.
    /// </summary>
    public Task<PunchesImported> ImportPunchesAsync(string content, CancellationToken ct = default) =>
        _http.PostAsync<PunchesImported>("biometric/import", new { content }, ct: ct);

    // ---- Payroll ------------------------------------------------------

    public Task<PayrollHome> PayrollAsync(CancellationToken ct = default) =>
        _http.GetAsync<PayrollHome>("payroll", ct);

    /// <summary>
    /// Percentages go through Amt, so 5m becomes "5.00" and 7.5m becomes "7.50".
    /// </summary>
    public Task<RulesSaved> SavePayrollRulesAsync(decimal employeePct, decimal employerPct, CancellationToken ct = default) =>
        _http.PostAsync<RulesSaved>("payroll/rules",
            new { pf_employee_pct = Amt(employeePct), pf_employer_pct = Amt(employerPct) }, ct: ct);

    /// <summary>
    /// The month is sent as the caller's text, not formatted here.
    /// </summary>
    public Task<PayrollChanged> PreparePayrollAsync(string month, CancellationToken ct = default) =>
        _http.PostAsync<PayrollChanged>("payroll/prepare", new { month }, ct: ct);

    /// <summary>
    /// Reads one payroll run by id.
    /// </summary>
    public Task<PayrollRunPage> PayrollRunAsync(string runId, CancellationToken ct = default) =>
        _http.GetAsync<PayrollRunPage>($"payroll/{runId}", ct);

    /// <summary>
    /// unpaid_days uses "0.#", which keeps at most one decimal place: 2.5m gives "2.5" and 3m gives
    /// "3", and finer fractions are rounded to one place. bonus and other_deduction go through Amt.
    /// </summary>
    public Task<PayrollChanged> AdjustPayslipAsync(string slipId, decimal unpaidDays, decimal bonus,
        decimal otherDeduction, string note, CancellationToken ct = default) =>
        _http.PostAsync<PayrollChanged>($"payroll/slips/{slipId}", new
        {
            unpaid_days = unpaidDays.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
            bonus = Amt(bonus),
            other_deduction = Amt(otherDeduction),
            note,
        }, ct: ct);

    /// <summary>
    /// Posts an empty object to approve the run named in the path.
    /// </summary>
    public Task<PayrollChanged> ApprovePayrollAsync(string runId, CancellationToken ct = default) =>
        _http.PostAsync<PayrollChanged>($"payroll/{runId}/approve", new { }, ct: ct);

    /// <summary>
    /// The payment date goes through Ymd.
    /// </summary>
    public Task<PayrollChanged> MarkPayrollPaidAsync(string runId, DateOnly paidOn, CancellationToken ct = default) =>
        _http.PostAsync<PayrollChanged>($"payroll/{runId}/paid", new { paid_on = Ymd(paidOn) }, ct: ct);

    /// <summary>
    /// Posts an empty object and returns PayslipsPrinted.
    /// </summary>
    public Task<PayslipsPrinted> PrintPayslipsAsync(string runId, CancellationToken ct = default) =>
        _http.PostAsync<PayslipsPrinted>($"payroll/{runId}/payslips/print", new { }, ct: ct);

    /// <summary>
    /// The bank sheet comes back as raw bytes for the caller to save. The false argument to
    /// GetBytesAsync matches the other file downloads here, while the photo and attachment reads
    /// pass true.
    /// </summary>
    public async Task<byte[]> PayrollBankSheetAsync(string runId, CancellationToken ct = default) =>
        await _http.GetBytesAsync($"payroll/{runId}/bank-sheet.csv", false, ct).ConfigureAwait(false);

    /// <summary>
    /// With no year the path is bare; a year is written with the invariant culture, so it has no
    /// digit grouping whatever the machine's culture.
    /// </summary>
    public Task<TaxAndFundPage> TaxAndFundAsync(int? year = null, CancellationToken ct = default) =>
        _http.GetAsync<TaxAndFundPage>("payroll/tax-and-fund" +
            (year is { } y ? "?year=" + y.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""), ct);

    /// <summary>
    /// method defaults to "bank". The amount goes through Amt and the deposit date through Ymd.
    /// </summary>
    public Task<StaffAction> RecordTaxDepositAsync(string month, string cprNo, DateOnly depositedOn,
        decimal amount, string method = "bank", CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>("payroll/tax-deposits", new
        {
            month,
            cpr_no = cprNo,
            deposited_on = Ymd(depositedOn),
            amount = Amt(amount),
            method,
        }, ct: ct);

    /// <summary>
    /// The deposit id goes in the path and the reason is the only body field.
    /// </summary>
    public Task<StaffAction> VoidTaxDepositAsync(string depositId, string reason, CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>($"payroll/tax-deposits/{depositId}/void", new { reason }, ct: ct);

    /// <summary>
    /// The year is a path segment written invariantly. A staffId adds "?staff=" and the escaped id,
    /// while null covers every staff member.
    /// </summary>
    public Task<TaxCertificatesPrinted> PrintTaxCertificatesAsync(int year, string? staffId = null,
        CancellationToken ct = default) =>
        _http.PostAsync<TaxCertificatesPrinted>(
            $"payroll/tax-certificates/{year.ToString(System.Globalization.CultureInfo.InvariantCulture)}/print"
            + (staffId == null ? "" : "?staff=" + Uri.EscapeDataString(staffId)), new { }, ct: ct);

    /// <summary>
    /// Amount through Amt and date through Ymd; method and reason are sent as given.
    /// </summary>
    public Task<StaffAction> PayOutFundAsync(string staffId, decimal amount, string method, DateOnly paidOn,
        string reason, CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>("payroll/fund/payout", new
        {
            staff_id = staffId,
            amount = Amt(amount),
            method,
            paid_on = Ymd(paidOn),
            reason,
        }, ct: ct);

    /// <summary>
    /// The payout id goes in the path and the reason is the only body field.
    /// </summary>
    public Task<StaffAction> ReverseFundPayoutAsync(string payoutId, string reason, CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>($"payroll/fund/payouts/{payoutId}/reverse", new { reason }, ct: ct);

    /// <summary>
    /// Like the advance, the loan carries both the amount and the monthly instalment through Amt,
    /// with the date through Ymd.
    /// </summary>
    public Task<StaffAction> GiveFundLoanAsync(string staffId, decimal amount, decimal monthly, string method,
        DateOnly givenOn, string reason, CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>("payroll/fund/loans", new
        {
            staff_id = staffId,
            amount = Amt(amount),
            monthly = Amt(monthly),
            method,
            given_on = Ymd(givenOn),
            reason,
        }, ct: ct);

    /// <summary>
    /// The loan id goes in the path and the reason is the only body field.
    /// </summary>
    public Task<StaffAction> CancelFundLoanAsync(string loanId, string reason, CancellationToken ct = default) =>
        _http.PostAsync<StaffAction>($"payroll/fund/loans/{loanId}/cancel", new { reason }, ct: ct);

    // ---- Licence --------------------------------------------------------

    public Task<LicenceStatus> LicenceAsync(CancellationToken ct = default) =>
        _http.GetAsync<LicenceStatus>("licence", ct);

    /// <summary>
    /// GET of licence/request, typed as LicenceRequest.
    /// </summary>
    public Task<LicenceRequest> LicenceRequestAsync(CancellationToken ct = default) =>
        _http.GetAsync<LicenceRequest>("licence/request", ct);

    /// <summary>
    /// The activation code travels as-is in the body.
    /// </summary>
    public Task<LicenceActivated> ActivateLicenceAsync(string code, CancellationToken ct = default) =>
        _http.PostAsync<LicenceActivated>("licence/activate", new { code }, ct: ct);

    /// <summary>
    /// Uses the same body shape as activation but posts to licence/offline and returns
    /// LicenceUpdated.
    /// </summary>
    public Task<LicenceUpdated> ImportOfflineCodeAsync(string code, CancellationToken ct = default) =>
        _http.PostAsync<LicenceUpdated>("licence/offline", new { code }, ct: ct);

    /// <summary>
    /// Posts an empty object to licence/check.
    /// </summary>
    public Task<LicenceChecked> CheckLicenceAsync(CancellationToken ct = default) =>
        _http.PostAsync<LicenceChecked>("licence/check", new { }, ct: ct);

    /// <summary>
    /// Posts an empty object; the reply carries the pairing code.
    /// </summary>
    public Task<PairingCode> MakePairingCodeAsync(CancellationToken ct = default) =>
        _http.PostAsync<PairingCode>("licence/pairing", new { }, ct: ct);

    /// <summary>
    /// The code and four device properties are flattened into one body.
    /// </summary>
    public Task<CounterPaired> PairCounterAsync(string code, DeviceInfo device, CancellationToken ct = default) =>
        _http.PostAsync<CounterPaired>("licence/pair", new
        {
            code,
            device_fingerprint = device.Fingerprint,
            device_hardware = device.Hardware,
            device_name = device.Name,
            app_version = device.AppVersion,
        }, ct: ct);

    // ---- Menu -----------------------------------------------------------

    public async Task<MenuLayout> MenuAsync(CancellationToken ct = default) =>
        (await _http.GetAsync<MenuReply>("me/menu", ct)).Layout;

    /// <summary>
    /// Saving goes through PutAsync with the layout wrapped as layout. Like MenuAsync, it returns
    /// only the reply's Layout.
    /// </summary>
    public async Task<MenuLayout> SaveMenuAsync(MenuLayout layout, CancellationToken ct = default) =>
        (await _http.PutAsync<MenuReply>("me/menu", new { layout }, ct)).Layout;

    /// <summary>
    /// DeleteAsync is typed to MenuReply, but returning it as plain Task drops that result, so
    /// callers only await completion.
    /// </summary>
    public Task ResetMenuAsync(CancellationToken ct = default) =>
        _http.DeleteAsync<MenuReply>("me/menu", ct);

    // ---- Reports --------------------------------------------------------

    private static string RptQ(string v) => Uri.EscapeDataString(v ?? "");

    /// <summary>
    /// Same invariant yyyy-MM-dd format as Ymd, kept beside the other report helpers.
    /// </summary>
    private static string RptYmd(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the period part of a report query. It always starts with preset and adds from and to
    /// only when set.
    /// </summary>
    private static string RptPeriod(ReportPeriodQuery? q)
    {
        // A null query means preset "today" with no dates.
        q ??= new ReportPeriodQuery("today", null, null);
        // The preset is escaped through RptQ, so a null preset becomes "preset=".
        var s = "preset=" + RptQ(q.Preset);
        // from is appended only when set.
        if (q.From is { } f) s += "&from=" + RptYmd(f);
        // A query with both dates gives "preset=" followed by the escaped preset, then "&from="
        // and "&to=" each with a yyyy-MM-dd date.
        if (q.To is { } t) s += "&to=" + RptYmd(t);
        // The result has no leading "?" or "&"; callers supply the separator.
        return s;
    }

    /// <summary>
    /// Builds the body form of the same period for the print calls, so a printed report and an
    /// on-screen report read the same preset and dates.
    /// </summary>
    private static object RptPeriodBody(ReportPeriodQuery? q)
    {
        // The null default is the same as in RptPeriod: preset "today" with no dates.
        var period = q ?? new ReportPeriodQuery("today", null, null);
        // Unset dates go as null rather than being left out.
        return new
        {
            preset = period.Preset,
            from = period.From is { } f ? RptYmd(f) : null,
            to = period.To is { } t ? RptYmd(t) : null,
        };
    }

    /// <summary>
    /// GET of reports, typed as ReportCenter.
    /// </summary>
    public Task<ReportCenter> ReportCenterAsync(CancellationToken ct = default) =>
        _http.GetAsync<ReportCenter>("reports", ct);

    /// <summary>The server sends the metric dictionary itself; the record wraps it.</summary>
    public async Task<ReportMetrics> MetricsAsync(CancellationToken ct = default) =>
        new(await _http.GetAsync<IReadOnlyDictionary<string, ReportMetric>>("reports/metrics", ct));

    /// <summary>
    /// Sends the period so the reply can report it as a ResolvedPeriod.
    /// </summary>
    public Task<ResolvedPeriod> ResolvePeriodAsync(ReportPeriodQuery q, CancellationToken ct = default) =>
        _http.GetAsync<ResolvedPeriod>("reports/period?" + RptPeriod(q), ct);

    /// <summary>
    /// compare is always sent, as "true" or "false", after the period.
    /// </summary>
    public Task<CollectionSummary> CollectionReportAsync(ReportPeriodQuery q, bool compare = false,
        CancellationToken ct = default) =>
        _http.GetAsync<CollectionSummary>("reports/collection?" + RptPeriod(q) + "&compare=" + (compare ? "true" : "false"), ct);

    /// <summary>
    /// This reads the collection entries for a period with optional method, kind and cashier
    /// filters.
    /// </summary>
    public Task<CollectionEntries> CollectionEntriesAsync(ReportPeriodQuery q, string? method = null,
        string? kind = null, string? cashierId = null, PageQuery? page = null, CancellationToken ct = default)
    {
        // A null page becomes new PageQuery(), whose pairs are gathered into this list.
        var query = new List<string>();
        (page ?? new PageQuery()).Append(query);
        // The period comes first and the page pairs follow after one "&".
        var path = "reports/collection/entries?" + RptPeriod(q) + "&" + string.Join("&", query);
        // method is appended only when not null or empty.
        if (!string.IsNullOrEmpty(method)) path += "&method=" + RptQ(method);
        // kind follows the same rule.
        if (!string.IsNullOrEmpty(kind)) path += "&kind=" + RptQ(kind);
        // cashier follows the same rule.
        if (!string.IsNullOrEmpty(cashierId)) path += "&cashier=" + RptQ(cashierId);
        // All filters are escaped through RptQ before the request is sent.
        return _http.GetAsync<CollectionEntries>(path, ct);
    }

    /// <summary>
    /// The dues report uses the period query with no other filters.
    /// </summary>
    public Task<DuesReport> DuesReportAsync(ReportPeriodQuery q, CancellationToken ct = default) =>
        _http.GetAsync<DuesReport>("reports/dues?" + RptPeriod(q), ct);

    /// <summary>
    /// The CSV export of the collection summary comes back as raw bytes with the same period query.
    /// </summary>
    public async Task<byte[]> CollectionCsvAsync(ReportPeriodQuery q, CancellationToken ct = default) =>
        await _http.GetBytesAsync("reports/collection/export.csv?" + RptPeriod(q), false, ct).ConfigureAwait(false);

    /// <summary>
    /// The entries CSV takes only the period; the method, kind, cashier and page filters of the
    /// on-screen list are not sent.
    /// </summary>
    public async Task<byte[]> CollectionEntriesCsvAsync(ReportPeriodQuery q, CancellationToken ct = default) =>
        await _http.GetBytesAsync("reports/collection/entries.csv?" + RptPeriod(q), false, ct).ConfigureAwait(false);

    /// <summary>
    /// Printing sends the period in the body through RptPeriodBody rather than in the query string.
    /// </summary>
    public Task<ReportPrinted> PrintCollectionReportAsync(ReportPeriodQuery q, CancellationToken ct = default) =>
        _http.PostAsync<ReportPrinted>("reports/collection/print", RptPeriodBody(q), ct: ct);

    /// <summary>
    /// family defaults to false. Unset dates go as null, otherwise yyyy-MM-dd.
    /// </summary>
    public Task<ReportPrinted> PrintFeeStatementAsync(string studentId, bool family = false,
        DateOnly? from = null, DateOnly? to = null, CancellationToken ct = default) =>
        _http.PostAsync<ReportPrinted>($"students/{studentId}/statement/print", new
        {
            family,
            from = from is { } f ? RptYmd(f) : null,
            to = to is { } t ? RptYmd(t) : null,
        }, ct: ct);

    /// <summary>
    /// The campus comparison uses only the period query.
    /// </summary>
    public Task<CampusComparisonReport> CampusComparisonAsync(ReportPeriodQuery q, CancellationToken ct = default) =>
        _http.GetAsync<CampusComparisonReport>("reports/compare?" + RptPeriod(q), ct);

    /// <summary>
    /// A null period sends no preset at all, not even "today", because RptPeriod is skipped; the
    /// page pairs then come right after "?".
    /// </summary>
    public Task<ChallansForPeriod> ChallansForPeriodAsync(ReportPeriodQuery? q = null, PageQuery? page = null,
        CancellationToken ct = default) =>
        _http.GetAsync<ChallansForPeriod>("reports/challans?" + (q == null ? "" : RptPeriod(q) + "&")
            + (page ?? new PageQuery()).ToQueryString(), ct);

    /// <summary>
    /// The exam filter is added only when examId is not null or empty.
    /// </summary>
    public Task<SubjectAnalysis> SubjectAnalysisAsync(string? examId = null, CancellationToken ct = default) =>
        _http.GetAsync<SubjectAnalysis>("reports/subjects" + (string.IsNullOrEmpty(examId) ? "" : "?exam=" + RptQ(examId)), ct);

    /// <summary>
    /// A week date adds "?week=" and the date; otherwise the path is bare.
    /// </summary>
    public Task<TeacherLoadReport> TeacherLoadAsync(DateOnly? week = null, CancellationToken ct = default) =>
        _http.GetAsync<TeacherLoadReport>("reports/teachers" + (week is { } w ? "?week=" + RptYmd(w) : ""), ct);

    /// <summary>
    /// The cashier closing report uses only the period query.
    /// </summary>
    public Task<CashierClosingReport> CashierClosingReportAsync(ReportPeriodQuery q, CancellationToken ct = default) =>
        _http.GetAsync<CashierClosingReport>("reports/cashier?" + RptPeriod(q), ct);

    /// <summary>
    /// Builds the query shared by the session attendance report and its CSV, so both see the same
    /// filters.
    /// </summary>
    private static string RptAttendance(DateOnly? from, DateOnly? to, string? sectionId, int? threshold, bool onlyBelow)
    {
        // Pairs are collected so the "?" appears only when something is set.
        var query = new List<string>();
        // from is added only when given.
        if (from is { } f) query.Add("from=" + RptYmd(f));
        // to is added only when given.
        if (to is { } t) query.Add("to=" + RptYmd(t));
        // section is skipped only when null or empty.
        if (!string.IsNullOrEmpty(sectionId)) query.Add("section=" + RptQ(sectionId));
        // The threshold is written as an invariant integer.
        if (threshold is { } th) query.Add("threshold=" + th.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // "below=true" is added only when onlyBelow is true.
        if (onlyBelow) query.Add("below=true");
        // With section "s1" and threshold 75 this returns "?section=s1&threshold=75"; with nothing
        // set it returns "".
        return query.Count > 0 ? "?" + string.Join("&", query) : "";
    }

    /// <summary>
    /// Every filter is optional and goes through RptAttendance.
    /// </summary>
    public Task<SessionAttendancePage> SessionAttendanceAsync(DateOnly? from = null, DateOnly? to = null,
        string? sectionId = null, int? threshold = null, bool onlyBelow = false, CancellationToken ct = default) =>
        _http.GetAsync<SessionAttendancePage>("reports/attendance" + RptAttendance(from, to, sectionId, threshold, onlyBelow), ct);

    /// <summary>
    /// Returns the CSV bytes for exactly the filters the on-screen report would use.
    /// </summary>
    public async Task<byte[]> SessionAttendanceCsvAsync(DateOnly? from = null, DateOnly? to = null,
        string? sectionId = null, int? threshold = null, bool onlyBelow = false, CancellationToken ct = default) =>
        await _http.GetBytesAsync("reports/attendance.csv" + RptAttendance(from, to, sectionId, threshold, onlyBelow), false, ct)
            .ConfigureAwait(false);

    /// <summary>
    /// The reply is a bare list of SavedView.
    /// </summary>
    public Task<IReadOnlyList<SavedView>> SavedViewsAsync(CancellationToken ct = default) =>
        _http.GetAsync<IReadOnlyList<SavedView>>("reports/views", ct);

    public Task<SavedViewResult> SaveViewAsync(string route, string name,
        IReadOnlyDictionary<string, string> parameters, CancellationToken ct = default) =>
        _http.PostAsync<SavedViewResult>("reports/views", new { route, name, @params = parameters }, ct: ct);

    /// <summary>
    /// Deletion is a POST to a "/delete" path with an empty body; the reply stays an untyped
    /// JsonElement.
    /// </summary>
    public Task<JsonElement> DeleteViewAsync(string viewId, CancellationToken ct = default) =>
        _http.PostAsync<JsonElement>($"reports/views/{viewId}/delete", new { }, ct: ct);

    /// <summary>
    /// GET of home, typed as HomePage.
    /// </summary>
    public Task<HomePage> HomeAsync(CancellationToken ct = default) =>
        _http.GetAsync<HomePage>("home", ct);

    // ---- Settings & employees -----------------------------------------

    public Task<SettingsCounts> SettingsCountsAsync(CancellationToken ct = default) =>
        _http.GetAsync<SettingsCounts>("settings", ct);

    /// <summary>
    /// GET of settings/classes, typed as ClassesPage.
    /// </summary>
    public Task<ClassesPage> ClassesAsync(CancellationToken ct = default) =>
        _http.GetAsync<ClassesPage>("settings/classes", ct);

    /// <summary>
    /// A null id and a set id post to the same path. levelOrder is sent as a number.
    /// </summary>
    public Task<SavedItem> SaveClassAsync(string? id, string name, string? nameUr, int levelOrder, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("settings/classes", new { id, name, name_ur = nameUr, level_order = levelOrder }, ct: ct);

    /// <summary>
    /// medium and shift default to "english" and "morning"; capacity and class teacher are optional
    /// nulls.
    /// </summary>
    public Task<SavedItem> SaveSectionAsync(string? id, string classId, string name,
        string medium = "english", string shift = "morning", int? capacity = null,
        string? classTeacherId = null, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("settings/sections",
            new { id, class_id = classId, name, medium, shift, capacity, class_teacher_id = classTeacherId }, ct: ct);

    /// <summary>Deletes a section, but only when nothing still belongs to it.</summary>
    public Task<SavedItem> DeleteSectionAsync(string sectionId, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>($"settings/sections/{sectionId}/delete", new { }, ct: ct);

    /// <summary>
    /// This passes null through to the paged overload, which turns it into new PageQuery().
    /// </summary>
    public Task<UsersPage> SettingsUsersAsync(CancellationToken ct = default) =>
        SettingsUsersAsync(null, ct);

    /// <summary>
    /// A null page becomes new PageQuery(), so the users path always carries a query part.
    /// </summary>
    public Task<UsersPage> SettingsUsersAsync(PageQuery? page, CancellationToken ct = default) =>
        _http.GetAsync<UsersPage>("settings/users?" + (page ?? new PageQuery()).ToQueryString(), ct);

    /// <summary>
    /// A null email is sent as "" rather than null. Roles are flattened through Grants.
    /// </summary>
    public Task<SavedItem> CreateUserAsync(string name, string email, string? phone, string password,
        IReadOnlyList<RoleGrant> roles, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("settings/users", new
        {
            name, email = email ?? "", phone, password,
            roles = Grants(roles),
        }, ct: ct);

    /// <summary>
    /// Uses the same email fallback and role flattening as creation; no password is sent here.
    /// </summary>
    public Task<SavedItem> UpdateUserAsync(string userId, string name, string email,
        string? phone, IReadOnlyList<RoleGrant> roles, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>($"settings/users/{userId}", new
        {
            name, email = email ?? "", phone, roles = Grants(roles),
        }, ct: ct);

    /// <summary>
    /// The user id goes in the path and active is the only body field.
    /// </summary>
    public Task<SavedItem> SetUserActiveAsync(string userId, bool active, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>($"settings/users/{userId}/active", new { active }, ct: ct);

    /// <summary>
    /// The new password travels in the body under password.
    /// </summary>
    public Task<SavedItem> ResetUserPasswordAsync(string userId, string password, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>($"settings/users/{userId}/password", new { password }, ct: ct);

    /// <summary>
    /// GET of settings/roles, typed as RolesPage.
    /// </summary>
    public Task<RolesPage> SettingsRolesAsync(CancellationToken ct = default) =>
        _http.GetAsync<RolesPage>("settings/roles", ct);

    /// <summary>
    /// A null roleId and a set roleId post to the same path, and permissions is serialised as a
    /// JSON array.
    /// </summary>
    public Task<SavedItem> SaveRoleAsync(string? roleId, string name,
        IReadOnlyList<string> permissions, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("settings/roles", new { role_id = roleId, name, permissions }, ct: ct);

    /// <summary>
    /// Each grant becomes a role and campus pair. Casting to object lets the anonymous objects sit
    /// in an object[] for the body.
    /// </summary>
    private static object[] Grants(IReadOnlyList<RoleGrant> roles) =>
        roles.Select(r => (object)new { role_id = r.RoleId, campus_id = r.CampusId }).ToArray();

    /// <summary>
    /// GET of settings/subjects, typed as SubjectsPage.
    /// </summary>
    public Task<SubjectsPage> SettingsSubjectsAsync(CancellationToken ct = default) =>
        _http.GetAsync<SubjectsPage>("settings/subjects", ct);

    /// <summary>
    /// code, name and the optional Urdu name go with the id, which is null when none is given.
    /// </summary>
    public Task<SavedItem> SaveSubjectAsync(string? id, string code, string name, string? nameUr, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("settings/subjects", new { id, code, name, name_ur = nameUr }, ct: ct);

    /// <summary>
    /// This is the settings-side room save with kind defaulting to "classroom". It is distinct from
    /// the hostel SaveRoomAsync overload, which takes a HostelRoomInput.
    /// </summary>
    public Task<SavedItem> SaveRoomAsync(string? id, string name, string kind = "classroom",
        int? capacity = null, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("settings/rooms", new { id, name, kind, capacity }, ct: ct);

    /// <summary>
    /// GET of settings/fees, typed as FeeSettingsPage.
    /// </summary>
    public Task<FeeSettingsPage> FeeSettingsAsync(CancellationToken ct = default) =>
        _http.GetAsync<FeeSettingsPage>("settings/fees", ct);

    /// <summary>
    /// kind defaults to "income", sortOrder to 100 and isActive to true.
    /// </summary>
    public Task<SavedItem> SaveFeeHeadAsync(string? id, string code, string name, string? nameUr,
        string kind = "income", int sortOrder = 100, bool isActive = true,
        CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("settings/fee-heads",
            new { id, code, name, name_ur = nameUr, kind, sort_order = sortOrder, is_active = isActive }, ct: ct);

    /// <summary>
    /// The nested grid keeps its keys, and each amount becomes two-decimal text or stays null.
    /// {"c1":{"h1":2500m,"h2":null}} travels as {"c1":{"h1":"2500.00","h2":null}}. dueDay defaults
    /// to 10 and frequency to "monthly".
    /// </summary>
    public Task<FeeStructureSaved> SaveFeeStructureAsync(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, decimal?>> grid,
        DateOnly effectiveFrom, int dueDay = 10, string frequency = "monthly",
        IReadOnlyDictionary<string, string>? frequencies = null, CancellationToken ct = default) =>
        _http.PostAsync<FeeStructureSaved>("settings/fee-structure", new
        {
            grid = grid.ToDictionary(c => c.Key,
                c => c.Value.ToDictionary(h => h.Key,
                    h => h.Value is { } v ? v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : null)),
            frequency,
            frequencies,
            due_day = dueDay,
            effective_from = effectiveFrom.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        }, ct: ct);

    /// <summary>
    /// The id is null or set on the same path, and all seven bank fields go as given.
    /// </summary>
    public Task<SavedItem> SaveBankAccountAsync(string? id, BankAccountInput bank, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("settings/banks", new
        {
            id,
            bank_name = bank.BankName,
            branch_name = bank.BranchName,
            branch_code = bank.BranchCode,
            account_title = bank.AccountTitle,
            account_no = bank.AccountNo,
            iban = bank.Iban,
            is_default = bank.IsDefault,
        }, ct: ct);

    /// <summary>
    /// GET of settings/calendar, typed as CalendarPage.
    /// </summary>
    public Task<CalendarPage> SettingsCalendarAsync(CancellationToken ct = default) =>
        _http.GetAsync<CalendarPage>("settings/calendar", ct);

    /// <summary>
    /// A null to date stays null; from is always formatted.
    /// </summary>
    public Task<HolidaysAdded> AddHolidayAsync(DateOnly from, DateOnly? to, string label,
        CancellationToken ct = default) =>
        _http.PostAsync<HolidaysAdded>("settings/holidays", new
        {
            from = from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            to = to?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            label,
        }, ct: ct);

    /// <summary>Removes a holiday, with any paired ones named alongside.</summary>
    public Task<HolidaysRemoved> RemoveHolidayAsync(string holidayId, IReadOnlyList<string>? alsoIds = null,
        CancellationToken ct = default) =>
        _http.PostAsync<HolidaysRemoved>($"settings/holidays/{holidayId}/delete",
            new { ids = alsoIds ?? Array.Empty<string>() }, ct: ct);

    /// <summary>
    /// Both dates are always formatted yyyy-MM-dd invariantly; the client does not check that
    /// startsOn precedes endsOn.
    /// </summary>
    public Task<SavedItem> SaveSessionAsync(string? id, string name, DateOnly startsOn, DateOnly endsOn,
        CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("settings/sessions", new
        {
            id,
            name,
            starts_on = startsOn.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ends_on = endsOn.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        }, ct: ct);

    /// <summary>
    /// GET of settings/campuses, typed as CampusesPage.
    /// </summary>
    public Task<CampusesPage> SettingsCampusesAsync(CancellationToken ct = default) =>
        _http.GetAsync<CampusesPage>("settings/campuses", ct);

    /// <summary>
    /// The seven campus fields are renamed to snake_case; the id is null or set on the same path.
    /// </summary>
    public Task<SavedItem> SaveCampusAsync(string? id, CampusInput campus, CancellationToken ct = default) =>
        _http.PostAsync<SavedItem>("settings/campuses", new
        {
            id,
            name = campus.Name,
            code = campus.Code,
            series_prefix = campus.SeriesPrefix,
            city = campus.City,
            address = campus.Address,
            phone = campus.Phone,
            ntn = campus.Ntn,
        }, ct: ct);

    /// <summary>
    /// GET of settings/online-payments, typed as OnlineGatewaysPage.
    /// </summary>
    public Task<OnlineGatewaysPage> OnlineGatewaysAsync(CancellationToken ct = default) =>
        _http.GetAsync<OnlineGatewaysPage>("settings/online-payments", ct);

    /// <summary>
    /// GET of settings/documents, typed as DocumentsPage.
    /// </summary>
    public Task<DocumentsPage> DocumentsSettingsAsync(CancellationToken ct = default) =>
        _http.GetAsync<DocumentsPage>("settings/documents", ct);

    /// <summary>
    /// kind is placed into the path as given.
    /// </summary>
    public Task<DocumentDesignPage> DocumentDesignAsync(string kind, CancellationToken ct = default) =>
        _http.GetAsync<DocumentDesignPage>($"settings/documents/{kind}", ct);

    /// <summary>Name, palette and logo are school-wide and apply to every document at once.</summary>
    public Task<BrandingSaved> SaveBrandingAsync(BrandingInput branding, byte[]? logo = null,
        bool removeLogo = false, CancellationToken ct = default) =>
        _http.PostAsync<BrandingSaved>("settings/branding", new
        {
            school_name = branding.SchoolName,
            school_name_ur = branding.SchoolNameUr,
            primary_color = branding.PrimaryColor,
            campus_address = branding.CampusAddress,
            campus_phone = branding.CampusPhone,
            logo = logo == null ? null : Convert.ToBase64String(logo),
            remove_logo = removeLogo,
        }, ct: ct);

    /// <summary>
    /// Copies are projected to enabled and labels, or null when absent. publish true sends action
    /// "publish" and false sends "draft", so one call can save and publish.
    /// </summary>
    public Task<DocumentDraftSaved> SaveDocumentDraftAsync(string kind, DocumentDraft draft,
        bool publish = false, CancellationToken ct = default) =>
        _http.PostAsync<DocumentDraftSaved>($"settings/documents/{kind}", new
        {
            copies = draft.Copies?.ToDictionary(c => c.Key,
                c => new { enabled = c.Value.Enabled, label = c.Value.Label, label_ur = c.Value.LabelUr }),
            show = draft.Show,
            instructions = draft.Instructions,
            style = draft.Style,
            action = publish ? "publish" : "draft",
            paper = draft.Paper,
            orientation = draft.Orientation,
            per_sheet = draft.PerSheet,
            margins = draft.Margins,
            font_size = draft.FontSize,
            header = draft.Header,
            footer_text = draft.FooterText,
            signatures = draft.Signatures,
            checklist = draft.Checklist,
            fields = draft.Fields,
        }, ct: ct);

    /// <summary>
    /// Posts an empty object to the document kind's reset path.
    /// </summary>
    public Task<DocumentDraftSaved> ResetDocumentDraftAsync(string kind, CancellationToken ct = default) =>
        _http.PostAsync<DocumentDraftSaved>($"settings/documents/{kind}/reset", new { }, ct: ct);

    /// <summary>
    /// This publishes through its own path; SaveDocumentDraftAsync with publish true reaches
    /// publishing by a different route.
    /// </summary>
    public Task<DocumentPublished> PublishDocumentAsync(string kind, CancellationToken ct = default) =>
        _http.PostAsync<DocumentPublished>($"settings/documents/{kind}/publish", new { }, ct: ct);

    /// <summary>
    /// Posts an empty object to discard the draft; the reply is a RecordSaved.
    /// </summary>
    public Task<RecordSaved> DiscardDocumentDraftAsync(string kind, CancellationToken ct = default) =>
        _http.PostAsync<RecordSaved>($"settings/documents/{kind}/discard", new { }, ct: ct);

    /// <summary>
    /// The preview is read as a FrozenDocument, the same type the issued documents use.
    /// </summary>
    public Task<FrozenDocument> DocumentPreviewAsync(string kind, CancellationToken ct = default) =>
        _http.GetAsync<FrozenDocument>($"settings/documents/{kind}/preview", ct);

    /// <summary>
    /// GET of settings/attendance, typed as AttendanceModePage.
    /// </summary>
    public Task<AttendanceModePage> AttendanceModeAsync(CancellationToken ct = default) =>
        _http.GetAsync<AttendanceModePage>("settings/attendance", ct);

    /// <summary>
    /// The reply is an untyped JsonObject.
    /// </summary>
    public Task<JsonObject> SetAttendanceModeAsync(string mode, CancellationToken ct = default) =>
        _http.PostAsync<JsonObject>("settings/attendance/mode", new { mode }, ct: ct);

    /// <summary>
    /// GET of settings/modules, typed as ModulesPage.
    /// </summary>
    public Task<ModulesPage> ModulesAsync(CancellationToken ct = default) =>
        _http.GetAsync<ModulesPage>("settings/modules", ct);

    /// <summary>
    /// The module key goes into the path as given and enabled is the only body field.
    /// </summary>
    public Task<JsonObject> SetModuleAsync(string key, bool enabled, CancellationToken ct = default) =>
        _http.PostAsync<JsonObject>($"settings/modules/{key}", new { enabled }, ct: ct);

    // ---- Signing up -----------------------------------------------

    /// <summary>
    /// Sets up a school here on this computer; the token comes back in the same breath, so the desk is
    /// signed in too.
    /// </summary>
    public Task<TokenIssued> SetUpSchoolAsync(NewSchool s, string deviceName,
        CancellationToken ct = default) =>
        _http.PostAsync<TokenIssued>("setup/school", new
        {
            school_name = s.SchoolName, campus_name = s.CampusName, city = s.City, preset = s.Preset,
            monthly_tuition = s.MonthlyTuition, owner_name = s.OwnerName, email = s.Email,
            phone = s.Phone, password = s.Password, password_confirmation = s.PasswordConfirmation,
            device_name = deviceName,
        }, ct: ct);

    // ---- Joining ---------------------------------------------------

    /// <summary>
    /// This computer joins a school that already lives in the cloud instead of making a new one, with
    /// the key its office generates. The long timeout covers the first pull of the school's data.
    /// </summary>
    public Task<SchoolJoined> JoinFromCloudAsync(string cloudUrl, string key,
        CancellationToken ct = default) =>
        _http.PostAsync<SchoolJoined>("setup/join", new { cloud_url = cloudUrl, key },
            ct: ct,
            requestTimeout: ApiClient.LongRequestTimeout);

    /// <summary>
    /// Joins a school from the cloud as the school's owner computer rather than a counter.
    /// </summary>
    public Task<SchoolJoined> JoinAsOwnerComputerAsync(string cloudUrl, string key,
        CancellationToken ct = default) =>
        _http.PostAsync<SchoolJoined>("setup/join",
            new { cloud_url = cloudUrl, key, mode = "owner" },
            ct: ct,
            requestTimeout: ApiClient.LongRequestTimeout);

    // ---- Operations ----------------------------------------------

    public Task<SupportPage> SupportAsync(CancellationToken ct = default) =>
        SupportAsync(null, ct);

    /// <summary>
    /// A null page becomes new PageQuery(), so the support path always carries a query part.
    /// </summary>
    public Task<SupportPage> SupportAsync(PageQuery? page, CancellationToken ct = default) =>
        _http.GetAsync<SupportPage>($"support?{(page ?? new PageQuery()).ToQueryString()}", ct);

    /// <summary>
    /// urgent true sends priority "urgent" and false sends "normal". A missing file sends both
    /// attachment fields as null; otherwise the content is base64.
    /// </summary>
    public Task<TicketOpened> OpenTicketAsync(string subject, string category, bool urgent,
        string body, SupportFile? file = null, CancellationToken ct = default) =>
        _http.PostAsync<TicketOpened>("support", new
        {
            subject, category, priority = urgent ? "urgent" : "normal", body,
            attachment_base64 = file == null ? null : Convert.ToBase64String(file.Content),
            attachment_name = file?.FileName,
        }, ct: ct);

    /// <summary>
    /// Reads one ticket thread by id.
    /// </summary>
    public Task<SupportThread> TicketAsync(string ticketId, CancellationToken ct = default) =>
        _http.GetAsync<SupportThread>($"support/{ticketId}", ct);

    /// <summary>
    /// The attachment fields follow the same rule as opening a ticket.
    /// </summary>
    public Task<OpsMessage> ReplyTicketAsync(string ticketId, string body,
        SupportFile? file = null, CancellationToken ct = default) =>
        _http.PostAsync<OpsMessage>($"support/{ticketId}/reply", new
        {
            body,
            attachment_base64 = file == null ? null : Convert.ToBase64String(file.Content),
            attachment_name = file?.FileName,
        }, ct: ct);

    /// <summary>
    /// reopen defaults to false, so the same path either resolves or reopens.
    /// </summary>
    public Task<OpsMessage> ResolveTicketAsync(string ticketId, bool reopen = false,
        CancellationToken ct = default) =>
        _http.PostAsync<OpsMessage>($"support/{ticketId}/resolve", new { reopen }, ct: ct);

    /// <summary>
    /// The attachment comes back as raw bytes; true is passed to GetBytesAsync as for the voucher
    /// bill and the photo.
    /// </summary>
    public Task<byte[]> SupportAttachmentAsync(string messageId, CancellationToken ct = default) =>
        _http.GetBytesAsync($"support/files/{messageId}", true, ct);

    /// <summary>
    /// The reply is a bare list of Announcement.
    /// </summary>
    public Task<IReadOnlyList<Announcement>> AnnouncementsAsync(CancellationToken ct = default) =>
        _http.GetAsync<IReadOnlyList<Announcement>>("announcements", ct);

    /// <summary>
    /// The typed JsonElement reply is dropped by returning plain Task.
    /// </summary>
    public Task DismissAnnouncementAsync(string announcementId, CancellationToken ct = default) =>
        _http.PostAsync<JsonElement>($"announcements/{announcementId}/dismiss", new { }, ct: ct);

    // ---- Subscription ----------------------------------------------

    public Task<SubscriptionPage> SubscriptionAsync(CancellationToken ct = default) =>
        _http.GetAsync<SubscriptionPage>("subscription", ct);

    /// <summary>
    /// plan, cycle and note go as given; coupon may be null.
    /// </summary>
    public Task<OpsMessage> RequestPlanAsync(string plan, string cycle, string note,
        string? coupon, CancellationToken ct = default) =>
        _http.PostAsync<OpsMessage>("subscription/request",
            new { plan, cycle, note, coupon }, ct: ct);

    /// <summary>
    /// The invoice id goes in the path and the payment reference is the only body field.
    /// </summary>
    public Task<OpsMessage> SubmitInvoicePaymentAsync(string invoiceId, string reference,
        CancellationToken ct = default) =>
        _http.PostAsync<OpsMessage>($"subscription/invoices/{invoiceId}", new { reference }, ct: ct);

    /// <summary>Where to send a non-cash payment.</summary>
    public Task<PayTo> PayToAsync(CancellationToken ct = default) =>
        _http.GetAsync<PayTo>("platform/pay-to", ct);

    /// <summary>
    /// Uses the same escaping as the other query helpers; null becomes "".
    /// </summary>
    private static string OpsQ(string v) => Uri.EscapeDataString(v ?? "");

    // ---- Backups ------------------------------------------------------

    public Task<SyncSummary> SyncStatusAsync(CancellationToken ct = default) =>
        _http.GetAsync<SyncSummary>("sync/status", ct);

    /// <summary>Office detail: what each device uploads and the unresolved conflicts.</summary>
    public Task<SyncPage> SyncPageAsync(CancellationToken ct = default) =>
        _http.GetAsync<SyncPage>("sync", ct);

    /// <summary>One conflict, resolved toward what the cloud holds.</summary>
    public Task<SyncPage> KeepCloudCopyAsync(Guid conflict, CancellationToken ct = default) =>
        _http.PostAsync<SyncPage>($"sync/conflicts/{conflict}/keep", new { }, ct: ct);

    /// <summary>One conflict, resolved toward this server.</summary>
    public Task<SyncPage> UseLocalCopyAsync(Guid conflict, CancellationToken ct = default) =>
        _http.PostAsync<SyncPage>($"sync/conflicts/{conflict}/use-local", new { }, ct: ct);

    /// <summary>Joins this server to the school's cloud from its own desk.</summary>
    public Task<SyncConnected> ConnectCloudAsync(string cloudUrl, string key,
        CancellationToken ct = default) =>
        _http.PostAsync<SyncConnected>("sync/connect", new { cloud_url = cloudUrl, key }, ct: ct);

    /// <summary>Leaves the cloud deliberately.</summary>
    public Task<SyncChanged> DisconnectCloudAsync(CancellationToken ct = default) =>
        _http.PostAsync<SyncChanged>("sync/disconnect", new { }, ct: ct);

    /// <summary>
    /// Runs one sync turn now. Long timeout: a first pull can legitimately take a while for a big school.
    /// </summary>
    public Task<SyncRan> SyncNowAsync(CancellationToken ct = default) =>
        _http.PostAsync<SyncRan>("sync/now", new { }, ct: ct, requestTimeout: ApiClient.LongRequestTimeout);

    /// <summary>
    /// When list is null the page number becomes new PageQuery(page); a given list overrides page.
    /// status always travels, empty when null, while batch and channel are appended only when not
    /// null.
    /// </summary>
    public Task<MessagesPage> MessagesAsync(string? status = null, string? batchId = null,
        int page = 1, CancellationToken ct = default, PageQuery? list = null, string? channel = null) =>
        _http.GetAsync<MessagesPage>(
            $"messages?status={OpsQ(status)}&{(list ?? new PageQuery(page)).ToQueryString()}" +
            (batchId == null ? "" : "&batch=" + OpsQ(batchId)) +
            (channel == null ? "" : "&channel=" + OpsQ(channel)), ct);

    /// <summary>Cost and reach before sending: the price and the length rule live only on the server.</summary>
    public Task<MessageEstimate> EstimateMessageAsync(MessageDraft d, CancellationToken ct = default) =>
        _http.PostAsync<MessageEstimate>("messages/estimate", new
        {
            audience = d.Audience,
            sections = d.Sections ?? Array.Empty<string>(),
            channel = d.Channel,
            text = d.Text,
        }, ct: ct);

    /// <summary>Queues (scheduled) or dispatches now.</summary>
    public Task<MessagesQueued> SendMessageAsync(MessageDraft d, CancellationToken ct = default) =>
        _http.PostAsync<MessagesQueued>("messages/send", new
        {
            audience = d.Audience,
            sections = d.Sections ?? Array.Empty<string>(),
            channel = d.Channel,
            title = d.Title,
            text = d.Text,
        }, ct: ct);

    /// <summary>
    /// Posts an empty object to cancel the message named in the path.
    /// </summary>
    public Task<OpsMessage> CancelMessageAsync(string messageId, CancellationToken ct = default) =>
        _http.PostAsync<OpsMessage>($"messages/{messageId}/cancel", new { }, ct: ct);

    /// <summary>
    /// Posts an empty object to retry the message named in the path.
    /// </summary>
    public Task<OpsMessage> RetryMessageAsync(string messageId, CancellationToken ct = default) =>
        _http.PostAsync<OpsMessage>($"messages/{messageId}/retry", new { }, ct: ct);

    /// <summary>
    /// The amount is invariant two-decimal text, so 1000m becomes "1000.00".
    /// </summary>
    public Task<CreditOrdered> RequestCreditAsync(decimal amount, CancellationToken ct = default) =>
        _http.PostAsync<CreditOrdered>("messages/credit",
            new { amount = amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) }, ct: ct);

    /// <summary>
    /// The order id goes in the path and the payment reference is the only body field.
    /// </summary>
    public Task<OpsMessage> SubmitCreditPaymentAsync(string orderId, string reference,
        CancellationToken ct = default) =>
        _http.PostAsync<OpsMessage>($"messages/orders/{orderId}", new { reference }, ct: ct);

    // ------------------------------------------------------------
    // Message preferences and signatures
    // ------------------------------------------------------------

    public Task<NotificationSettings> NotificationSettingsAsync(CancellationToken ct = default) =>
        _http.GetAsync<NotificationSettings>("settings/notifications", ct);

    public Task<NotificationSaved> SaveNotificationRuleAsync(string @event, bool enabled,
        string channel, string language, string template, CancellationToken ct = default) =>
        _http.PostAsync<NotificationSaved>($"settings/notifications/{OpsQ(@event)}", new
        {
            enabled,
            channel,
            language,
            template,
        }, ct: ct);

    /// <summary>
    /// The signature text is the only body field.
    /// </summary>
    public Task<NotificationSaved> SaveMessageSignatureAsync(string signature,
        CancellationToken ct = default) =>
        _http.PostAsync<NotificationSaved>("settings/notifications/signature",
            new { signature }, ct: ct);

    /// <summary>
    /// GET of backups, typed as BackupsPage; unlike taking or checking a copy, it uses the default
    /// timeout.
    /// </summary>
    public Task<BackupsPage> BackupsAsync(CancellationToken ct = default)
        => _http.GetAsync<BackupsPage>("backups", ct);

    /// <summary>
    /// Takes a checked copy now. Long timeout — a complete copy verifies every page of the file, so
    /// the work scales with the school.
    /// </summary>
    public Task<BackupMade> BackUpNowAsync(CancellationToken ct = default)
        => _http.PostAsync<BackupMade>("backups", new { }, ct: ct,
            requestTimeout: ApiClient.LongRequestTimeout);

    /// <summary>
    /// Checks a saved copy without taking anything in.
    /// </summary>
    public Task<RestoreChecked> CheckBackupAsync(string file, CancellationToken ct = default)
        => _http.PostAsync<RestoreChecked>("backups/verify", new { file }, ct: ct,
            requestTimeout: ApiClient.LongRequestTimeout);
}
