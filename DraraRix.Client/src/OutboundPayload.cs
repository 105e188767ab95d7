/*
 * Immutable records carry data for posted payments, recorded prints, app updates, error receipts
 * and challan summaries, and a static helper formats rupee amounts for display.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record PostedPayment(
    string Id,
    string ReceiptNo,
    string Kind,
    string Method,
    decimal Amount,
    string PostingDate,
    string? SnapshotId,
    string? PrintUrl,
    bool Saved,
    bool Replayed);

/// <summary>
/// The "reprint" JSON property maps to IsReprint when System.Text.Json serializes or deserializes
/// this record.
/// </summary>
public sealed record PrintRecorded(string Id, [property: JsonPropertyName("reprint")] bool IsReprint);

public sealed record AppUpdate(
    string Version,
    string Notes,
    string DownloadUrl,
    string Sha256,
    bool Required,
    string PublishedAt);

public sealed record ErrorReceived(bool Received);

/// <summary>
/// PKR display with thousands grouping.
/// </summary>
public static class Pkr
{
    public static string Format(decimal amount)
    {
        decimal abs = Math.Abs(amount);
        // Whole amounts drop the decimals: 1234 gives "1,234", while 1234.5 gives "1,234.50".
        string s = abs % 1 == 0
            ? abs.ToString("#,0", CultureInfo.InvariantCulture)
            : abs.ToString("#,0.00", CultureInfo.InvariantCulture);
        // The sign goes before "Rs", so -1500 gives "−Rs 1,500".
        return (amount < 0 ? "−" : "") + "Rs " + s;
    }
}

/// <summary>
/// Expired compares ValidUntil with the local machine's date, and is false for any status other
/// than "issued" or for an unparseable ValidUntil.
/// </summary>
public sealed record ChallanSummary(
    string Id,
    string ChallanNo,
    string DueOn,
    string ValidUntil,
    decimal AmountDue,
    string Status,
    string? ClosedReason,
    string? SnapshotId,
    string? FamilyId)
{
    /// <summary>An issued challan past its valid-until day, as the server's challan states count it.</summary>
    public bool Expired => Status == "issued" && DateOnly.TryParse(ValidUntil, CultureInfo.InvariantCulture, out var d)
        && d < DateOnly.FromDateTime(DateTime.Today);
}
