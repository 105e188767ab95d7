/*
 * Exchanges data between a campus database and the cloud in one round trip. RunAsync builds the
 * upload with OutgoingAsync, which also stores the mirror cursors and the unforwarded error
 * reports in two instance fields. Only after the cloud answers successfully does RunAsync advance
 * those cursors and mark those reports forwarded, so a failed send leaves both to go again next
 * time. The response then goes to ApplyAsync, which writes its changes inside one transaction,
 * passes paid payment intents to OnlinePayments when an app session is given, and clears
 * ReadCache. Because the fields carry state between these calls, one instance should run one
 * exchange at a time.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using DraraRix.Core.Updates;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;
using DraraRix.Core.Platform;
using static DraraRix.Core.Fees.OnlinePayments;
using Npgsql;
using NpgsqlTypes;

namespace DraraRix.Core.Sync;

/// <summary>One call: push what the cloud is missing, receive what the admin changed since last time.</summary>
public sealed class Exchange(CampusSession pdb, IOutboundHttp http)
{
    /// <summary>
    /// Mirror cursors from the latest OutgoingAsync; RunAsync passes them to Mirror.AdvanceAsync
    /// only after a successful response.
    /// </summary>
    private JsonObject _cursors = [];
    /// <summary>
    /// Error reports included in the latest batch, marked forwarded only once the cloud has
    /// accepted the batch.
    /// </summary>
    private JsonArray _errors = [];

    /** The batch the campus sends up. */
    public async Task<JsonObject> OutgoingAsync(HostLinkRow link)
    {
        Guid t = link.tenant_id, campus = link.campus_id;
        // Sixty-day resend window: tickets, school messages, leave requests, acks and settled
        // intents changed since then go up on every exchange. A ticket last updated 61 days ago is
        // no longer sent.
        DateTime since = Clock.UtcNow.UtcDateTime.AddDays(-60);

        Mirror.Outgoing mirror = await new Mirror(pdb).OutgoingAsync(link);
        // Kept rather than advanced here, so a send that fails does not skip mirror rows.
        _cursors = mirror.Cursors;

        Outbox o = new(pdb);
        // Local functions build a fresh parameter for each query instead of sharing one parameter
        // object across several commands.
        NpgsqlParameter tp() => new("t", t);
        NpgsqlParameter cp() => new("c", campus);
        NpgsqlParameter @s() => new("since", since);

        // At most 200 reports per exchange; the rest go in later exchanges once these are marked
        // forwarded.
        _errors = await new ErrorReports(pdb).UnforwardedAsync(200);

        // _errors is deep-cloned because a JsonNode can have only one parent. Plan requests go up
        // only while pending, and invoices only while submitted.
        return new JsonObject
        {
            ["mirror"]            = mirror.Rows,
            ["bell_slots"]        = mirror.BellSlots,
            ["mirror_users"]      = mirror.Users,
            ["role_permissions"]  = mirror.RolePermissions,
            ["mirror_deletions"]  = mirror.Deletions,
            ["host_id"]           = link.host_id,
            ["plan_requests"]     = PhpJson.Rows(await o.RowsAsync("SELECT * FROM plan_requests WHERE tenant_id = @t AND status = 'pending'", tp())),
            ["invoice_references"] = PhpJson.Rows(await o.RowsAsync("SELECT id, submitted_reference, submitted_at FROM subscription_invoices WHERE tenant_id = @t AND status = 'submitted'", tp())),
            ["tickets"]           = PhpJson.Rows(await o.RowsAsync("SELECT * FROM support_tickets WHERE tenant_id = @t AND updated_at >= @since", tp(), @s())),
            ["ticket_messages"]   = PhpJson.Rows(await o.RowsAsync(
                "SELECT id, ticket_id, author_kind, author_id, body, created_at FROM support_messages WHERE tenant_id = @t AND author_kind = 'school' AND created_at >= @since", tp(), @s())),
            ["leave_requests"]    = PhpJson.Rows(await o.RowsAsync("SELECT * FROM leave_requests WHERE tenant_id = @t AND campus_id = @c AND updated_at >= @since", tp(), cp(), @s())),
            ["notice_acks"]       = await AcksAsync(pdb, t, campus, since),
            ["errors"]            = _errors.DeepClone(),
            ["number_series"]     = PhpJson.Rows(await o.RowsAsync("SELECT * FROM number_series WHERE tenant_id = @t AND campus_id = @c", tp(), cp())),
            ["settled_intents"]   = PhpJson.Rows(await o.RowsAsync(
                "SELECT id, payment_id, receipt_no FROM payment_intents WHERE tenant_id = @t AND campus_id = @c AND payment_id IS NOT NULL AND updated_at >= @since", tp(), cp(), @s())),
        };
    }

    /** The notice acknowledgements recorded for this campus's notices since the given time. */
    public static async Task<JsonArray> AcksAsync(CampusSession db, Guid tenant, Guid campus, DateTime since) =>
        PhpJson.Rows(await new Outbox(db).RowsAsync("SELECT a.id, a.notice_id, a.student_id, a.user_id, a.acked_at FROM notice_acks a JOIN notices n ON n.id = a.notice_id\n"
                + "WHERE a.tenant_id = @t AND n.campus_id = @c AND a.acked_at >= @since",
            new NpgsqlParameter("t", tenant), new NpgsqlParameter("c", campus), new NpgsqlParameter("since", since)));

    /** Inserts acknowledgements for this campus's notices and this tenant's students; returns how many were new. */
    public static async Task<int> TakeAcksAsync(CampusSession db, Guid tenant, Guid campus, IEnumerable<JsonObject> acks)
    {
        // Sums the row counts InsertAsync returns, so acks that already exist add nothing.
        int n = 0;
        // Only the first 5000 items are considered; any beyond that are ignored in this call.
        foreach (JsonObject a in acks.Take(5000))
        {
            if (PhpJson.Uuid(a, "notice_id") is not { } notice)
            {
                continue;
            }

            // The notice must belong to this tenant and campus. Any item failing a check is
            // skipped silently, so one bad ack never stops the others.
            if (!await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM notices WHERE id = @n AND tenant_id = @t AND campus_id = @c)",
                    new { n = notice, t = tenant, c = campus }))
            {
                continue;
            }

            if (PhpJson.Uuid(a, "student_id") is not { } student)
            {
                continue;
            }

            // The student only needs to belong to the tenant, not to the campus.
            if (!await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM students WHERE id = @s AND tenant_id = @t)",
                    new { s = student, t = tenant }))
            {
                continue;
            }

            // The tenant id comes from the parameter, never from the payload. ON CONFLICT DO
            // NOTHING turns a resent ack into a no-op.
            n += await DynamicRows.InsertAsync(db, "notice_acks", new JsonObject
            {
                ["id"] = a["id"]?.DeepClone(), ["tenant_id"] = tenant.ToString(), ["notice_id"] = notice.ToString(),
                ["student_id"] = student.ToString(), ["user_id"] = a["user_id"]?.DeepClone(), ["acked_at"] = a["acked_at"]?.DeepClone(),
            }, "ON CONFLICT DO NOTHING");
        }

        return n;
    }

    /** Pushes the outbound payload and applies the inbound. */
    public async Task<Ran> RunAsync(HostLinkRow link, CampusSession? app, CancellationToken ct = default)
    {
        OutboundResponse r;
        JsonObject outgoing;
        try
        {
            outgoing = await OutgoingAsync(link);
            // The 30-second timeout and the token bound the request. Only OutboundUnreachable is
            // caught, so errors raised while building the batch propagate.
            r = await http.SendAsync(Cloud.Request(HttpMethod.Post, link.cloud_url, "/api/v1/sync/exchange", link.Key(), outgoing), TimeSpan.FromSeconds(30), ct);
        }
        catch (OutboundUnreachable)
        {
            // Nothing is advanced or applied, so the same rows go up on the next run.
            return new Ran("The cloud could not be reached; plan, announcements and replies will update when it is back.", []);
        }

        if (!r.Successful)
        {
            // A non-success status also leaves cursors, error reports and local data untouched.
            return new Ran("The cloud answered " + r.Status + " to the exchange.", []);
        }

        // These three steps run before and outside ApplyAsync's transaction, so they remain done
        // even if applying the response then fails.
        await new Mirror(pdb).AdvanceAsync(link, _cursors);
        await new ErrorReports(pdb).MarkForwardedAsync(_errors);
        await new AppReleases(pdb).TakeReleasesAsync(PhpJson.Objects(r.Data, "releases"));

        // A body that is not a JSON object is applied as an empty one. That adds no rows, but it
        // still deactivates announcements, as described below.
        JsonObject applied = await ApplyAsync(link, r.Data as JsonObject ?? [], app);
        return new Ran(null, applied);
    }

    /** What the cloud sent back. Plan, announcements and the tenant row go in directly;
     *  ticket replies land in support_messages as the platform's. */
    public async Task<JsonObject> ApplyAsync(HostLinkRow link, JsonObject d, CampusSession? app = null)
    {
        Guid t = link.tenant_id;
        string ts = t.ToString();
        // Collects the counts that are reported back in Ran.Applied.
        JsonObject n = [];

        // All local writes up to the platform settings run inside pdb.InTransactionAsync; online
        // receipts are taken afterwards, outside it.
        await pdb.InTransactionAsync(async () =>
        {
            // One timestamp serves as updated_at for every row touched in this apply.
            DateTime now = Clock.UtcNow.UtcDateTime;
            if (d["tenant"] is JsonObject tenant)
            {
                n["tenant"] = await DynamicRows.ExecAsync(pdb, "UPDATE tenants SET plan_code = @p, billing_status = @b, trial_ends_at = @tr, paid_through = @pt, updated_at = @now WHERE id = @id",
                    DynamicRows.Param("p", tenant["plan_code"]), DynamicRows.Param("b", tenant["billing_status"]), DynamicRows.Param("tr", tenant["trial_ends_at"]),
                    DynamicRows.Param("pt", tenant["paid_through"]), new NpgsqlParameter("now", now), new NpgsqlParameter("id", t));
            }

            // The edition switch: a returning school is back on the cloud's terms.
            if (d["tenant"] is JsonObject et && et.ContainsKey("edition"))
            {
                // Any edition other than "offline", including a missing one, is stored as "cloud".
                // For addons, null becomes '{}'. A string is passed as already-serialised JSON
                // text, and any other node is serialised, so {"x":true} is sent as the text
                // '{"x":true}' and cast to jsonb.
                await DynamicRows.ExecAsync(pdb, "UPDATE tenants SET edition = @e, addons = COALESCE(@a::jsonb, '{}'::jsonb) WHERE id = @id",
                    new NpgsqlParameter("e", PhpJson.Str(et, "edition") == "offline" ? "offline" : "cloud"),
                    new NpgsqlParameter("a", NpgsqlDbType.Text)
                    {
                        Value = et["addons"] switch
                        {
                            null => DBNull.Value,
                            JsonValue addonValue when addonValue.TryGetValue(out string? str) => str,
                            JsonNode node => node.ToJsonString(),
                        },
                    },
                    new NpgsqlParameter("id", t));
            }

            foreach (JsonObject p in PhpJson.Objects(d, "plan_catalog"))
            {
                // Upserts by code and copies only the listed columns; other keys in the item are
                // ignored.
                await DynamicRows.UpdateOrInsertAsync(pdb, "plan_catalog", new() { ["code"] = p["code"]?.DeepClone() },
                    DynamicRows.Only(p, "name", "monthly", "yearly", "campuses", "students", "highlight", "blurb", "is_public", "sort", "updated_at",
                        "lifetime", "offline_campuses", "offline_students", "offline_devices", "offline_public"));
            }

            foreach (JsonObject a in PhpJson.Objects(d, "plan_addons"))
            {
                await DynamicRows.UpdateOrInsertAsync(pdb, "plan_addons", new() { ["code"] = a["code"]?.DeepClone() },
                    DynamicRows.Only(a, "name", "edition", "yearly", "blurb", "is_public", "sort", "updated_at"));
            }

            // The school's own "I've sent this" mark survives a cloud resend — but only
            // while the cloud hands the invoice back unchanged since. If the cloud has
            // REJECTED it (a decision stamped after we submitted) or re-issued it (the
            // row changed after our mark), its status and reference go with it: an old
            // mark must not keep the school locked behind "payment submitted - awaiting
            // confirmation" on a row the cloud went back on.
            List<JsonObject> invoices = [.. PhpJson.Objects(d, "invoices")];
            foreach (JsonObject v in invoices)
            {
                // The payload's id and tenant_id are dropped, and the tenant is always set to this
                // link's tenant.
                JsonObject values = DynamicRows.Without(v, "id", "tenant_id");
                values["tenant_id"] = ts;

                (string st, DateTime? sub)? ours = await pdb.FirstOrDefaultAsync<(string, DateTime?)?>(
                    "SELECT status, submitted_at FROM subscription_invoices WHERE id = @id AND tenant_id = @t", new { id = PhpJson.Uuid(v, "id") ?? default, t });
                // Worked case: the local row was submitted at 10:00 and the cloud sends it back
                // "issued" with updated_at 09:00. Status, reference, submitted_at and updated_at
                // are then left out, so the school's mark stays. With updated_at 11:00, or any
                // status other than "issued", the cloud's values overwrite it. A missing or
                // unparsable updated_at also keeps the mark.
                if (ours is { st: "submitted", sub: { } at } && PhpJson.Str(v, "status") == "issued"
                    && (PhpJson.Time(PhpJson.Str(v, "updated_at")) is not { } touched || touched.UtcDateTime < DateTime.SpecifyKind(at, DateTimeKind.Utc)))
                {
                    values = DynamicRows.Without(values, "status", "submitted_reference", "submitted_at", "updated_at");
                }

                // Upserts keyed on the payload id. A row whose local mark was kept still takes
                // every other column from the cloud.
                await DynamicRows.UpdateOrInsertAsync(pdb, "subscription_invoices", new() { ["id"] = v["id"]?.DeepClone() }, values);
            }

            // Counts invoices received, not rows that changed.
            n["invoices"] = invoices.Count;

            foreach (JsonObject r in PhpJson.Objects(d, "plan_requests"))
            {
                // The tenant filter makes ids that belong to another tenant match nothing.
                await DynamicRows.ExecAsync(pdb, "UPDATE plan_requests SET status = @s, decided_at = @d, updated_at = @now WHERE id = @id AND tenant_id = @t",
                    DynamicRows.Param("s", r["status"]), DynamicRows.Param("d", r["decided_at"]), new NpgsqlParameter("now", now),
                    DynamicRows.Param("id", r["id"]), new NpgsqlParameter("t", t));
            }

            // Announcements - the cloud's list is the school's list.
            List<JsonObject> ann = [.. PhpJson.Objects(d, "announcements")];
            // Ids that do not parse as UUIDs are left out of keep but are still upserted below.
            Guid[] keep = [.. ann.Select(a => PhpJson.Uuid(a, "id")).OfType<Guid>()];
            // This has no tenant filter, and an absent or empty list deactivates every
            // announcement. Rows that are upserted afterwards take whatever is_active the cloud
            // sends.
            await pdb.ExecuteAsync("UPDATE announcements SET is_active = false WHERE NOT (id = ANY(@ids))", new { ids = keep });
            foreach (JsonObject a in ann)
            {
                await DynamicRows.UpdateOrInsertAsync(pdb, "announcements", new() { ["id"] = a["id"]?.DeepClone() }, DynamicRows.Without(a, "id"));
            }

            n["announcements"] = ann.Count;

            // Tickets and their replies. A changed ticket (a reply bumps updated_at in
            // the same breath) takes the cloud's state and, when newer, its clock; the
            // conversation only ever grows.
            foreach (JsonObject tk in PhpJson.Objects(d, "tickets"))
            {
                if (PhpJson.Uuid(tk, "id") is not { } id)
                {
                    continue;
                }

                (DateTime? ut, DateTime? lm)? ours = await pdb.FirstOrDefaultAsync<(DateTime?, DateTime?)?>("SELECT updated_at, last_message_at FROM support_tickets WHERE id = @id AND tenant_id = @t", new { id, t });
                // Skips tickets not known locally (they are never created from the cloud), tickets
                // without a parsable updated_at, and tickets that are not strictly newer. Local
                // 10:00 against cloud 10:00 is skipped.
                if (ours is not { } theirs || PhpJson.Time(PhpJson.Str(tk, "updated_at")) is not { } touched || touched.UtcDateTime <= theirs.ut)
                {
                    continue;
                }

                // last_message_at takes the later of the cloud's value and the local one. Max
                // ignores nulls, and DBNull is used only when both are null.
                await DynamicRows.ExecAsync(pdb, "UPDATE support_tickets SET status = @s, assigned_to = @a, resolved_at = @r, last_message_at = @m, updated_at = @u WHERE id = @id",
                    DynamicRows.Param("s", tk["status"]), DynamicRows.Param("a", tk["assigned_to"]), DynamicRows.Param("r", tk["resolved_at"]),
                    new NpgsqlParameter("m", new DateTime?[] { PhpJson.Time(PhpJson.Str(tk, "last_message_at"))?.UtcDateTime, theirs.lm }.Max() ?? (object)DBNull.Value),
                    new NpgsqlParameter("u", touched.UtcDateTime), new NpgsqlParameter("id", id));
            }

            int replies = 0;
            foreach (JsonObject m in PhpJson.Objects(d, "ticket_messages"))
            {
                // A reply is stored only for an existing ticket of this tenant, and author_kind is
                // always forced to "platform".
                if (PhpJson.Uuid(m, "ticket_id") is not { } tid || !await pdb.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM support_tickets WHERE id = @id AND tenant_id = @t)", new { id = tid, t }))
                {
                    continue;
                }

                replies += await DynamicRows.InsertAsync(pdb, "support_messages", new JsonObject
                {
                    ["id"] = m["id"]?.DeepClone(), ["tenant_id"] = ts, ["ticket_id"] = tid.ToString(), ["author_kind"] = "platform", ["author_id"] = m["author_id"]?.DeepClone(), ["body"] = m["body"]?.DeepClone(), ["created_at"] = m["created_at"]?.DeepClone(),
                }, "ON CONFLICT DO NOTHING");
            }

            n["replies"] = replies;

            // Leave requests from the cloud: one not known here is inserted for this
            // campus; one withdrawn on the website is withdrawn here too, but only
            // while it is still pending locally.
            int leave = 0;
            foreach (JsonObject lr in PhpJson.Objects(d, "leave_requests"))
            {
                if (PhpJson.Uuid(lr, "student_id") is not { } student || !await pdb.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM students WHERE id = @s AND tenant_id = @t)", new { s = student, t }))
                {
                    continue;
                }

                // The status lookup uses the id alone. A missing id is looked up as the empty
                // Guid.
                string? local = await pdb.ScalarAsync<string?>("SELECT status FROM leave_requests WHERE id = @id", new { id = PhpJson.Uuid(lr, "id") ?? default });
                if (local is null)
                {
                    // New requests are always filed under this link's tenant and campus, whatever
                    // the payload says.
                    JsonObject row = DynamicRows.Without(lr, "tenant_id", "campus_id");
                    row["tenant_id"] = ts;
                    row["campus_id"] = link.campus_id.ToString();
                    leave += await DynamicRows.InsertAsync(pdb, "leave_requests", row, "ON CONFLICT DO NOTHING");
                }
                else if (local == "pending" && PhpJson.Str(lr, "status") == "withdrawn")
                {
                    await DynamicRows.ExecAsync(pdb, "UPDATE leave_requests SET status = 'withdrawn', updated_at = @u WHERE id = @id",
                        DynamicRows.Param("u", lr["updated_at"]), DynamicRows.Param("id", lr["id"]));
                }
            }

            n["leave"] = leave;

            // Acks go through the same notice and student checks as any other caller of
            // TakeAcksAsync.
            n["acks"] = await TakeAcksAsync(pdb, t, link.campus_id, PhpJson.Objects(d, "notice_acks"));

            if (d["platform_settings"] is JsonObject ps)
            {
                n["platform_settings"] = await PlatformSettings.TakeFromCloudAsync(pdb, ps);
            }
        });

        // Items that Intent rejects come back as null and are dropped by OfType.
        List<PaidIntent> paid = [.. PhpJson.Objects(d, "paid_intents").Select(Intent).OfType<PaidIntent>()];
        // Preset to 0 so the key is present even when nothing is taken.
        n["online_receipts"] = 0;
        // Without an app session, paid intents are not taken in this call.
        if (paid.Count > 0 && app is not null)
        {
            Taken r = await new OnlinePayments(app).TakePaidAsync(paid);
            n["online_receipts"] = r.Receipts;
            if (r.Errors.Count > 0)
            {
                n["online_errors"] = new JsonArray([.. r.Errors.Select(e => (JsonNode)JsonValue.Create(e)!)]);
            }
        }

        // Runs after every apply, whether or not any payments were taken.
        ReadCache.Invalidate();
        return n;
    }

    /** One cloud-held payment's receipt handover. Returns null when the frame can't be
     *  trusted — a bad decimal, or ids that aren't UUIDs — so one corrupt item never
     *  fails the exchange that delivered it. */
    private static PaidIntent? Intent(JsonObject i)
    {
        if (PhpJson.Uuid(i, "id") is not { } id
            || PhpJson.Uuid(i, "campus_id") is not { } campus
            || PhpJson.Uuid(i, "student_id") is not { } student)
        {
            return null;
        }

        // Invariant culture with NumberStyles.Number: "1,250.50" parses as 1250.50, while text
        // that is not a number rejects the item.
        if (!decimal.TryParse(PhpJson.Str(i, "amount"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal amount))
        {
            return null;
        }

        // Missing text fields become "", a missing created_by becomes Guid.Empty, and a missing
        // expires_at becomes the current time.
        return new PaidIntent(id, campus, student, PhpJson.Str(i, "provider") ?? "", PhpJson.Str(i, "txn_ref") ?? "", amount, PhpJson.Bool(i, "whole_family"),
            PhpJson.Str(i, "status") ?? "", PhpJson.Str(i, "provider_txn"), PhpJson.Str(i, "response_code"), PhpJson.Str(i, "response_message"),
            PhpJson.Uuid(i, "created_by") ?? Guid.Empty,
            PhpJson.Time(PhpJson.Str(i, "paid_at")), PhpJson.Time(PhpJson.Str(i, "expires_at")) ?? Clock.UtcNow, PhpJson.Time(PhpJson.Str(i, "created_at")), PhpJson.Time(PhpJson.Str(i, "updated_at")));
    }

    /// <summary>
    /// Error is null on success, with Applied holding the counts. On failure it holds the message,
    /// and Applied is empty.
    /// </summary>
    public sealed record Ran(string? Error, JsonObject Applied);
}
