using System.Data;
using Dapper;

namespace DraraRix.Core.Data;

/// <summary>Classic offset paging for screens that need "page N of M" — useful up to a few
/// thousand rows. This is the default: nobody should have to think about cursors.</summary>
public sealed record PageRequest(int Page = 1, int PerPage = Paging.DefaultPerPage, string? After = null, string? Before = null)
{
    public PageRequest Normalized() => this with
    {
        Page = Math.Max(1, Page),
        PerPage = PerPage is >= 1 and <= Paging.MaxPerPage ? PerPage : Paging.DefaultPerPage,
    };

    public int Offset => (Math.Max(1, Page) - 1) * PerPage;

    /// <summary>draw everything (cheque draws, wallet statements, the day's analytics). No
    /// window, no count, no limit clause — the cap is the caller's explicit decision.</summary>
    public static PageRequest All => new(1, int.MaxValue);

    public bool IsAll => PerPage == int.MaxValue;
}

public sealed record Paged<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Page,
    int PerPage,
    bool TotalEstimated = false,
    string? FirstCursor = null,
    string? LastCursor = null)
{
    public int Pages => Math.Max(1, (int)Math.Ceiling(Total / (double)Math.Max(1, PerPage)));

    public int From => Items.Count == 0 ? 0 : (Page - 1) * PerPage + 1;

    public int To => Items.Count == 0 ? 0 : (Page - 1) * PerPage + Items.Count;

    public Paged<TOut> Map<TOut>(Func<T, TOut> map) => new(Items.Select(map).ToList(), Total, Page, PerPage, TotalEstimated, FirstCursor, LastCursor);
}

public static class Paging
{
    /// <summary>Never load an entire portfolio into a page.</summary>
    public const int DefaultPerPage = 20;

    public const int MaxPerPage = 100;

    /// <summary>Past this many rows the total becomes an approximation and the UI says so.</summary>
    public const int CountCap = 10_000;

    public static async Task<Paged<T>> OffsetAsync<T>(
        this CampusSession db,
        string select,
        string from,
        string order,
        object args,
        PageRequest request,
        int? countCap = null)
    {
        // Normalizing All would turn its int.MaxValue page size into the default of 20, so it is
        // passed through untouched.
        var r = request.IsAll ? request : request.Normalized();
        var p = new DynamicParameters(args);
        // A null limit becomes LIMIT NULL, which PostgreSQL treats as no limit at all.
        p.Add("eb_limit", r.IsAll ? null : r.PerPage);
        p.Add("eb_offset", r.IsAll ? 0 : r.Offset);

        var rows = (await db.QueryAsync<T>($"SELECT {select} {from} ORDER BY {order} LIMIT @eb_limit OFFSET @eb_offset", p)).ToList();

        if (r.IsAll)
            return new(rows, rows.Count, 1, Math.Max(1, rows.Count));

        var (total, estimated) = await TotalAsync(db, from, args, r, rows.Count, countCap);
        // A page past the end comes back empty; this re-runs the query at the last page so the
        // caller never lands on a blank screen. With total 45 and 20 per page, page 9 becomes page
        // 3.
        if (rows.Count == 0 && r.Page > 1 && total > 0)
        {
            var last = Math.Max(1, (int)Math.Ceiling(total / (double)r.PerPage));
            return await OffsetAsync<T>(db, select, from, order, args, r with { Page = last }, countCap);
        }
        return new(rows, total, r.Page, r.PerPage, estimated);
    }

    /// <summary>Keyset pagination for append-style screens (wallet statements, activity logs,
    /// chequebook draws): O(log n) and stable as new rows land at the tail. Cursors are opaque
    /// to callers — see <see cref="Cursor"/>.</summary>
    public static async Task<Paged<T>> KeysetAsync<T>(
        CampusSession db,
        string select,
        string from,
        string timeColumn,
        string idColumn,
        object args,
        PageRequest request,
        Func<T, (DateTimeOffset At, Guid Id)> key,
        int countCap = CountCap)
    {
        var r = request.Normalized();
        var p = new DynamicParameters(args);
        p.Add("eb_limit", r.PerPage);

        var after = Cursor.TryDecode(r.After);
        // After wins when both cursors are sent; Before is read only when After is missing or
        // fails to decode.
        var before = after is null ? Cursor.TryDecode(r.Before) : null;

        List<T> rows;
        if (after is { } a)
        {
            p.Add("eb_at", a.At);
            p.Add("eb_id", a.Id);
            rows = (await db.QueryAsync<T>(
                $"SELECT {select} {from} AND ({timeColumn}, {idColumn}) < (@eb_at, @eb_id) ORDER BY {timeColumn} DESC, {idColumn} DESC LIMIT @eb_limit", p)).ToList();
        }
        else if (before is { } b)
        {
            p.Add("eb_at", b.At);
            p.Add("eb_id", b.Id);
            rows = (await db.QueryAsync<T>(
                $"SELECT {select} {from} AND ({timeColumn}, {idColumn}) > (@eb_at, @eb_id) ORDER BY {timeColumn} ASC, {idColumn} ASC LIMIT @eb_limit", p)).ToList();
            // Rows before the cursor are fetched oldest-first so the limit keeps the ones nearest
            // the cursor; reversing them restores descending order.
            rows.Reverse(); // present the page in its natural (newest-first) order
        }
        else
        {
            // Without a cursor this falls back to offset paging, so a first visit or a page number
            // still works.
            p.Add("eb_offset", r.Offset);
            rows = (await db.QueryAsync<T>($"SELECT {select} {from} ORDER BY {timeColumn} DESC, {idColumn} DESC LIMIT @eb_limit OFFSET @eb_offset", p)).ToList();
        }

        var (total, estimated) = await TotalAsync(db, from, args, r, rows.Count, countCap, seek: after is not null || before is not null);
        // The last < r.Page test stops the retry from recursing forever when an estimated total
        // still points at an empty page.
        if (rows.Count == 0 && r.Page > 1 && total > 0 && after is null && before is null && Math.Max(1, (int)Math.Ceiling(total / (double)r.PerPage)) is var last && last < r.Page)
            return await KeysetAsync(db, select, from, timeColumn, idColumn, args, r with { Page = last }, key, countCap);

        return new(
            rows,
            total,
            r.Page,
            r.PerPage,
            estimated,
            FirstCursor: rows.Count > 0 ? Cursor.Encode(key(rows[0])) : null,
            LastCursor: rows.Count > 0 ? Cursor.Encode(key(rows[^1])) : null);
    }

    /// <summary>The total for a page: exact when we're short, exact when we know there's only
    /// one page, and otherwise a bounded count flagged as an estimate — a page-number row never
    /// promises a figure it didn't measure.</summary>
    private static async Task<(int Total, bool Estimated)> TotalAsync(CampusSession db, string from, object args, PageRequest r, int rowCount, int? cap, bool seek = false)
    {
        // A short first page already holds every row, so its length is the exact total. After a
        // cursor seek the page number tells us nothing, so this shortcut is skipped.
        if (!seek && r.Page == 1 && rowCount < r.PerPage)
            return (rowCount, false);
        if (cap is { } limit)
        {
            var p = new DynamicParameters(args);
            // Counting one past the cap tells "exactly the cap" apart from "more than the cap":
            // 10,001 counted rows report 10,000 flagged as estimated.
            p.Add("eb_cap", limit + 1);
            var capped = await db.ScalarAsync<long>($"SELECT count(*) FROM (SELECT 1 {from} LIMIT @eb_cap) eb_capped", p);
            return capped > limit ? (limit, true) : ((int)capped, false);
        }
        // A null cap means an unbounded exact count, which is what OffsetAsync does by default.
        return ((int)await db.ScalarAsync<long>($"SELECT count(*) {from}", args), false);
    }

    /// <summary>In-memory paging for data already materialised (risk scores, sync results).</summary>
    public static Paged<T> Slice<T>(this IEnumerable<T> all, PageRequest request)
    {
        var list = all as IReadOnlyList<T> ?? all.ToList();
        if (request.IsAll)
            return new(list, list.Count, 1, Math.Max(1, list.Count));
        var r = request.Normalized();
        var pages = Math.Max(1, (int)Math.Ceiling(list.Count / (double)r.PerPage));
        // A page past the end is clamped to the last page, so an empty list still reports page 1.
        var page = Math.Min(r.Page, pages);
        return new(list.Skip((page - 1) * r.PerPage).Take(r.PerPage).ToList(), list.Count, page, r.PerPage);
    }

    /// <summary>Keyset cursors for append-style lists.</summary>
    public static class Cursor
    {
        public static string Encode((DateTimeOffset At, Guid Id) key)
        {
            // Time is stored as whole microseconds since the Unix epoch, matching PostgreSQL
            // timestamp precision; anything below a microsecond is dropped.
            var micros = (key.At.ToUniversalTime() - DateTimeOffset.UnixEpoch).Ticks / TimeSpan.TicksPerMicrosecond;
            var raw = $"{micros.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{key.Id:N}";
            // URL-safe base64 with no padding, so the cursor can travel in a query string without
            // escaping.
            return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(raw)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static (DateTimeOffset At, Guid Id)? TryDecode(string? cursor)
        {
            // Overlong or blank input is rejected before decoding. Every malformed cursor yields
            // null, and the caller then treats it as a request with no cursor.
            if (string.IsNullOrWhiteSpace(cursor) || cursor.Length > 120)
                return null;
            try
            {
                var padded = cursor.Replace('-', '+').Replace('_', '/');
                // Restores the padding that Encode stripped, rounding the length up to a multiple
                // of 4.
                padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
                var raw = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(padded));
                var parts = raw.Split(':');
                return parts.Length == 2
                    && long.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out var micros)
                    && Guid.TryParse(parts[1], out var id)
                        ? (DateTimeOffset.UnixEpoch.AddTicks(micros * TimeSpan.TicksPerMicrosecond), id)
                        : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
