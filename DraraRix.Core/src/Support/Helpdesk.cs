/*
 * Handles a school's support tickets, their messages and file attachments, and the announcements
 * shown to its users, all through one CampusSession. TicketsPageAsync and TicketAsync limit reads
 * to the session's tenant and, unless SeesAllAsync holds, to tickets the caller opened.
 * ReplyAsync, ResolveAsync and AttachmentAsync call TicketAsync first, so its not-found check also
 * guards them. Attachments are checked and written to disk by StoreAttachment before the caller's
 * transaction starts, and only a relative key is kept on the message row. Announcements are
 * filtered by time window, audience and the caller's own dismissals.
 */
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Support;

/// <summary>The complaints line and the bulletin board. A ticket carries the tenant and is never readable from another tenant.</summary>
public sealed class Helpdesk(CampusSession db)
{
    /// <summary>
    /// A new Authorizer is built from the session each time this property is read.
    /// </summary>
    private Authorizer Auth => new(db);

    /// <summary>Whether the caller sees every ticket of the school: those who may manage <c>settings.manage</c> or <c>roles.manage</c>. Everyone else sees only the tickets they opened.</summary>
    public async Task<bool> SeesAllAsync()
        => await Auth.CanAsync("settings.manage")
        || await Auth.CanAsync("roles.manage");

    /// <summary>
    /// Passes no search text and PageRequest.All, and keeps only the Items of the result.
    /// </summary>
    public async Task<IReadOnlyList<TicketRow>> TicketsAsync()
        => (await TicketsPageAsync(null, PageRequest.All)).Items;

    public async Task<Paged<TicketRow>> TicketsPageAsync(string? q, PageRequest request)
    {
        var tenant = db.Tenant;
        // When false, the WHERE clause below gains an opened_by filter on the caller's user id.
        var sees = await SeesAllAsync();
        var p = new DynamicParameters(new { t = tenant, u = db.UserId });

        // Subject and opener name are searched as text columns, and the ticket number is cast to
        // text for the second list. The returned fragment goes straight after AND, so it must be a
        // valid condition even when q is null.
        var search = ListSearch.Parse(q).Sql(p, ["t.subject", "u.name"], ["t.number::text"]);

        // The select list, FROM/WHERE and ORDER BY are passed separately; the messages column is a
        // per-ticket subquery count.
        return await Paging.OffsetAsync<TicketRow>(db,
            """
            t.id, t.number, t.subject, t.category, t.priority, t.status, t.opened_by, u.name AS opener, t.last_message_at, t.resolved_at, t.created_at, t.updated_at,
            (SELECT count(*)::int FROM support_messages m WHERE m.ticket_id = t.id) AS messages
            """,
            "FROM support_tickets t LEFT JOIN users u ON u.id = t.opened_by "
            + $"WHERE t.tenant_id = @t {(sees ? "" : "AND t.opened_by = @u")} AND {search}",
            // resolved tickets sink to the bottom of the queue (after unresolved),
            // most-recent-activity first, id as the tie-break.
            "t.status = 'resolved', t.last_message_at DESC, t.id DESC",
            p, request);
    }

    public async Task<TicketThread> TicketAsync(Guid id)
    {
        var tenant = db.Tenant;
        // The tenant is filtered in SQL, so an id from another tenant finds no row and gives
        // NotFound.
        var t = await db.FirstOrDefaultAsync<TicketRow>(
            """
            SELECT t.id, t.number, t.subject, t.category, t.priority, t.status, t.opened_by, u.name AS opener, t.last_message_at, t.resolved_at, t.created_at, t.updated_at,
                   (SELECT count(*)::int FROM support_messages m WHERE m.ticket_id = t.id) AS messages
            FROM support_tickets t LEFT JOIN users u ON u.id = t.opened_by WHERE t.id = @id AND t.tenant_id = @t
            """, new { id, t = tenant }) ?? throw DomainError.NotFound("Ticket not found.");
        // A caller who may not see every ticket gets the same NotFound for someone else's ticket,
        // so it cannot tell whether that ticket exists.
        if (!await SeesAllAsync() && t.opened_by != db.UserId) throw DomainError.NotFound("Ticket not found.");
        // Messages are ordered by creation time with id as the tie-break. Only an attachment flag
        // is returned, never the stored key.
        var messages = (await db.QueryAsync<MessageRow>(
            """
            SELECT m.id, m.author_kind, m.author_id, u.name AS author, m.body, m.attachment IS NOT NULL AS has_attachment, m.created_at
            FROM support_messages m LEFT JOIN users u ON u.id = m.author_id WHERE m.ticket_id = @id ORDER BY m.created_at, m.id
            """, new { id })).ToList();
        return new TicketThread(t, messages);
    }

    /// <summary>An attachment: a screenshot or a PDF, stored under a random name in the tenant's support folder.</summary>
    private string? StoreAttachment(Upload? file)
    {
        // No file means a null key, and the message is saved without an attachment.
        if (file is null) return null;
        // The extension is read without its dot and lower-cased: "Shot.PNG" gives "png"; a null
        // file name gives "".
        var ext = Path.GetExtension(file.FileName ?? "").TrimStart('.').ToLowerInvariant();
        // MaxAttachment is 5 << 20 = 5,242,880 bytes, so a file of exactly that size passes, while
        // an empty one is refused.
        if (file.Content.Length == 0 || file.Content.Length > MaxAttachment || !AttachmentTypes.Contains(ext))
            throw new DomainError("invalid", "Attach a screenshot (PNG, JPG) or a PDF up to 5 MB.", 422);

        // 20 random bytes give a 40-character hex name; "jpg" is saved as ".jpeg", so both
        // spellings end up under one extension.
        var name = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(20)).ToLowerInvariant() + "." + (ext == "jpg" ? "jpeg" : ext);
        // The key uses forward slashes and is what the message row stores; AttachmentAsync
        // rebuilds the disk path from it under the same root.
        var key = $"support/{db.Tenant}/{name}";
        var abs  = Path.Combine(Students.StudentPhotos.Root, key.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
        File.WriteAllBytes(abs, file.Content);
        return key;
    }

    public sealed record Upload(byte[] Content, string FileName);

    /// <summary>
    /// The keys are the only category values OpenAsync accepts; the values are the labels shown for
    /// them.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> Categories =
    [
        new("technical", "Something is not working"),
        new("billing",   "Plan, invoice or payment"),
        new("training",  "How do I…?"),
        new("feature",   "Idea or request"),
        new("other",     "Something else")
    ];

    public async Task<Guid> OpenAsync(string subject, string category, string priority, string body, Upload? file = null)
    {
        // Null inputs become empty strings, so a null category matches no key and is rejected
        // below.
        subject = (subject ?? "").Trim(); body = (body ?? "").Trim(); category ??= "";
        var tenant = db.Tenant;
        // Lengths are checked after trimming: a subject needs at least 4 characters and a body at
        // least 10.
        if (subject.Length < 4 || body.Length < 10 || Categories.All(c => c.Key != category))
            throw new DomainError("invalid", "Give a short subject, choose what it is about, and describe it (what you did, what you expected, what happened).", 422);
        // Stored only after validation, so input that fails the checks above writes no file.
        var path = StoreAttachment(file);

        return await db.InTransactionAsync(async () =>
        {
            var now = Clock.UtcNow.UtcDateTime;
            // The subject is cut to 160 characters, and any priority other than "urgent" is saved
            // as "normal".
            var id = await db.ScalarAsync<Guid>(
                """
                INSERT INTO support_tickets (tenant_id, subject, category, priority, status, opened_by, last_message_at, created_at, updated_at)
                VALUES (@t, @subject, @category, @priority, 'open', @u, @now, @now, @now) RETURNING id
                """, new { t = db.Tenant, subject = subject.Length > 160 ? subject[..160] : subject, category, priority = priority == "urgent" ? "urgent" : "normal", u = db.UserId, now });
            // The opening text becomes the ticket's first message, in the same transaction as the
            // ticket row.
            await db.ExecuteAsync(
                "INSERT INTO support_messages (tenant_id, ticket_id, author_kind, author_id, body, attachment, created_at) VALUES (@t, @id, 'school', @u, @body, @path, @now)",
                new { t = db.Tenant, id, u = db.UserId, body, path, now });
            // The audit entry gets the trimmed subject before it is cut to 160 characters.
            await new Audit(db).RecordAsync("support.opened", "support_ticket", id, null, new { subject, category });
            return id;
        });
    }

    public async Task ReplyAsync(Guid id, string body, Upload? file = null)
    {
        // Loads the ticket through the visibility checks; a ticket the caller may not see throws
        // NotFound before anything is written.
        var thread = await TicketAsync(id);
        var t = thread.Ticket;
        // A null body becomes "" here and fails the check, so body.Trim() further down never sees
        // null.
        if ((body ?? "").Trim().Length < 2) throw new DomainError("invalid", "Write your reply.", 422);
        var path = StoreAttachment(file);
        await db.InTransactionAsync(async () =>
        {
            var now = Clock.UtcNow.UtcDateTime;
            await db.ExecuteAsync(
                "INSERT INTO support_messages (tenant_id, ticket_id, author_kind, author_id, body, attachment, created_at) VALUES (@t, @id, 'school', @u, @body, @path, @now)",
                new { t = db.Tenant, id = t.id, u = db.UserId, body = body.Trim(), path, now });
            // A reply puts a resolved ticket back in the queue: someone had more to say.
            await db.ExecuteAsync("UPDATE support_tickets SET status = 'open', resolved_at = NULL, last_message_at = @now, updated_at = @now WHERE id = @id", new { id = t.id, now });
        });
    }

    public async Task ResolveAsync(Guid id, bool resolved = true)
    {
        // Same visibility gate as ReplyAsync; ResolveAsync(id, false) reopens the ticket.
        var thread = await TicketAsync(id);
        var t = thread.Ticket;
        await db.InTransactionAsync(async () =>
        {
            var now = Clock.UtcNow.UtcDateTime;
            // `resolved_at` is set while the ticket is resolved, so a ticket reopened
            // with just this update (not through ReplyAsync) cannot be left
            // status=open but still carrying the old resolved_at.
            await db.ExecuteAsync(
                "UPDATE support_tickets SET status = @s, resolved_at = @r, updated_at = @now WHERE id = @id",
                new { id = t.id, s = resolved ? "resolved" : "open", r = resolved ? (DateTime?)now : null, now });
            // The event name follows the flag, so resolving and reopening are audited separately.
            await new Audit(db).RecordAsync(resolved ? "support.resolved" : "support.reopened", "support_ticket", t.id, null, null);
        });
    }

    /// <summary>An attachment, for the caller's support thread. Path traversal is refused before the file is touched.</summary>
    public async Task<Attachment> AttachmentAsync(Guid messageId)
    {
        // The message is looked up within the caller's tenant; a missing row gives NotFound.
        var row = await db.FirstOrDefaultAsync<(Guid ticket_id, string? attachment)?>(
            "SELECT ticket_id, attachment FROM support_messages WHERE id = @id AND tenant_id = @t", new { id = messageId, t = db.Tenant })
            ?? throw DomainError.NotFound("Not found.");
        await TicketAsync(row.ticket_id);        // visibility follows the thread
        var key = row.attachment;
        // A message without an attachment, or a key containing "..", is answered as NotFound
        // before any disk path is built.
        if (string.IsNullOrEmpty(key) || key.Contains("..", StringComparison.Ordinal)) throw DomainError.NotFound("Not found.");
        var abs = Path.Combine(Students.StudentPhotos.Root, key.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(abs)) throw DomainError.NotFound("Not found.");
        var ext  = Path.GetExtension(abs).TrimStart('.').ToLowerInvariant();
        // The content type comes from the stored extension; anything not listed is served as
        // application/octet-stream.
        var type = ext switch { "png" => "image/png", "jpg" or "jpeg" => "image/jpeg", "webp" => "image/webp", "pdf" => "application/pdf", _ => "application/octet-stream" };
        // The returned file name is the random stored name, not the name of the upload.
        return new Attachment(await File.ReadAllBytesAsync(abs), type, Path.GetFileName(abs));
    }

    public sealed record Attachment(byte[] Content, string ContentType, string FileName);

    /// <summary>New announcements that target this one — <c>all</c>, this tenant, or its plan.</summary>
    public async Task<IReadOnlyList<AnnouncementRow>> AnnouncementsAsync()
    {
        // A session without a tenant or user gets an empty list rather than an error.
        if (db.TenantId is not { } tenant || db.UserId is not { } user) return [];
        var plan = await db.ScalarAsync<string>("SELECT plan_code FROM tenants WHERE id = @t", new { t = tenant });
        var now  = Clock.UtcNow.UtcDateTime;
        // Shown only between starts_at (inclusive) and ends_at (exclusive, or open-ended). A
        // school-audience row matches on the tenant id as text. At most the three most recently
        // started are returned.
        return (await db.QueryAsync<AnnouncementRow>(
            """
            SELECT a.id, a.title, a.body, a.level, a.link_url, a.link_label, a.starts_at, a.ends_at FROM announcements a
            WHERE a.is_active AND a.starts_at <= @now AND (a.ends_at IS NULL OR a.ends_at > @now)
              AND (a.audience = 'all' OR (a.audience = 'plan' AND a.audience_value = @plan) OR (a.audience = 'school' AND a.audience_value = @ts))
              AND NOT EXISTS (SELECT 1 FROM announcement_dismissals d WHERE d.announcement_id = a.id AND d.user_id = @u)
            ORDER BY a.starts_at DESC LIMIT 3
            """, new { now, plan, ts = tenant.ToString(), u = user })).ToList();
    }

    public async Task DismissAsync(Guid announcementId)
    {
        var tenant = db.Tenant;
        // An unknown announcement id is ignored without error.
        if (!await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM announcements WHERE id = @id)", new { id = announcementId })) return;
        // If the insert conflicts, for example a second dismissal of the same announcement, the
        // row is skipped rather than raising an error.
        await db.InTransactionAsync(() => db.ExecuteAsync(
            "INSERT INTO announcement_dismissals (tenant_id, announcement_id, user_id, created_at) VALUES (@t, @a, @u, @now) ON CONFLICT DO NOTHING",
            new { t = tenant, a = announcementId, u = db.UserId, now = Clock.UtcNow.UtcDateTime }));
    }

    /// <summary>
    /// Property names match the SQL column aliases, which is how Dapper fills these rows.
    /// </summary>
    public sealed class TicketRow { public Guid id { get; set; } public long number { get; set; } public string subject { get; set; } = ""; public string category { get; set; } = ""; public string priority { get; set; } = ""; public string status { get; set; } = ""; public Guid opened_by { get; set; } public string? opener { get; set; } public DateTime last_message_at { get; set; } public DateTime? resolved_at { get; set; } public DateTime? created_at { get; set; } public DateTime? updated_at { get; set; } public int messages { get; set; } }
    public sealed class MessageRow  { public Guid id { get; set; } public string author_kind { get; set; } = ""; public Guid author_id { get; set; } public string? author { get; set; } public string body { get; set; } = ""; public bool has_attachment { get; set; } public DateTime created_at { get; set; } }
    /// <summary>A ticket and the conversation on it, oldest first.</summary>
    public sealed record TicketThread(TicketRow Ticket, IReadOnlyList<MessageRow> Messages);
    public sealed class AnnouncementRow { public Guid id { get; set; } public string title { get; set; } = ""; public string body { get; set; } = ""; public string level { get; set; } = ""; public string? link_url { get; set; } public string? link_label { get; set; } public DateTime starts_at { get; set; } public DateTime? ends_at { get; set; } }

    /// <summary>A screenshot's ceiling; a PDF is the same, so a school cannot park backups here.</summary>
    public const int MaxAttachment = 5 << 20;
    /// <summary>
    /// webp is accepted on upload, and AttachmentAsync maps it to image/webp when serving.
    /// </summary>
    private static readonly string[] AttachmentTypes = ["png", "jpg", "jpeg", "webp", "pdf"];
}
