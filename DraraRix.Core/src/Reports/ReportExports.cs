/*
 * Builds the collection-report exports for the current session: two CSV files and a frozen print
 * snapshot. Each export method first requires "reports.export" and pulls its figures from
 * CollectionReport. It then assembles rows or a payload and writes a "report.exported" audit event
 * carrying the report name, the format and the period. Entry-level detail appears only when
 * "reports.finance.counter" holds, and the entries CSV demands it outright. MetaRows supplies the
 * header block shared by both CSVs, and Csv turns the object rows into UTF-8 bytes through
 * ReportMath.CsvLine.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using Npgsql;
using NpgsqlTypes;

namespace DraraRix.Core.Reports;

/// <summary>CSV/print builders for collection reports.
/// Report access is itself audited (`report.exported`).
///
/// Consumes the report's server model only: the CSV rows (totals,
/// per-method table, fee heads, metric dictionary, entries, meta) are built
/// in this class.</summary>
public sealed class ReportExports(CampusSession db)
{
    /// <summary>
    /// Invariant culture makes a date such as 5 March 2024 print as 2024-03-05 whatever the server
    /// locale is.
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>Frozen print payload: everything the print template needs,
    /// verbatim from the server report model (never client DOM scraping).</summary>
    public sealed record CollectionDoc(string title, string school, JsonElement report, JsonElement? entries);

    /// <summary>Template "meta" rows (service-owned campus header shape).</summary>
    public static List<object[]> MetaRows(CollectionReport.Meta meta)
    {
        // The first row is a single title cell, and every later row is a label/value pair.
        List<object[]> rows =
        [
            [meta.Title],
            ["Scope", meta.Scope],
            ["Period", meta.Period.Label],
            ["From", Ymd(meta.Period.From)],
            ["To", Ymd(meta.Period.To)],
            ["Units", meta.Units],
            ["Generated", meta.GeneratedAt]
        ];
        // One "Data current as of" row per freshness entry; a live source is
        // shown as "live (source)".
        foreach (CollectionReport.Freshness f in meta.Freshness)
        {
            // Example: campus "Main" with DataCurrentAsOf "now" and source "ledger" gives "Main:
            // live (ledger)". Any other DataCurrentAsOf value is printed unchanged after the
            // campus name.
            rows.Add(["Data current as of",
                f.Campus + ": " + (f.DataCurrentAsOf == "now"
                    ? "live (" + f.Source + ")" : f.DataCurrentAsOf)]);
        }
        // Filters are joined as key=value pairs separated by ", ". An empty filter dictionary
        // writes the word "none" rather than leaving the cell blank.
        rows.Add(["Filters",
            meta.Filters.Count > 0
                ? string.Join(", ", meta.Filters.Select(kv => kv.Key + "=" + kv.Value)) : "none"]);
        return rows;
    }

    /// <summary>
    /// Empty rows separate the sections, which come in this order: meta, totals, payment methods,
    /// fee heads, metric dictionary, and then the optional entries.
    /// </summary>
    public async Task<byte[]> CollectionCsvAsync(Period period)
    {
        Authorizer auth = new(db);
        await auth.RequireAsync("reports.export");
        CollectionReport report = new(db);
        CollectionReport.Summary s = await report.SummaryAsync(period, false);
        CollectionReport.SummaryTotals t = s.Totals;

        List<object[]> rows = MetaRows(s.Meta);
        rows.Add([]);
        rows.Add(["Totals", "PKR"]);
        rows.Add(["Gross collection", t.Gross]);
        rows.Add(["Refunds", t.Refunds]);
        rows.Add(["Approved reversals", t.Reversals]);
        rows.Add(["Net collection", t.Net]);
        rows.Add(["of which refundable deposits (liability)", t.DepositsReceived]);
        rows.Add(["Fee income net of deposits", t.IncomeNet]);
        rows.Add(["Receipts", t.Receipts]);

        rows.Add([]);
        rows.Add(["Payment method", "Receipts", "Gross", "Returned", "Net"]);
        foreach (CollectionReport.MethodLine m in s.ByMethod)
        {
            rows.Add([m.Label, m.Receipts, m.Gross, m.Returned, m.Net]);
        }

        rows.Add([]);
        rows.Add(["Fee head", "Type", "Net"]);
        foreach (CollectionReport.HeadLine h in s.ByHead)
        {
            rows.Add([h.Head, h.Kind, h.Amount]);
        }

        rows.Add([]);
        rows.Add(["Metric", "Definition", "Formula", "Date basis"]);
        foreach (MetricDictionary.Metric m in s.Metrics.Values)
        {
            rows.Add([m.Name, m.Definition, m.Formula, m.DateBasis]);
        }

        // Without counter permission the entries section is left out silently rather than raising
        // an error, so the summary sections still export.
        if (await auth.CanAsync("reports.finance.counter"))
        {
            rows.Add([]);
            rows.Add(["Entries"]);
            rows.Add(["Receipt", "Posted", "Posting date", "Student", "Admission no",
                "Method", "Type", "Original receipt", "Cashier", "Amount (signed)"]);
            List<CollectionReport.Entry> entries = await report.AllEntriesAsync(period);
            foreach (CollectionReport.Entry e in entries)
            {
                rows.Add([e.ReceiptNo, e.PostedAt, Ymd(e.PostingDate), e.Student, e.AdmissionNo,
                    e.MethodLabel, e.Kind, e.OriginalReceipt, e.Cashier, e.SignedAmount]);
            }
            // The footer repeats the summary's net total rather than adding up the listed amounts.
            // Nine cells come before it so that it lines up under "Amount (signed)".
            rows.Add(["Net of all entries", "", "", "", "", "", "", "", "", t.Net]);
        }

        // The audit record is written only after every row has been read, so a failed read leaves
        // no audit entry. If the audit write throws, no file is returned.
        await db.InTransactionAsync(() => new Audit(db).RecordAsync("report.exported", "report", null,
            null, new
            {
                report = "collection",
                format = "csv",
                period = PeriodJson(period)
            }));
        return Csv(rows);
    }

    /// <summary>
    /// Unlike the collection CSV, this method throws when counter permission is missing instead of
    /// leaving rows out. It uses snake_case headers and the raw e.Method value rather than
    /// MethodLabel.
    /// </summary>
    public async Task<byte[]> EntriesCsvAsync(Period period)
    {
        Authorizer auth = new(db);
        await auth.RequireAsync("reports.export");
        await auth.RequireAsync("reports.finance.counter");
        CollectionReport report = new(db);
        List<object[]> rows = MetaRows(await report.MetaAsync("Collection entries", period));
        rows.Add([]);
        rows.Add(["receipt_no", "posted_at", "posting_date", "student", "admission_no", "method",
            "kind", "original_receipt", "cashier", "signed_amount_pkr"]);
        List<CollectionReport.Entry> entries = await report.AllEntriesAsync(period);
        foreach (CollectionReport.Entry e in entries)
        {
            rows.Add([e.ReceiptNo, e.PostedAt, Ymd(e.PostingDate), e.Student, e.AdmissionNo, e.Method,
                e.Kind, e.OriginalReceipt, e.Cashier, e.SignedAmount]);
        }
        await db.InTransactionAsync(() => new Audit(db).RecordAsync("report.exported", "report", null,
            null, new
            {
                report = "collection_entries",
                format = "csv",
                period = PeriodJson(period)
            }));
        return Csv(rows);
    }

    /// <summary>Freeze the collection report for printing. Entries are
    /// included only for users allowed to see them, and ONE transaction
    /// freezes the snapshot and records report.exported.</summary>
    public async Task<Snapshots.Frozen> PrintCollectionAsync(Period period)
    {
        Authorizer auth = new(db);
        await auth.RequireAsync("reports.export");
        CollectionReport report = new(db);
        CollectionReport.Summary s = await report.SummaryAsync(period, false);
        // Entries are serialized with the same ReportMath.Json options as the summary, and they
        // become null when the user may not see them.
        JsonElement? entries = await auth.CanAsync("reports.finance.counter")
            ? (JsonElement?)JsonSerializer.SerializeToElement(await report.AllEntriesAsync(period),
                ReportMath.Json)
            : null;
        // Looks up the school name for the session tenant; a missing row falls back to an empty
        // string.
        string school = await db.ScalarAsync<string>(
            "SELECT name FROM tenants WHERE id = @id", new { id = db.Tenant }) ?? "";
        CollectionDoc doc = new(s.Meta.Title + " · " + s.Meta.Period.Label, school,
            JsonSerializer.SerializeToElement(s, ReportMath.Json), entries);

        // The freeze and the audit run inside a single InTransactionAsync call, so a failing audit
        // write also undoes the frozen snapshot.
        return await db.InTransactionAsync(async () =>
        {
            Snapshots.Frozen frozen = await new Snapshots(db).FreezeAsync("collection_report", "campus",
                db.Campus, doc, true);
            await new Audit(db).RecordAsync("report.exported", "report", null,
                null, new
                {
                    report = "collection",
                    format = "print",
                    period = PeriodJson(period)
                });
            return frozen;
        });
    }


    /// <summary>
    /// Example: name "collection" and ext "csv" for 2024-01-01 to 2024-01-31 gives
    /// "collection-20240101-20240131.csv".
    /// </summary>
    public static string FileName(string name, string ext, Period p)
        => $"{name}-{p.From:yyyyMMdd}-{p.To:yyyyMMdd}.{ext}";

    /// <summary>
    /// Carries the dates as yyyy-MM-dd strings, formatted the same way as the CSV cells.
    /// </summary>
    private static object PeriodJson(Period p) => new { preset = p.Preset, from = Ymd(p.From), to = Ymd(p.To), label = p.Label };

    private static string Ymd(DateOnly d) => d.ToString("yyyy-MM-dd", En);

    private static byte[] Csv(IEnumerable<object[]> rows)
    {
        // The encoder below is created with its preamble turned off, so this leading character is
        // the only BOM in the output.
        StringBuilder sb = new("\uFEFF"); // BOM: Excel reads UTF-8 names right
        foreach (object?[] row in rows)
        {
            sb.Append(ReportMath.CsvLine(row));
        }
        return new UTF8Encoding(false).GetBytes(sb.ToString());
    }
}
