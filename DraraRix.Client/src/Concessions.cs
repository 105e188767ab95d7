using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

// ─────────────────────────────────────────────────────────────────
//  Page-level wire shapes
//  ──────────────────────
//  The pure ts decides WHICH concessions belong on the page (the
//  approved branch+session scope) and in WHAT order (active first).
//  The website renders them and re-fetches when the operator changes
//  the filters — the scope never moves to JS.
//
//  Money never goes through `double`: amounts arrive as DECIMAL
//  STRINGS and are kept as strings here (same invariant as the
//  /program-sap JSON stance).
// ─────────────────────────────────────────────────────────────────

/// <summary>The GET result: the scoped, filtered, page-sliced list plus the page-level metadata the approved pure file computed server-side (fee-head options for the chart-head filter, the closed concessionKind taxonomy, the permission gate). The rows arrive ALREADY per-page.</summary>
/// <param name="List">The server-paged row slice (<c>Rows</c> is this page's items; <c>Page</c> the shared pager state).</param>
/// <param name="Heads">The scoped fee-head options for the chart-head filter, so the website never re-derives the scope.</param>
public sealed record ConcessionsPage(
    [property: JsonPropertyName("rows")] PagedList<ConcessionRow> List,
    IReadOnlyList<Choice> Heads,
    IReadOnlyDictionary<string, string> Kinds,
    // ng: !!role && role !== 'Viewer' — Grant renders when set.
    [property: JsonPropertyName("can_approve")] bool CanGrant,
    // echoed back so a reload keeps the operator's toggle.
    [property: JsonPropertyName("can_recall")] bool ShowEnded,
    // "a grant may cover siblings" heuristic chips (0..2 per render).
    IReadOnlyList<SiblingSuggestion> Siblings)
{
    /// <summary>The current page's row window (a server slice — no client-side paging in the flip).</summary>
    [JsonIgnore] public IReadOnlyList<ConcessionRow> Rows => List.Items;
}

// ─────────────────────────────────────────────────────────────────
//  POST seam contracts
//
//  Grant / end POST a fully-computed plan and carry back EXACTLY the
//  text the approved service finally set — the 200 bodies are inside
//  the filter's 2xx-only internal rethrow set, so Message / Id /
//  Applied parse out of them, and template + args stay alongside so
//  the website's t(template, args, message) gets what it needs.
// ─────────────────────────────────────────────────────────────────

/// <summary>The submit payload <c>grantConcession</c> posts as the sole grantable-heads array element: chart head, kind+value, reason, effective date, and the explicit-apply-to-raised intent.</summary>
public sealed record NewConcession(
    string StudentId,
    string FeeHeadId,
    // 'percent' | 'amount' — a resident Kind. SCHOLARSHIP / RTE are DATA inside `Reason` (the `[SCHOLARSHIP] Name` / `[RTE] RTE-…` marker), never a value of this field: POST /api/finance/concessions → TryParseCharacteristic throws "'SCHOLARSHIP' is not recognised." in the allow-list.
    string Kind,

    // Exactly one is non-null, by Kind.
    decimal? Percent, decimal? Amount,
    // [`${kindTag(kind)}] ${value}`.
    string Reason,

    // omitted = active now.
    DateOnly? EffectiveFrom = null,
    // explicit opt-in.
    bool ApplyToRaised = true);

/// <summary>The <c>grantConcession</c> 200 body read before JsonDocument disposal: the new concession id, the saved ledger's applied count, the dispatched verbatim text, and the translation template+args. HTTP errors after read go ApiHttpException.Body.</summary>
public sealed record ConcessionGranted(
    string Id,
    [property: JsonPropertyName("applied_now")] int Applied,
    string? Message,
    string? Template,
    IReadOnlyDictionary<string, string>? Args);

/// <summary>The end seam's 200 — carries the day the concession finally ended + the verbatim dispatch text + template (the modal surfaces "Ended")</summary>
public sealed record ConcessionEnded(
    string Id,
    [property: JsonPropertyName("on")] string? EndedOn,
    string? Message,
    string? Template,
    IReadOnlyDictionary<string, string>? Args);

// ─────────────────────────────────────────────────────────────────
//  Bank account option — the grant/end/reversal modal's seed-source picker shape
//
//  The API returns a BARE JSON array (org/bankAccounts.ts −
//  `Promise<IBankAccountTable[]>`), NOT an `organization/listWithPage`
//  envelope — the codebase playbook's bare-array exception. The website
//  maps each IBankAccountTable into this record before seeding BOTH the
//  Receipts bank-all scroll store and the Cash on-hand Choice<string[]>
//  picker, so DEPOSITED_IN seeds BANK/<int>/<batch> rows (NOT the empty
//  Cash picker) — matches React Dashboard.tsx's AccountCard /
//  collectionApi.ts seed flow.
//
//  Id is the tbl_BankAccounts surrogate key, carried as a string.
//  AccountNo is the scope value the picker constructs
//  `BANK/<branch>/<accountNo>` from for the SCOPE_TYPE filter.

/// <summary>One account option the picker's <c>Choice&lt;string[]&gt;.Children</c> rehydrates, pre-mapped from the raw <c>IBankAccountTable</c> bare-array. <c>Id</c> is the <c>tbl_BankAccounts</c> surrogate key (scope <c>BANK/&lt;INTERNAL&gt;/&lt;AccountNo&gt;</c> builds from it); <c>IsDefault</c> marks the single default card so the UI can sort or hint it.</summary>
public sealed record BankAccountOption(
    string Id,
    string BankName,
    string AccountNo,
    bool IsDefault);
