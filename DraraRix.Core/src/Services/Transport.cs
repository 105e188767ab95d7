/*
 * Manages school transport for the session's campus: routes with vehicle and driver details, the
 * ordered stops on each route, and student assignments that run over a date range. An assignment
 * counts as riding on a day when it started on or before that day and has no end or ends on or
 * after it, and the listing, capacity, roster, search, picker and profile queries all apply that
 * same test. Writes run inside db.InTransactionAsync and record an audit entry. A rider's fee is
 * fixed when the assignment is made: the given amount first, then the stop's fee, then the
 * route's. PrintAsync reuses ShowAsync to turn a route's current riders into a frozen driver's
 * roster.
 */
namespace DraraRix.Core.Services;

using System.CodeDom.Compiler;
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using DraraRix.Core.Academics;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

public sealed partial class Transport(CampusSession db)
{
    /// <summary>
    /// Invariant culture, so parsing stop hours and formatting dates and times give the same text
    /// whatever the server's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Keys are the stored vehicle_kind codes, and SaveRouteAsync accepts only these exact
    /// lower-case keys; values are the labels printed on the driver's list, where PrintAsync falls
    /// back to the raw code if a stored kind is missing here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Kinds = new Dictionary<string, string>
    {
        ["van"] = "Van", ["coaster"] = "Coaster", ["bus"] = "Bus", ["rickshaw"] = "Rickshaw",
    };

    /// <summary>
    /// Keys are the only trip codes AssignAsync accepts; PrintAsync prints its own shorter labels
    /// rather than these values.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Trips = new Dictionary<string, string>
    {
        ["both"] = "Pick-up and drop", ["pickup"] = "Pick-up only", ["drop"] = "Drop only",
    };

    /// <summary>
    /// One route.  MonthlyFee is what a student without a stop fee pays.
    /// </summary>
    public sealed record RouteInput(
        string Name, string VehicleKind = "van", int? Capacity = null, string? MonthlyFee = null,
        string? VehicleNo = null,
        string? DriverName = null, string? DriverPhone = null, string? DriverCnic = null, string? AttendantName = null,
        bool? IsActive = null);

    /// <summary>
    /// A null Id inserts a new stop and a given Id updates that stop; a blank Name leaves the stop
    /// out of the save, so an existing stop with a blank name is deleted. Times are 24-hour text
    /// and a blank fee means the route's fee applies.
    /// </summary>
    public sealed record StopInput(Guid? Id, string Name, string? PickupAt = null, string? DropAt = null,
        string? MonthlyFee = null);

    /// <summary>
    /// Filled from SELECT * on transport_routes by matching column names; riders, fees and stops
    /// are not columns and only RoutesAsync fills them, so the row RouteAsync returns keeps their
    /// defaults.
    /// </summary>
    public sealed class RouteRow
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public string? vehicle_no { get; set; }
        public string vehicle_kind { get; set; } = "van";
        /// <summary>
        /// SaveRouteAsync keeps this between 1 and 120, and never below the number riding today
        /// when a route is updated.
        /// </summary>
        public short capacity { get; set; }
        public string? driver_name { get; set; }
        public string? driver_phone { get; set; }
        public string? driver_cnic { get; set; }
        public string? attendant_name { get; set; }
        public decimal monthly_fee { get; set; }
        public bool is_active { get; set; }
        /// <summary>Phone for display.</summary>
        public string? driver_phone_display => Phones.Display(driver_phone);
        /// <summary>
        /// Number of assignments running today; stays 0 for a route nobody rides.
        /// </summary>
        public int riders { get; set; }
        public decimal fees { get; set; }
        /// <summary>
        /// Never null: RoutesAsync assigns an empty list when a route has no stops, and RoutesPage
        /// reads it unconditionally.
        /// </summary>
        public IReadOnlyList<StopRow> stops { get; set; } = Array.Empty<StopRow>();
    }

    /// <summary>
    /// Times arrive already formatted by the query as HH24:MI text, or null when unset; a null fee
    /// means riders of this stop pay the route's fee.
    /// </summary>
    public sealed class StopRow
    {
        public Guid id { get; set; }
        public Guid route_id { get; set; }
        public string name { get; set; } = "";
        /// <summary>
        /// Position on the route, numbered from 1 in the order SaveStopsAsync was given.
        /// </summary>
        public short sequence { get; set; }
        public string? pickup_at { get; set; }
        public string? drop_at { get; set; }
        public decimal? monthly_fee { get; set; }
    }

    /// <summary>
    /// One running assignment joined with its student, the student's class and section from an
    /// active enrollment, and one guardian, where a primary guardian is preferred and revoked links
    /// are skipped.
    /// </summary>
    public sealed class RiderRow
    {
        public Guid id { get; set; }
        public Guid stop_id { get; set; }
        public string trip { get; set; } = "both";
        /// <summary>
        /// The amount fixed when the student was assigned; it is not recomputed when the stop or
        /// route fee changes later.
        /// </summary>
        public decimal monthly_fee { get; set; }
        public DateOnly starts_on { get; set; }
        public Guid student_id { get; set; }
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
        public string? section { get; set; }
        public string? guardian_phone { get; set; }
        public string? guardian_name { get; set; }
        public string? guardian_phone_display => Phones.Display(guardian_phone);
    }

    /// <summary>
    /// riders holds entries only for stops that have riders; count and fees are totals over all
    /// riders of the route.
    /// </summary>
    public sealed record RoutePage(RouteRow route, IReadOnlyList<StopRow> stops,
        IReadOnlyDictionary<Guid, List<RiderRow>> riders, int count, decimal fees);

    /// <summary>
    /// Each public method except RoutesPage and ForStudentAsync awaits this before touching data
    /// (PrintAsync through ShowAsync), so a caller without the permission is stopped before any
    /// query runs.
    /// </summary>
    private Task Require() => new Authorizer(db).RequireAsync("transport.manage");

    // -------- the list --------

    public async Task<IReadOnlyList<RouteRow>> RoutesAsync()
    {
        // Builds the whole campus list from three queries (rider totals, all stops, all routes)
        // and joins them in memory, rather than querying once per route.
        await Require();
        var active = Clock.Today();

        // Per-route count and fee sum of assignments running today; for example an assignment that
        // starts today is counted and one that ended yesterday is not. The coalesce turns an
        // all-null fee sum into 0.
        var riders = (await db.QueryAsync<(Guid r, long n, decimal f)>(@"SELECT a.route_id, count(*), coalesce(sum(a.monthly_fee), 0) FROM transport_assignments a
WHERE a.campus_id = @c AND a.starts_on <= @d::date AND (a.ends_on IS NULL OR a.ends_on >= @d::date) GROUP BY a.route_id",
            new { c = db.Campus, d = active.P() })).ToDictionary(r => r.r);

        // Stops are ordered by sequence before grouping, and GroupBy keeps that order, so each
        // route's list comes out in riding order.
        var stops = (await db.QueryAsync<StopRow>(
            "SELECT s.id, s.route_id, s.name, s.sequence, to_char(s.pickup_at, 'HH24:MI') AS pickup_at, to_char(s.drop_at, 'HH24:MI') AS drop_at, s.monthly_fee FROM transport_stops s JOIN transport_routes r ON r.id = s.route_id WHERE r.campus_id = @c ORDER BY s.sequence", new { c = db.Campus }))
            .GroupBy(s => s.route_id).ToDictionary(g => g.Key, g => (IReadOnlyList<StopRow>)g.ToList());

        // Running routes are listed first, then routes are sorted by name.
        var rows = (await db.QueryAsync<RouteRow>("SELECT * FROM transport_routes WHERE campus_id = @c ORDER BY is_active DESC, name", new { c = db.Campus })).ToList();
        foreach (var r in rows)
        {
            // Only routes with running assignments get totals; the rest keep 0 riders and 0 fees.
            if (riders.TryGetValue(r.id, out var m)) { r.riders = (int)m.n; r.fees = Money.Of(m.f); }
            r.stops = stops.GetValueOrDefault(r.id) ?? [];
        }
        return rows;
    }

    // -------- a route --------

    public async Task<Guid> SaveRouteAsync(Guid? id, RouteInput input)
    {
        // A null id creates a route and any other id updates that route; the checks below run
        // before the transaction opens.
        await Require();
        var name = (input.Name ?? "").Trim();
        var kind = input.VehicleKind ?? "van";
        // A missing Capacity counts as 0 and fails the range check, so 0 and 121 are rejected
        // while 1 and 120 pass. IsAmount also rejects a null fee, so the monthly fee is required.
        if (name == "" || !Kinds.ContainsKey(kind) || (input.Capacity ?? 0) is < 1 or > 120 || !IsAmount(input.MonthlyFee))
        {
            throw new DomainError("invalid", "Give the route a name, the vehicle, its seats (1–120) and the monthly fee.", 422);
        }

        // The CNIC is optional: an empty result passes, and anything else must be exactly 13 long.
        var cnicDigits = Phones.Digits(input.DriverCnic);
        if (cnicDigits != "" && cnicDigits.Length != 13)
        {
            throw new DomainError("invalid", "A CNIC has 13 digits.", 422);
        }

        // A single parameter object serves the name check, the UPDATE and the INSERT. The name is
        // cut to 80 characters and the vehicle number is upper-cased. Casting Capacity is sound
        // here because the range check above already rejected null and anything outside 1–120. New
        // routes get a fresh version-7 id.
        var data = new
        {
            name = Cut(name, 80), vehicle_no = Blank(input.VehicleNo)?.ToUpperInvariant(), vehicle_kind = kind, capacity = (short)input.Capacity!,
            driver_name = Blank(input.DriverName), driver_phone = Phones.Normalize(input.DriverPhone), driver_cnic = Phones.Cnic(cnicDigits),
            attendant_name = Blank(input.AttendantName),
            monthly_fee = Money.Of(input.MonthlyFee), is_active = input.IsActive ?? true, c = db.Campus, t = db.Tenant,
            id = id ?? Guid.CreateVersion7(),
        };

        return await db.InTransactionAsync(async () =>
        {
            // The route's own id is excluded, so saving a route under its current name passes,
            // while a second route in the same campus with that name is refused.
            if (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM transport_routes WHERE campus_id = @c AND name = @n AND id <> @id)",
                    new { c = db.Campus, n = data.name, id = data.id }))
            {
                throw new DomainError("invalid", "There is already a route with that name.", 422);
            }

            if (id is { } existing)
            {
                // A route cannot shrink below the riders it carries today; for example 12 riders
                // with 10 seats is refused, and 12 seats is accepted.
                var riding = await db.ScalarAsync<long>(
                    "SELECT count(*) FROM transport_assignments a WHERE a.route_id = @id AND a.starts_on <= @d::date AND (a.ends_on IS NULL OR a.ends_on >= @d::date)",
                    new { id = existing, d = Clock.Today().P() });
                if (data.capacity < riding)
                {
                    throw new DomainError("invalid", $"{riding} students ride this route; it needs at least {riding} seats.", 422);
                }

                var n = await db.ExecuteAsync(@"UPDATE transport_routes SET name = @name, vehicle_no = @vehicle_no, vehicle_kind = @vehicle_kind, capacity = @capacity, driver_name = @driver_name,
    driver_phone = @driver_phone, driver_cnic = @driver_cnic, attendant_name = @attendant_name, monthly_fee = @monthly_fee, is_active = @is_active, updated_at = now()
WHERE campus_id = @c AND id = @id", data);
                // No row changed means no route with this id exists in the session's campus.
                if (n == 0)
                {
                    throw new DomainError("not_found", "Route not found.", 404);
                }
                await new Audit(db).RecordAsync("transport.route_updated", "transport_route", existing);
                return existing;
            }

            // Insert path: the id created above is the one returned.
            await db.ExecuteAsync(@"INSERT INTO transport_routes (id, tenant_id, campus_id, name, vehicle_no, vehicle_kind, capacity, driver_name, driver_phone, driver_cnic, attendant_name,
    monthly_fee, is_active, created_at, updated_at)
VALUES (@id, @t, @c, @name, @vehicle_no, @vehicle_kind, @capacity, @driver_name, @driver_phone, @driver_cnic, @attendant_name, @monthly_fee, @is_active, now(), now())", data);

            // Transport raises its own charge; make sure the head exists for it to raise as.
            var head = await db.ScalarAsync<Guid?>(@"INSERT INTO fee_heads (id, tenant_id, code, name, name_ur, kind, sort_order, is_active, created_at, updated_at)
VALUES (@id, @t, 'TRANSPORT', 'Transport fee', 'ٹرانسپورٹ فیس', 'income', 70, true, now(), now()) ON CONFLICT DO NOTHING RETURNING id", new { id = Guid.CreateVersion7(), t = db.Tenant });
            // ON CONFLICT DO NOTHING with RETURNING yields a row only when the head is actually
            // inserted, so head is null when the tenant already has one, and only a newly created
            // head is passed to the outbox.
            if (head is { } h)
            {
                await new Sync.Outbox(db).UpsertAsync("fee_heads", h);
            }

            await new Audit(db).RecordAsync("transport.route_created", "transport_route", data.id);
            return data.id;
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Looks up a route only within the session's campus and throws a 404 error when there is none;
    /// SaveStopsAsync and RidersAsync use it purely as an existence check.
    /// </summary>
    private async Task<RouteRow> RouteAsync(Guid id)
        => await db.FirstOrDefaultAsync<RouteRow>("SELECT * FROM transport_routes WHERE campus_id = @c AND id = @id", new { c = db.Campus, id })
           ?? throw new DomainError("not_found", "Route not found.", 404);

    /// <summary>Blank clears a time.</summary>
    private static string? Time(string? v)
    {
        // Null and whitespace both end up as an empty string, which is stored as no time.
        v = (v ?? "").Trim();
        if (v == "")
        {
            return null;
        }
        // Accepts an hour of one or two digits from 0 to 23 and minutes of exactly two digits;
        // "24:00" and "7:5" are rejected.
        var m = TimeText().Match(v);
        if (!m.Success)
        {
            throw new DomainError("invalid", "“" + v + "” is not a time — use 24-hour time like 07:05.", 422);
        }
        // The hour is padded to two digits, so "7:05" becomes "07:05" and matches the HH:mm format
        // that Gia parses.
        return int.Parse(m.Groups[1].Value, En).ToString("00", En) + ":" + m.Groups[2].Value;
    }

    // -------- stops --------

    /// <summary>
    /// The route's stops in one save: the ones blanked out are removed (unless a student
    /// still rides them), the rest are renamed and re-timed in the order given.
    /// </summary>
    public async Task<int> SaveStopsAsync(Guid routeId, IReadOnlyList<StopInput> stops)
    {
        // The list given replaces the route's whole set of stops.
        await Require();
        // A route that is missing from this campus fails here with a 404, before any input is
        // checked.
        await RouteAsync(routeId);

        // Every name, fee and time is validated before the transaction opens, so one bad entry
        // fails the save without touching the database.
        var clean = new List<(Guid? id, string name, string? pickup, string? drop, decimal? fee)>();
        foreach (var s in stops)
        {
            var name = (s.Name ?? "").Trim();
            if (name == "")
            {
                // Skipping a blank entry also leaves its id out of keep, which is how a stop gets
                // removed.
                continue;
            }
            var fee = (s.MonthlyFee ?? "").Trim();
            // A blank fee is allowed and stored as null.
            if (fee != "" && !IsAmount(fee))
            {
                throw DomainError.Of("invalid", "The fee for :name is not an amount.", ("name", name));
            }
            clean.Add((s.Id, Cut(name, 80), Time(s.PickupAt), Time(s.DropAt), fee == "" ? null : Money.Of(fee)));
        }

        return await db.InTransactionAsync(async () =>
        {
            // When keep is empty, "id <> ALL" is true for every stop, so the check and the delete
            // below cover all of the route's stops.
            var keep = clean.Where(c => c.id.HasValue).Select(c => c.id!.Value).ToArray();
            // A stop that a student still rides (today or later) cannot be removed.
            var still = await db.ScalarAsync<long>(
                "SELECT count(*) FROM transport_assignments a JOIN transport_stops s ON s.id = a.stop_id WHERE s.route_id = @r AND s.id <> ALL(@keep) AND (a.ends_on IS NULL OR a.ends_on >= @d::date)",
                new { r = routeId, keep, d = Clock.Today().P() });
            if (still > 0)
            {
                throw new DomainError("invalid", $"{still} students still ride a stop being removed; move them to another stop first.", 422);
            }
            // The route_id filter confines the delete to this route, whatever ids keep holds.
            await db.ExecuteAsync("DELETE FROM transport_stops WHERE route_id = @r AND id <> ALL(@keep)", new { r = routeId, keep });

            // Sequence in two passes: a straight renumber collides part-way (a unique index).
            // Park the survivors' sequences far above anything real first.
            await db.ExecuteAsync("UPDATE transport_stops SET sequence = 9000 + sequence WHERE route_id = @r AND id = ANY(@keep)", new { r = routeId, keep });

            // idx is raised before each use, so existing and new stops are numbered 1, 2, 3 and so
            // on in list order.
            short idx = 0;
            foreach (var s in clean)
            {
                idx++;
                if (s.id is { } existing)
                {
                    var n = await db.ExecuteAsync(@"UPDATE transport_stops SET name = @name, sequence = @sequence, pickup_at = @pickup_at::time, drop_at = @drop_at::time, monthly_fee = @fee, updated_at = now()
WHERE route_id = @route_id AND id = @id", new { s.name, sequence = idx, pickup_at = s.pickup, drop_at = s.drop, fee = s.fee, route_id = routeId, id = existing });
                    // The id matched no stop on this route, for example because another save
                    // removed it, or because it belongs to a different route.
                    if (n == 0)
                    {
                        throw new DomainError("not_found", "That stop is gone — refresh and start again.", 409);
                    }
                    continue;
                }

                // New stops get fresh version-7 ids, and their sequence comes from the same
                // counter as the existing stops.
                var newId = Guid.CreateVersion7();
                await db.ExecuteAsync(@"INSERT INTO transport_stops (id, tenant_id, route_id, name, sequence, pickup_at, drop_at, monthly_fee, created_at, updated_at)
VALUES (@id, @t, @route_id, @name, @sequence, @pickup_at::time, @drop_at::time, @fee, now(), now())",
                    new { id = newId, t = db.Tenant, route_id = routeId, s.name, sequence = idx, pickup_at = s.pickup, drop_at = s.drop, fee = s.fee });
            }

            // A stop sets the student’s fee when it has one; otherwise the route’s does
            // (see AssignAsync).
            await new Audit(db).RecordAsync("transport.stops_set", "transport_route", routeId, null, new { stops = clean.Count });
            // The count of stops saved, which is not the same as the number that changed.
            return clean.Count;
        }, IsolationLevel.ReadCommitted);
    }

    // -------- riders --------

    public async Task<Guid> AssignAsync(Guid studentId, Guid stopId, string trip = "both", DateOnly? startsOn = null, string? fee = null)
    {
        // Only the exact keys of Trips are accepted.
        await Require();
        if (!Trips.ContainsKey(trip))
        {
            throw new DomainError("invalid", "Choose pick-up and drop, pick-up only, or drop only.", 422);
        }

        // Reads the stop together with its route's fee, seats, name and running state, limited to
        // the session's campus.
        var stop = await db.FirstOrDefaultAsync<StopInfo>(@"SELECT s.id, s.route_id, s.name, s.monthly_fee AS stop_fee, r.monthly_fee AS route_fee, r.capacity, r.name AS route, r.is_active
FROM transport_stops s JOIN transport_routes r ON r.id = s.route_id WHERE r.campus_id = @c AND s.id = @id", new { c = db.Campus, id = stopId })
                   ?? throw new DomainError("not_found", "Stop not found.", 404);
        // An inactive route takes no new riders, though existing riders stay on it.
        if (!stop.is_active)
        {
            throw new DomainError("invalid", "That route is not running.", 422);
        }

        // Reading into a nullable tuple makes a missing row come back as null, so the ?? can
        // throw; the student must be active and belong to this campus.
        var student = await db.FirstOrDefaultAsync<(Guid id, string name)?>(
            "SELECT id, full_name FROM students WHERE campus_id = @c AND id = @id AND status = 'active'", new { c = db.Campus, id = studentId })
            ?? throw new DomainError("not_found", "Student not found (or no longer studying here).", 404);

        // With no start date given the assignment starts today; past and future dates are both
        // accepted.
        var start = startsOn ?? Clock.Today();
        if (!string.IsNullOrEmpty(fee) && !IsAmount(fee))
        {
            throw new DomainError("invalid", "The fee is not an amount.", 422);
        }
        // Example: a stop fee of 1500 with a route fee of 2000 gives 1500; with no stop fee it
        // gives 2000; an explicit "1800" gives 1800 whatever the stop and route fees are.
        var amount = string.IsNullOrEmpty(fee) ? Money.Of(stop.stop_fee ?? stop.route_fee) : Money.Of(fee);

        return await db.InTransactionAsync(async () =>
        {
            // Locks the route row until the transaction ends, so two assignments to the same route
            // wait for each other instead of both passing the seat check.
            await db.ExecuteAsync("SELECT id FROM transport_routes WHERE id = @id FOR UPDATE", new { id = stop.route_id });

            // Locks the student's open assignment so it can be ended below.
            var current = await db.FirstOrDefaultAsync<Current>("SELECT id, starts_on FROM transport_assignments WHERE student_id = @s AND ends_on IS NULL FOR UPDATE", new { s = student.id });

            // Counts the route's riders on the start day, leaving out this student, so moving a
            // student between stops on the same route does not count them twice. For example, with
            // 30 seats and 29 other riders the move goes through.
            var riding = await db.ScalarAsync<long>(
                "SELECT count(*) FROM transport_assignments WHERE route_id = @r AND starts_on <= @d::date AND (ends_on IS NULL OR ends_on >= @d::date) AND student_id <> @s",
                new { r = stop.route_id, d = start.P(), s = student.id });
            if (riding >= stop.capacity)
            {
                throw DomainError.Of("full", ":route is full (:n seats). Add seats or put the student on another route.",
                    ("route", stop.route), ("n", stop.capacity));
            }

            // Moving on: the old run ends the day before the new one begins.
            if (current is not null)
            {
                // For example, if the current run began on day 1 and the new one starts on day 10,
                // the old run ends on day 9. A start on or before the current start is refused,
                // because the old run would then end before it began.
                if (current.starts_on >= start)
                {
                    throw new DomainError("invalid", "The student’s current transport starts on " + current.starts_on.ToString("d MMM", En) + "; choose a later date for the change.", 422);
                }
                await db.ExecuteAsync("UPDATE transport_assignments SET ends_on = @e::date, updated_at = now() WHERE id = @id",
                    new { e = start.AddDays(-1).P(), id = current.id });
            }

            var id = Guid.CreateVersion7();
            // The new assignment is left open-ended; it is closed later by EndAsync or by the next
            // move.
            await db.ExecuteAsync(@"INSERT INTO transport_assignments (id, tenant_id, campus_id, student_id, route_id, stop_id, trip, monthly_fee, starts_on, created_by, created_at, updated_at)
VALUES (@id, @t, @c, @s, @r, @stop, @trip, @fee, @start::date, @u, now(), now())",
                new { id, t = db.Tenant, c = db.Campus, s = student.id, r = stop.route_id, stop = stop.id, trip, fee = amount, start = start.P(), u = db.UserId });

            await new Audit(db).RecordAsync("transport.assigned", "student", student.id, null,
                new { route = stop.route, stop = stop.name, fee = Money.Text(amount), from = start.Ymd() });
            return id;
        }, IsolationLevel.ReadCommitted);
    }

    public async Task EndAsync(Guid assignmentId, DateOnly lastDay)
    {
        await Require();
        await db.InTransactionAsync(async () =>
        {
            // Only an open assignment in this campus can be ended; one that is already closed
            // gives a 404.
            var a = await db.FirstOrDefaultAsync<(Guid id, Guid student_id, DateOnly starts_on)?>(
                "SELECT id, student_id, starts_on FROM transport_assignments WHERE campus_id = @c AND id = @id AND ends_on IS NULL FOR UPDATE", new { c = db.Campus, id = assignmentId })
                ?? throw new DomainError("not_found", "No running transport to stop.", 404);
            // lastDay may equal the start date, which gives a one-day run, and it may lie in the
            // past, which stops the assignment counting at once.
            if (lastDay < a.starts_on)
            {
                throw new DomainError("invalid", "The last day cannot be before transport started.", 422);
            }
            await db.ExecuteAsync("UPDATE transport_assignments SET ends_on = @e::date, updated_at = now() WHERE id = @id", new { e = lastDay.P(), id = a.id });
            await new Audit(db).RecordAsync("transport.ended", "student", a.student_id, null, new { last = lastDay.Ymd() });
        });
    }

    // -------- who is on a route --------

    public async Task<RoutePage> ShowAsync(Guid routeId)
    {
        await Require();
        var route = await RouteAsync(routeId);
        var today = Clock.Today().P();
        // Today's riders in name order. Both guardian subqueries use the same ordering (primary
        // first, revoked links skipped), so they are meant to describe the same guardian.
        var riders = (await db.QueryAsync<RiderRow>(@"SELECT a.id, a.stop_id, a.trip, a.monthly_fee, a.starts_on, st.id AS student_id, st.full_name, st.admission_no, c.name || ' ' || sec.name AS section,
       (SELECT g.phone FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id WHERE gs.student_id = st.id AND gs.revoked_at IS NULL ORDER BY gs.is_primary DESC LIMIT 1) AS guardian_phone,
       (SELECT g.full_name FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id WHERE gs.student_id = st.id AND gs.revoked_at IS NULL ORDER BY gs.is_primary DESC LIMIT 1) AS guardian_name
FROM transport_assignments a JOIN students st ON st.id = a.student_id
LEFT JOIN enrollments e ON e.student_id = st.id AND e.status = 'active' LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id
WHERE a.route_id = @r AND a.starts_on <= @d::date AND (a.ends_on IS NULL OR a.ends_on >= @d::date) ORDER BY st.full_name", new { r = routeId, d = today })).ToList();

        // Includes stops that nobody rides, so they still appear on the page and on the driver's
        // list.
        var stops = (await db.QueryAsync<StopRow>(
            "SELECT s.id, s.route_id, s.name, s.sequence, to_char(s.pickup_at, 'HH24:MI') AS pickup_at, to_char(s.drop_at, 'HH24:MI') AS drop_at, s.monthly_fee FROM transport_stops s WHERE s.route_id = @r ORDER BY s.sequence", new { r = routeId })).ToList();
        // Grouping keeps the name order within each stop; fees passes each rider's fee through
        // Money.Of before adding them up.
        return new RoutePage(route, stops, riders.GroupBy(r => r.stop_id).ToDictionary(g => g.Key, g => g.ToList()), riders.Count, riders.Sum(r => Money.Of(r.monthly_fee)));
    }

    // -------- searching, sorting, paging --------

    /// <summary>A route’s vehicle and driver, and the stops it passes, all count.</summary>
    public static Data.Paged<RouteRow> RoutesPage(IReadOnlyList<RouteRow> routes, string? q, Data.PageRequest request)
    {
        // Filters rows already loaded by RoutesAsync in memory, so stop names can match; the name
        // fields, the vehicle number and the driver's phone are passed to Matches as separate
        // groups.
        var search = Data.ListSearch.Parse(q);
        return Data.Paging.Slice(routes.Where(r => search.Matches(new[] { r.name, r.driver_name, r.attendant_name }.Concat(r.stops.Select(s => s.name)), [r.vehicle_no], [r.driver_phone])), request);
    }

    public async Task<Data.Paged<RiderRow>> RidersAsync(Guid routeId, string? q, Data.PageRequest request)
    {
        // Throws for a route outside the campus before the search SQL is built.
        await Require();
        await RouteAsync(routeId);
        var search = Data.ListSearch.Parse(q);
        var p = new DynamicParameters(new { r = routeId, d = Clock.Today().P() });
        // Adds the search terms to p and returns a condition that is appended to the WHERE clause
        // below.
        var none = search.Sql(p, ["st.full_name", "st.full_name_ur", "ts.name", "g.full_name"], ["st.admission_no"], ["g.phone"]);

        // The lateral join picks one guardian per student using the same ordering as ShowAsync.
        // Sorting by stop sequence, then name, then assignment id gives every row a fixed place,
        // so pages do not overlap.
        return await db.OffsetAsync<RiderRow>("a.id, a.stop_id, a.trip, a.monthly_fee, a.starts_on, st.id AS student_id, st.full_name, st.admission_no, c.name || ' ' || sec.name AS section,\ng.phone AS guardian_phone, g.full_name AS guardian_name",
            "FROM transport_assignments a JOIN students st ON st.id = a.student_id JOIN transport_stops ts ON ts.id = a.stop_id\nLEFT JOIN enrollments e ON e.student_id = st.id AND e.status = 'active' LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id\nLEFT JOIN LATERAL (SELECT g.phone, g.full_name FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id\n                   WHERE gs.student_id = st.id AND gs.revoked_at IS NULL ORDER BY gs.is_primary DESC LIMIT 1) g ON TRUE\nWHERE a.route_id = @r AND a.starts_on <= @d::date AND (a.ends_on IS NULL OR a.ends_on >= @d::date) AND " + none,
            "ts.sequence, st.full_name, a.id", p, request);
    }

    /// <summary>Students with no transport running, for the picker.</summary>
    public async Task<IReadOnlyList<Walker>> WalkersAsync(string term = "")
    {
        await Require();
        // A null or blank term matches every student; the result is limited to 30 names.
        term = (term ?? "").Trim();
        // Leaves out only students riding today, so a student whose transport starts later still
        // appears in the picker. Names are matched by lower-casing both sides, and admission
        // numbers with ILIKE.
        return (await db.QueryAsync<Walker>(@"SELECT st.id, st.full_name, st.admission_no, c.name || ' ' || sec.name AS section FROM students st
LEFT JOIN enrollments e ON e.student_id = st.id AND e.status = 'active' LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id
WHERE st.campus_id = @c AND st.status = 'active'
  AND NOT EXISTS (SELECT 1 FROM transport_assignments a WHERE a.student_id = st.id AND a.starts_on <= @d::date AND (a.ends_on IS NULL OR a.ends_on >= @d::date))
  AND (@t = '' OR lower(st.full_name) LIKE @like OR st.admission_no ILIKE @ilike)
ORDER BY st.full_name LIMIT 30", new { c = db.Campus, d = Clock.Today().P(), t = term, like = "%" + term.ToLowerInvariant() + "%", ilike = "%" + term + "%" })).ToList();
    }

    /// <summary>The student’s current transport, for their profile.</summary>
    public async Task<StudentTransport?> ForStudentAsync(Guid studentId)
        => await db.FirstOrDefaultAsync<StudentTransport>(@"SELECT a.id, a.trip, a.monthly_fee, a.starts_on, r.name AS route, r.vehicle_no, r.vehicle_kind, r.driver_name, r.driver_phone, r.attendant_name, s.name AS stop,
       to_char(s.pickup_at, 'HH24:MI') AS pickup_at, to_char(s.drop_at, 'HH24:MI') AS drop_at
FROM transport_assignments a JOIN transport_routes r ON r.id = a.route_id JOIN transport_stops s ON s.id = a.stop_id
WHERE a.student_id = @s AND a.starts_on <= @d::date AND (a.ends_on IS NULL OR a.ends_on >= @d::date) LIMIT 1", new { s = studentId, d = Clock.Today().P() });

    /// <summary>
    /// The row shape read by AssignAsync, where the query's aliases give the stop's own fee, the
    /// route's fee and the route's name.
    /// </summary>
    private sealed class StopInfo
    {
        public Guid id { get; set; }
        public Guid route_id { get; set; }
        public string name { get; set; } = "";
        public decimal? stop_fee { get; set; }
        public decimal route_fee { get; set; }
        public short capacity { get; set; }
        public string route { get; set; } = "";
        public bool is_active { get; set; }
    }

    /// <summary>
    /// The student's open assignment, locked by AssignAsync so it can be ended when the student
    /// moves.
    /// </summary>
    private sealed class Current
    {
        public Guid id { get; set; }
        public DateOnly starts_on { get; set; }
    }

    public sealed record Walker(Guid id, string full_name, string admission_no, string section);

    /// <summary>
    /// The shape returned by ForStudentAsync; its times are HH24:MI text, and driver_phone is the
    /// stored value rather than the display form.
    /// </summary>
    public sealed class StudentTransport
    {
        public Guid id { get; set; }
        public string trip { get; set; } = "";
        public decimal monthly_fee { get; set; }
        public DateOnly starts_on { get; set; }
        public string route { get; set; } = "";
        public string? vehicle_no { get; set; }
        /// <summary>van, coaster, bus or rickshaw.</summary>
        public string vehicle_kind { get; set; } = "";
        public string? driver_name { get; set; }
        public string? driver_phone { get; set; }
        public string? attendant_name { get; set; }
        public string stop { get; set; } = "";
        public string? pickup_at { get; set; }
        public string? drop_at { get; set; }
    }

    // ============================================================
    // THE DRIVER'S LIST
    //
    // The printed roster a driver carries: who rides, where each child is picked up
    // and dropped off, and who to call about the child.
    // ============================================================

    private const string StopColumns = "s.id, s.route_id, s.name, s.sequence, to_char(s.pickup_at, 'HH24:MI') AS pickup_at, to_char(s.drop_at, 'HH24:MI') AS drop_at, s.monthly_fee";

    /// <summary>One child, as the driver's list carries him.</summary>
    public sealed record DriverListRider(Guid student_id, string full_name, string? section, string? guardian_name, string? guardian_phone, string trip, string trip_label);

    /// <summary>One stop, with the children who use it in reading order.</summary>
    public sealed record DriverListStop(int sequence, string name, string pickup, string drop, IReadOnlyList<DriverListRider> riders);

    /// <summary>One route's list, ready to print.</summary>
    public sealed record DriverListData(
        Guid route_id, string title, string route, string vehicle_kind, string vehicle_kind_label, string? vehicle_no,
        string? driver_name, string? driver_phone, string? attendant_name, int count,
        string printed_on, string printed, string subtitle, string driver_line,
        IReadOnlyList<DriverListStop> stops, string instructions, IReadOnlyList<string> signatures);

    /// <summary>
    /// What the driver is told; the same on every list.
    /// </summary>
    public const string DriverInstructions = "Tick AM when the child boards in the morning and PM when handed over after school. " +
                                             "Never hand a child to anyone not known to the family; call the school if unsure.";

    /// <summary>
    /// Turns the query's HH:mm text into 12-hour time, so "07:05" gives "7:05 AM"; a missing time
    /// prints as a dash.
    /// </summary>
    private static string Gia(string? hhmm)
        => hhmm is null ? "—" : TimeOnly.ParseExact(hhmm, "HH:mm", En).ToString("h:mm tt", En);

    /// <summary>
    /// Calls ShowAsync, so the permission check and today's rider list come from there.
    /// </summary>
    public async Task<Documents.Snapshots.Frozen> PrintAsync(Guid routeId)
    {
        var page = await ShowAsync(routeId);
        var r = page.route;
        var active = Clock.Today();

        // Stops keep their route order and the riders within each stop keep name order; a stop
        // with no riders is printed with an empty list. Any trip other than both or pickup is
        // labelled Drop.
        var stops = page.stops.Select(s => new DriverListStop(s.sequence, s.name, Gia(s.pickup_at), Gia(s.drop_at),
            (page.riders.GetValueOrDefault(s.id) ?? []).Select(x => new DriverListRider(x.student_id, x.full_name, x.section, x.guardian_name, x.guardian_phone_display, x.trip,
                x.trip == "both" ? "Both" : x.trip == "pickup" ? "Pick-up" : "Drop")).ToList())).ToList();

        // A stored kind that is missing from Kinds is printed as its raw code.
        var kind = Kinds.GetValueOrDefault(r.vehicle_kind, r.vehicle_kind);
        // Day, short month name and year, written in invariant culture.
        var printed = active.ToString("d MMM yyyy", En);
        var phone = Phones.Display(r.driver_phone);
        // The subtitle joins the vehicle label, vehicle number, rider count and printed date, such
        // as "Van … · 14 students · …". A missing driver name prints as a dash, and the phone and
        // attendant parts are left out when they are missing.
        var data = new DriverListData(r.id, "Driver’s list", r.name, r.vehicle_kind, kind, r.vehicle_no, r.driver_name, phone, r.attendant_name,
            page.count, active.Ymd(), printed, $"{kind} {r.vehicle_no} · {page.count} students · {printed}",
            "Driver: " + (r.driver_name ?? "—") + " " + (phone == null ? "" : "· " + phone) + (r.attendant_name == null ? "" : " · Attendant: " + r.attendant_name),
            stops, DriverInstructions, ["Driver", "", "Transport in-charge"]);

        // The finished roster is stored as a snapshot for this route inside its own transaction,
        // and the snapshot is what the method returns.
        return await db.InTransactionAsync(() => new Documents.Snapshots(db).FreezeAsync(
            "transport_route", "transport_route", r.id, data, true), IsolationLevel.ReadCommitted);
    }

    // -------- input checks --------

    internal static bool IsAmount(string? v) => v is not null && Amount().IsMatch(v.Trim());

    /// <summary>
    /// Truncates to at most n characters and leaves shorter strings as they are.
    /// </summary>
    private static string Cut(string s, int n) => s.Length <= n ? s : s[..n];
    /// <summary>
    /// Whitespace-only and null both become null; anything else is trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Hours may be "7", "07" or "23", but never 24 or more; minutes must be two digits from 00 to
    /// 59.
    /// </summary>
    [GeneratedRegex(@"^([01]?\d|2[0-3]):([0-5]\d)$")]
    private static partial Regex TimeText();

    /// <summary>
    /// Up to 12 whole digits with an optional fraction of any length: "1500" and "1500.50" pass,
    /// while "1,500", "-5" and ".5" fail. IsAmount trims the value before matching.
    /// </summary>
    [GeneratedRegex(@"^\d{1,12}(\.\d+)?$")]
    private static partial Regex Amount();
}
