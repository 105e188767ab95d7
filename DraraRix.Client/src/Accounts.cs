/*
 * Records for account data: a monthly overview with heads, statement, trend, vouchers and cash and
 * bank totals, a new-voucher request, and the results returned after saving, voiding or printing.
 */
using System.Net.Http.Json;
using DraraRix.Client;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// End binds to the JSON field from, CanRecord to can_create and CanVoid to can_approve, so these
/// C# names can change without changing the wire format.
/// </summary>
public sealed record AccountsOverview(
    string Month,
    [property: JsonPropertyName("from")] string End,
    string Kind,
    IReadOnlyDictionary<string, string> Kinds,
    AccountHeads? Heads,
    IncomeStatement? Statement,
    IReadOnlyList<TrendMonth>? Trend,
    IReadOnlyList<VoucherRow>? Vouchers,
    decimal Cash,
    decimal Bank,
    [property: JsonPropertyName("can_create")] bool CanRecord,
    [property: JsonPropertyName("can_approve")] bool CanVoid);

/// <summary>
/// Amount stays a string; every field after EntryDate is optional, and Method defaults to cash.
/// </summary>
public sealed record NewVoucher(
    string Kind,
    string Amount,
    string EntryDate,
    string? HeadId = null,
    string Method = "cash",
    string? Party = null,
    string? Reference = null,
    string? Note = null,
    byte[]? Bill = null,
    string? BillFileName = null);

public sealed record VoucherSaved(
    VoucherDetail Voucher,
    string Month,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

public sealed record VoucherVoided(
    VoucherDetail Voucher,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

public sealed record AccountsDocumentPrinted(FrozenDocument Document);
