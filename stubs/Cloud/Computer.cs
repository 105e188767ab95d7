using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Onboarding;
using DraraRix.Core.Platform;
using DraraRix.Core.Sync;

namespace DraraRix.Cloud;

/// <summary>The computer routes of the cloud stand-in: the first-run screen's online account.</summary>
/// <remarks>
/// Stands in for the cloud's account and sign-up service, a sign-in service that is not rebuilt
/// here. A person is a user whom a listed campus seeded or pushed (users, memberships, and the
/// owner role in roles and role_assignments), or a verified sign-up. Tickets and sign-ups are kept
/// in the data folder (computer-tickets.json, computer-sign-ups.json), and a sign-up's code is
/// written to sign-up-{id}.code there in place of the email the cloud would send. Nothing admits
/// a school here: a new one stays waiting.
/// </remarks>
public static class Computer
{
    private static readonly TimeSpan TicketLife = TimeSpan.FromMinutes(30), ResendWait = TimeSpan.FromSeconds(60);

    private static readonly JsonSerializerOptions Snake = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private sealed record Person(string Name, string? Email, string? Mobile, string Hash, string? User, string? SignUp);

    private sealed record OnlineSchool(string Id, string Name, string Edition, string Status, string Message,
        IReadOnlyList<OnlineBranch> Branches, bool MayOwn);

    private sealed record OnlineBranch(string Id, string Name, string Code, bool MaySetUp, Seen? MainComputer);

    private sealed record Seen(DateTimeOffset LastSeen);

    public static void MapComputer(this WebApplication app, string dataDir)
    {
        var config = app.Configuration;
        var g = app.MapGroup("/api/v1/computer");

        g.MapPost("sign-in", (HttpRequest h) => Handle(h, body =>
        {
            var login = PhpJson.Str(body, "login") ?? "";
            var person = People(config, dataDir).FirstOrDefault(p =>
                    (LoginIdentifier.Email(login) is { } e && e == p.Email || LoginIdentifier.Mobile(login) is { } m && m == p.Mobile)
                    && SignIn.VerifyPassword(PhpJson.Str(body, "password") ?? "", p.Hash))
                ?? throw new DomainError("invalid_credentials", "Email/mobile or password is wrong.", 422);
            return SignedIn(config, dataDir, person);
        }));

        g.MapPost("schools", (HttpRequest h) => Handle(h, body =>
            Answer(new { schools = SchoolsOf(config, dataDir, Holder(dataDir, body)) })));

        g.MapPost("branch-key", (HttpRequest h) => Handle(h, body =>
        {
            var school = SchoolOf(config, dataDir, body);
            var branch = school.Branches.FirstOrDefault(b => b.Id == PhpJson.Str(body, "branch_id"))
                ?? throw new DomainError("not_found", "That branch is not in this school.", 404);
            if (!branch.MaySetUp) throw new DomainError("forbidden", "Only the owner can set this branch up.", 403);
            var campus = Campuses.All(config).First(c => c.CampusId.ToString() == branch.Id);
            var folder = new Sync.School(dataDir, campus.TenantId);
            // A host that pushed within the hold keeps the campus unless the person asks to move it here.
            if (folder.State["holders"] is JsonObject holders && holders[branch.Id] is { } holder
                && PhpJson.Time(PhpJson.Str(holder, "at")) > DateTimeOffset.UtcNow - Sync.Held)
            {
                if (!PhpJson.Bool(body, "replace"))
                    throw new DomainError("host_exists", $"Another computer is the main computer of {school.Name} · {branch.Name}.", 409);
                holders.Remove(branch.Id);
                folder.Save();
            }
            return Answer(new { key = campus.Key, school = school.Name, branch = branch.Name });
        }));

        g.MapPost("owner-key", (HttpRequest h) => Handle(h, body =>
        {
            var school = SchoolOf(config, dataDir, body);
            if (!school.MayOwn) throw new DomainError("forbidden", "Only the school's owner can set up the owner computer.", 403);
            var campus = Campuses.All(config).First(c => c.TenantId.ToString() == school.Id);
            return Answer(new { key = campus.Key, school = school.Name, branch = campus.Name });
        }));

        g.MapGet("sign-up/choices", () => Answer(new
        {
            editions = config.GetSection("SignUp:Editions").GetChildren().Select(e =>
            {
                var plans = Subscription.BuiltIn.Where(p => p.Public && p.Edition == e["edition"]).ToList();
                return new
                {
                    edition = e["edition"], name = e["name"], line = e["line"],
                    points = e.GetSection("points").GetChildren().Select(p => p.Value),
                    periods = new[] { "monthly", "yearly" },
                    default_plan = (plans.FirstOrDefault(p => p.Highlight) ?? plans.FirstOrDefault())?.Code ?? "",
                    default_period = "monthly",
                    plans = plans.Select(p => new
                    {
                        code = p.Code, name = p.Name, blurb = p.Blurb, highlight = p.Highlight,
                        limits = new { campuses = p.Campuses, students = p.Students, devices = (int?)null },
                        prices = new[] { ("monthly", p.Monthly), ("yearly", p.Yearly) }.Select(x => new
                        {
                            period = x.Item1, amount = x.Item2, label = x.Item2 is { } a ? $"Rs {a:N0}" : "Ask us",
                        }),
                    }),
                };
            }),
            trial_days = config.GetValue("SignUp:TrialDays", 14),
            presets = SchoolProvisioner.Presets.Select(p => new { code = p.Key, name = $"{p.Value[0]} – {p.Value[^1]}", classes = p.Value }),
        }));

        g.MapPost("sign-up", (HttpRequest h) => Handle(h, body =>
        {
            string? Field(string name) => string.IsNullOrWhiteSpace(PhpJson.Str(body, name)) ? null : PhpJson.Str(body, name)!.Trim();
            // The campus's own setup's field rules and messages.
            Required(Field("school_name"), "school name", 3, 120);
            Required(Field("campus_name"), "campus name", 1, 80);
            if (Field("city") is { Length: > 60 }) throw Invalid("The city field must not be greater than 60 characters.");
            if (!SchoolProvisioner.Presets.ContainsKey(Required(Field("preset"), "preset", 1, int.MaxValue)))
                throw Invalid("The selected preset is invalid.");
            if (!Regex.IsMatch(Required(Field("monthly_tuition"), "monthly tuition", 1, int.MaxValue), "^[0-9]{1,7}$"))
                throw Invalid("The monthly tuition field format is invalid.");
            Required(Field("owner_name"), "owner name", 1, 120);
            if (Field("email") is { Length: > 120 }) throw Invalid("The email field must not be greater than 120 characters.");
            if (Field("phone") is { Length: > 20 }) throw Invalid("Enter a valid mobile number (for example 0300-1234567).");
            var contact = LoginIdentifier.Clean(Field("email"), Field("phone"));
            var password = PhpJson.Str(body, "password") ?? "";
            if (password.Length == 0) throw Invalid("The password field is required.");
            if (password.Length < 8) throw Invalid("The password field must be at least 8 characters.");
            if (password.Length > 200) throw Invalid("The password field must not be greater than 200 characters.");

            var school = body!.AsObject().DeepClone().AsObject();
            school.Remove("password");
            var id = Guid.NewGuid().ToString();
            var signUp = new JsonObject
            {
                ["school"] = school, ["name"] = Field("owner_name"), ["email"] = contact.Email, ["phone"] = contact.Phone,
                ["hash"] = SignIn.HashPassword(password), ["verified"] = false,
            };
            return Send(dataDir, id, signUp);
        }));

        g.MapPost("sign-up/resend", (HttpRequest h) => Handle(h, body =>
        {
            var (id, signUp) = SignUpOf(dataDir, body);
            if (PhpJson.Time(PhpJson.Str(signUp, "sent_at")) + ResendWait > DateTimeOffset.UtcNow)
                throw new DomainError("too_soon", "Wait a minute before asking for another code.", 429);
            return Send(dataDir, id, signUp);
        }));

        g.MapPost("sign-up/verify", (HttpRequest h) => Handle(h, body =>
        {
            var (id, signUp) = SignUpOf(dataDir, body);
            if ((PhpJson.Str(body, "code") ?? "").Trim() != PhpJson.Str(signUp, "code"))
                throw new DomainError("bad_code", "That code is not right. Check the email and try again.", 422);
            signUp["verified"] = true;
            Keep(dataDir, id, signUp);
            return SignedIn(config, dataDir, new Person(PhpJson.Str(signUp, "name") ?? "", null, null, "", null, id));
        }));
    }

    /// <summary>Every person who may sign in: the listed campuses' users and the verified sign-ups.</summary>
    private static IEnumerable<Person> People(IConfiguration config, string dataDir)
    {
        foreach (var tenant in Campuses.All(config).Select(c => c.TenantId).Distinct())
            foreach (var u in Rows(new Sync.School(dataDir, tenant), "users"))
                yield return new Person(PhpJson.Str(u, "name") ?? "", PhpJson.Str(u, "login_email"),
                    PhpJson.Str(u, "login_mobile"), PhpJson.Str(u, "password") ?? "", PhpJson.Str(u, "id"), null);
        foreach (var (id, s) in Load(dataDir, "computer-sign-ups"))
            if (PhpJson.Bool(s, "verified"))
                yield return new Person(PhpJson.Str(s, "name") ?? "", PhpJson.Str(s, "email"),
                    LoginIdentifier.Mobile(PhpJson.Str(s, "phone")), PhpJson.Str(s, "hash") ?? "", null, id);
    }

    /// <summary>The schools of a person: those of the listed campuses they are a member of, or their waiting sign-up.</summary>
    private static List<OnlineSchool> SchoolsOf(IConfiguration config, string dataDir, Person person)
    {
        if (person.SignUp is { } id)
        {
            var school = Load(dataDir, "computer-sign-ups")[id]?["school"];
            return [new(id, PhpJson.Str(school, "school_name") ?? "", PhpJson.Str(school, "edition") ?? "cloud", "waiting",
                "The school is waiting for its admission.", [], false)];
        }
        var schools = new List<OnlineSchool>();
        foreach (var campuses in Campuses.All(config).GroupBy(c => c.TenantId))
        {
            var folder = new Sync.School(dataDir, campuses.Key);
            if (!Rows(folder, "memberships").Any(m => PhpJson.Str(m, "user_id") == person.User)) continue;
            var owner = Rows(folder, "roles").Where(r => PhpJson.Str(r, "key") == "owner").Select(r => PhpJson.Str(r, "id")).ToList();
            var mayOwn = Rows(folder, "role_assignments").Any(a => PhpJson.Str(a, "user_id") == person.User && owner.Contains(PhpJson.Str(a, "role_id")));
            var branches = campuses.Select(c => new OnlineBranch(c.CampusId.ToString(), c.Name, c.Code ?? "", mayOwn,
                PhpJson.Time(PhpJson.Str(folder.State["holders"]?[c.CampusId.ToString()], "at")) is { } at ? new Seen(at) : null)).ToList();
            schools.Add(new(campuses.Key.ToString(), campuses.First().School,
                PhpJson.Str(Rows(folder, "tenants").FirstOrDefault(), "edition") ?? "cloud", "ready", "", branches, mayOwn));
        }
        return schools;
    }

    /// <summary>The school named by the request's school_id among the ticket holder's schools.</summary>
    private static OnlineSchool SchoolOf(IConfiguration config, string dataDir, JsonNode? body) =>
        SchoolsOf(config, dataDir, Holder(dataDir, body)).FirstOrDefault(s => s.Id == PhpJson.Str(body, "school_id"))
        ?? throw new DomainError("not_found", "That school is not in this account.", 404);

    /// <summary>A new ticket for the person, with their name and schools.</summary>
    private static IResult SignedIn(IConfiguration config, string dataDir, Person person)
    {
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var tickets = Load(dataDir, "computer-tickets");
        tickets[ticket] = new JsonObject
        {
            ["name"] = person.Name, ["user"] = person.User, ["sign_up"] = person.SignUp,
            ["expires_at"] = PhpJson.Iso(DateTimeOffset.UtcNow + TicketLife),
        };
        Save(dataDir, "computer-tickets", tickets);
        return Answer(new { ticket, person = new { name = person.Name }, schools = SchoolsOf(config, dataDir, person) });
    }

    /// <summary>The person the request's ticket was given to.</summary>
    private static Person Holder(string dataDir, JsonNode? body)
    {
        var held = Load(dataDir, "computer-tickets")[PhpJson.Str(body, "ticket") ?? ""]
            ?? throw new DomainError("unauthenticated", "Sign in again.", 401);
        if (PhpJson.Time(PhpJson.Str(held, "expires_at")) < DateTimeOffset.UtcNow)
            throw new DomainError("ticket_expired", "The sign-in has expired. Sign in again.", 401);
        return new Person(PhpJson.Str(held, "name") ?? "", null, null, "", PhpJson.Str(held, "user"), PhpJson.Str(held, "sign_up"));
    }

    private static (string Id, JsonObject SignUp) SignUpOf(string dataDir, JsonNode? body)
    {
        var id = PhpJson.Str(body, "id") ?? "";
        return (id, Load(dataDir, "computer-sign-ups")[id]?.DeepClone().AsObject()
            ?? throw new DomainError("not_found", "That sign-up is not known.", 404));
    }

    private static void Keep(string dataDir, string id, JsonObject signUp)
    {
        var all = Load(dataDir, "computer-sign-ups");
        all[id] = signUp.DeepClone();
        Save(dataDir, "computer-sign-ups", all);
    }

    /// <summary>Gives the sign-up a new code, writes it to its file and answers the pending sign-up.</summary>
    private static IResult Send(string dataDir, string id, JsonObject signUp)
    {
        var now = DateTimeOffset.UtcNow;
        signUp["code"] = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        signUp["sent_at"] = PhpJson.Iso(now);
        Keep(dataDir, id, signUp);
        File.WriteAllText(Path.Combine(dataDir, $"sign-up-{id}.code"), PhpJson.Str(signUp, "code"));
        return Answer(new
        {
            id, phone = PhpJson.Str(signUp, "phone") ?? "", resend_in = (int)ResendWait.TotalSeconds,
            email = PhpJson.Str(signUp, "email"), resendable_at = now + ResendWait,
        });
    }

    private static string Required(string? value, string field, int min, int max)
    {
        var text = value ?? throw Invalid("The " + field + " field is required.");
        if (text.Length < min) throw Invalid($"The {field} field must be at least {min} characters.");
        if (text.Length > max) throw Invalid($"The {field} field must not be greater than {max} characters.");
        return text;
    }

    private static DomainError Invalid(string message) => new("validation_failed", message, 422);

    private static IEnumerable<JsonObject> Rows(Sync.School folder, string table) =>
        folder.Read(table).Select(e => e.Value?["row"]).OfType<JsonObject>();

    private static JsonObject Load(string dataDir, string name)
    {
        var path = Path.Combine(dataDir, name + ".json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : [];
    }

    private static void Save(string dataDir, string name, JsonObject data) =>
        File.WriteAllText(Path.Combine(dataDir, name + ".json"), data.ToJsonString());

    private static IResult Answer(object data) => Sync.Data(JsonSerializer.SerializeToNode(data, Snake)!);

    /// <summary>Runs <paramref name="handle"/> through the sync routes' body and file lock; a
    /// DomainError becomes the error answer.</summary>
    private static Task<IResult> Handle(HttpRequest request, Func<JsonNode?, IResult> handle) =>
        Sync.Locked(request, body =>
        {
            try { return Task.FromResult(handle(body)); }
            catch (DomainError e) { return Task.FromResult(Sync.Error(e.Status, e.Code, e.Message)); }
        });
}
