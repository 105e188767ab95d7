namespace DraraRix.Core.Fees;

/// <summary>Gap-free document numbering per <c>(campus, doc_type)</c>.
/// <c>UPDATE … RETURNING</c> under the row lock makes the read-and-increment
/// atomic; a transaction that takes a number but rolls back also undoes the
/// increment.</summary>
public sealed class NumberSeries
{
    private readonly DraraRix.Core.Data.CampusSession db;
    public NumberSeries(DraraRix.Core.Data.CampusSession db) => this.db = db;

    public async Task<string> NextAsync(string docType)
    {
        if (!db.InTransaction)
            throw new InvalidOperationException("Document numbers must be taken inside the posting transaction.");

        var row = await TakeAsync(docType);
        if (row is null)
        {
            // First document on this campus: the prefix lives on the campus
            // row, the counter row is created in the same transaction.
            var prefix = await db.ScalarAsync<string>(
                "SELECT series_prefix FROM campuses WHERE id = @c", new { c = db.Campus })
                + "-" + (Codes.TryGetValue(docType, out var c) ? c : docType.ToUpperInvariant());

            await db.ExecuteAsync(
                "INSERT INTO number_series (tenant_id, campus_id, doc_type, prefix, next_value) VALUES (@t, @c, @d, @p, 1) ON CONFLICT DO NOTHING",
                new { t = db.Tenant, c = db.Campus, d = docType, p = prefix });
            // Taking again instead of returning 1 directly covers a concurrent first insert: ON
            // CONFLICT DO NOTHING skips ours, and the retry then waits on that row's lock.
            row = await TakeAsync(docType);
        }
        // Formats the number zero-padded to six digits, e.g. prefix "N1-R" and value 42 give
        // "N1-R-000042"; values of a million or more print wider rather than being cut.
        return $"{row!.prefix}-{row.value:000000}";
    }

    /// <summary>
    /// RETURNING yields the value before the increment, so the first number drawn from a new row is
    /// 1.
    /// </summary>
    private Task<Taken?> TakeAsync(string docType) => db.FirstOrDefaultAsync<Taken>("""
        UPDATE number_series SET next_value = next_value + 1
        WHERE tenant_id = @t AND campus_id = @c AND doc_type = @d
        RETURNING prefix, next_value - 1 AS value
        """, new { t = db.Tenant, c = db.Campus, d = docType });

    /// <summary>
    /// Kinds not listed fall back to the upper-cased docType as their prefix code.
    /// </summary>
    private static readonly Dictionary<string, string> Codes = new()
    {
        ["receipt"] = "R", ["refund"] = "RF", ["challan"] = "C", ["voucher"] = "V",
        ["leaving"] = "SLC", ["character"] = "CC", ["bonafide"] = "BC",
    };
    private sealed record Taken(string prefix, long value);
}
