using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.ResponseCompression;
using DraraRix.Server.Api;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using DraraRix.Core.Licensing;
using DraraRix.Core.Students;
using DraraRix.Server.Workers;
using DraraRix.Update.Signing;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Npgsql;
using System.Data.Common;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.RateLimiting;

namespace DraraRix.Server;

// The campus server: the whole school's data in one PostgreSQL database,
// upgraded by the server itself and served to every desktop on the campus over HTTPS, with the
// licence checked here — not per copy. Same handlers as the cloud platform, a different
// front door: this one is installed in the school and keeps running when the internet is down.
public static class ServerApp
{
    public static WebApplication Build(string[] args,
        Action<WebApplicationBuilder>? configure = null)
    {
        WebApplicationBuilder b = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Outside the Windows service host this call changes nothing, so the same build also runs
        // from a console.
        b.Host.UseWindowsService(o => o.ServiceName = "DraraRixServer");
        configure?.Invoke(b);

        ServerOptions options = b.Configuration.GetSection("DraraRix").Get<ServerOptions>()
            ?? new ServerOptions();
        // Refuse to start without one — a silent fallback to some default would read and write
        // a different database than the administrator chose, which is worse than not running.
        if (string.IsNullOrWhiteSpace(options.AppConnection))
            throw new InvalidOperationException(
                "The campus server's settings are not valid: DraraRix:AppConnection is empty.");
        b.Services.AddSingleton(options);
        // The links in certificates and QR codes: set them once, here, from the saved setting.
        PublicLinks.CloudUrl = options.CloudUrl;
        // Where the photos live: the setting wins, or whatever each machine has chosen —
        // not the build machine's own paths, which would look right here and be wrong in every school.
        if (!string.IsNullOrWhiteSpace(options.StoragePath))
            StudentPhotos.Root = options.StoragePath;

        b.Services.AddSingleton(_ => AppDataSource(options.AppConnection));
        // Everyone in the school talks to this one server, so the permission answers it gives can
        // be remembered for a few seconds instead of asked of the database on every click.
        AccessCache.Enabled = true;
        // Checked before anything else, so the licence below already knows whether the program
        // files have been changed.
        IntegrityMonitor integrity = Integrity(b.Configuration);
        // Run before the licence is built so that the report handed to it further down is already
        // filled in.
        integrity.CheckNow();
        b.Services.AddSingleton(integrity);

        LicenceRuntime licence = Licence(b.Configuration, options);
        licence.IntegrityReport = integrity.Report;
        b.Services.AddSingleton(licence);
        b.Services.AddSingleton<PairingCodes>();
        b.Services.AddSingleton<HelloNames>();
        b.Services.AddScoped<RequestContext>();
        CampusOps.Register(b);
        UpdateEndpoints.Register(b);
        // When the setting is absent the workers run; only an explicit false leaves them out.
        if (b.Configuration.GetValue("DraraRix:RunWorkers", true))
        {
            b.Services.AddHostedService<LicenceWorker>();
            b.Services.AddHostedService<IntegrityWorker>(); // re-checks the machine
        }

        b.Services.ConfigureHttpJsonOptions(j =>
        {
            // Names are written in snake_case, so a property StudentId goes over the wire as
            // student_id. Clients depend on these exact keys.
            j.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            j.SerializerOptions.DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower;
        });

        // A term's mark sheets for a whole class are a lot of JSON, and most of it is the same
        // words over and over. Shrinking them matters when the whole school is on the campus
        // Wi-Fi and no one has internet.
        b.Services.AddResponseCompression(c =>
        {
            c.EnableForHttps = true;                 // the campus puts HTTPS in front
            c.Providers.Add<BrotliCompressionProvider>();
            c.Providers.Add<GzipCompressionProvider>();
            c.MimeTypes = new[] { "application/json", "text/plain", "text/csv", "text/html", "image/svg+xml" };
        });
        // Speed over the ratio.
        b.Services.Configure<BrotliCompressionProviderOptions>(o => o.Level = CompressionLevel.Fastest);
        b.Services.Configure<GzipCompressionProviderOptions>(o => o.Level = CompressionLevel.Fastest);

        // One clerk mistyping the wrong pair of passwords must not be able to ask an hour of scrypt work.
        // The device's pairing code is the only thing standing between the network and the student's
        // photo, date of birth and problems, so it is not a guess an attacker gets to keep.
        b.Services.AddRateLimiter(r =>
        {
            r.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Each remote address gets its own window. Requests with no known address all share
            // the single "?" partition and so share its 10 a minute.
            r.AddPolicy("signin", http => RateLimitPartition.GetFixedWindowLimiter(
                http.Connection.RemoteIpAddress?.ToString() ?? "?",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) }));
            // 240 a minute averages 4 requests a second for each address, shared by every device
            // behind it.
            r.AddPolicy("iclock", http => RateLimitPartition.GetFixedWindowLimiter(
                http.Connection.RemoteIpAddress?.ToString() ?? "?",
                // Attendance devices call often, and several of them may share one address.
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 240, Window = TimeSpan.FromMinutes(1) }));
        });

        // Every service must be registered above this line, because the container is fixed from
        // here on.
        WebApplication app = b.Build();

        // With an owner connection the server brings its own database up to date before serving.
        if (!string.IsNullOrWhiteSpace(options.OwnerConnection))
            new Migrator(options.OwnerConnection).MigrateAsync().GetAwaiter().GetResult();

        app.UseResponseCompression();

        // A write changes whatever a remembered answer was saved against: here, after the
        // write has happened, for the whole campus.
        app.Use(async (http, next) =>
        {
            try { await next(http); }
            finally
            {
                // This sits in finally, so a write that threw still clears the cache. Only GET,
                // HEAD and OPTIONS leave it untouched.
                if (!HttpMethods.IsGet(http.Request.Method) && !HttpMethods.IsHead(http.Request.Method)
                    && !HttpMethods.IsOptions(http.Request.Method))
                    ReadCache.Invalidate();
            }
        });
        // Domain no/warn answers as structured JSON with HTTP 200, so the front ends never have to
        // map an exception type over the wire — and an uncaught connection/validation exception
        // becomes a structured 500 too, instead of an empty one.
        app.UseMiddleware<DomainErrors>();
        // These run in order for each request, and each sees only what the ones above it let
        // through, so moving a line changes which checks a request meets first.
        app.UseMiddleware<IntegrityGate>();
        app.UseRateLimiter();
        app.UseMiddleware<CampusActivityMiddleware>();   // feeds the Ops screen's "in use now" count
        app.UseMiddleware<LicenceGate>();
        // A copy that contains the authoritative database must not help staff sign in until
        // that database has actually arrived.
        app.UseMiddleware<ReplicaGate>();

        // Every route mapped on api below is served under /api/v1.
        RouteGroupBuilder api = app.MapGroup("/api/v1");
        AuthEndpoints.Map(api, options);                              // login / refresh / imports / me
        SetupEndpoints.Map(api, options);
        LicenceEndpoints.Map(api);

        // The attendance device reads the roll, resolves fingerprints and writes the scans.
        // These handlers sit behind the `staff_device` filter.
        RouteGroupBuilder device = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));
        ModuleEndpoints.Map(device);
        AttendanceModeEndpoints.Map(device);

        // Everything from here on is staff only: fees, students, attendance, classes, the
        // school settings, staff users, and the marks.
        FeesEndpoints.Map(api);
        StudentsEndpoints.Map(api);
        AdmissionsEndpoints.Map(api);
        StudentDocumentsEndpoints.Map(api);
        MonthlyFeesEndpoints.Map(api);
        ConcessionsEndpoints.Map(api);
        BankEndpoints.Map(api);
        AttendanceEndpoints.Map(api);
        TimetableEndpoints.Map(api);
        AcademicsEndpoints.Map(api);
        FamilyEndpoints.Map(api);
        PromotionEndpoints.Map(api);
        ClassesEndpoints.Map(api);
        SettingsEndpoints.Map(api);
        UsersEndpoints.Map(api);          // staff logins: who is administrating on this campus
        DocumentDesignEndpoints.Map(api);
        ExamsEndpoints.Map(api);   // the term's exams, subject by subject
        MarksEndpoints.Map(api);
        ResultsEndpoints.Map(api);
        DateSheetEndpoints.Map(api);
        // HR: the staff register and its salaries.
        StaffEndpoints.Map(api, app);
        PayrollEndpoints.Map(api);
        InquiriesEndpoints.Map(api); // enquiries and the follow-ups on them
        BoardRegistrationEndpoints.Map(api);
        TransportEndpoints.Map(api); // routes, vehicles, seats, stops and the rides taken
        LibraryEndpoints.Map(api);   // catalogue, copies, issues, fines
        StoreEndpoints.Map(api);     // uniform, books, items, stock, issues
        HostelEndpoints.Map(api);    // buildings, rooms, beds, stays, leaving
        // Accounting: double-entry, separate from the fee ledger that already exists.
        AccountsEndpoints.Map(api);
        ReportsEndpoints.Map(api);  // the printed letters — certificate, leaving, no-objection
        SupportEndpoints.Map(api);
        CampusOps.Map(api);
        UpdateEndpoints.Map(api);

        // The edge proxy and monitoring need an endpoint that says only "up".
        app.MapGet("/up", () => Results.Text("ok"));

        return app;
    }
    private static IntegrityMonitor Integrity(IConfiguration config)
    {
        return new IntegrityMonitor(IntegrityMonitor.DefaultInstallDir, ReleaseKeys.Compiled, true);
    }

    // Exposed for end-to-end tests, which must open the same physical database
    // connection string that this ASP.NET application uses.
    internal static NpgsqlDataSource AppDataSource(string connectionString)
    {
        // Keys are compared with spaces removed and in lower case, so "Max Auto Prepare" and
        // "maxautoprepare" both count as supplied.
        HashSet<string> supplied = new DbConnectionStringBuilder { ConnectionString = connectionString }
            .Keys.Cast<string>()
            .Select(k => k.Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant())
            .ToHashSet();
        NpgsqlConnectionStringBuilder b = new(connectionString);
        // An explicitly supplied deployment setting still wins over these defaults.
        if (!supplied.Contains("maxautoprepare")) b.MaxAutoPrepare = 64;
        // A statement is prepared only from its second use, so one-off queries do not take one of
        // the 64 slots.
        if (!supplied.Contains("autoprepareminusages")) b.AutoPrepareMinUsages = 2;
        // Npgsql accepts both spellings of this key, and either one counts as set.
        if (!supplied.Contains("minpoolsize") && !supplied.Contains("minimumpoolsize")) b.MinPoolSize = 2;
        // The data source is built from the merged string, so the defaults set above are applied.
        return new NpgsqlDataSourceBuilder(b.ConnectionString).Build();
    }

    private static LicenceRuntime Licence(IConfiguration config, ServerOptions options)
    {
        // A blank or missing DataDir falls back to the machine's default data folder.
        string dataDir = string.IsNullOrWhiteSpace(options.DataDir)
            ? DeviceIdentity.DefaultDataDir : options.DataDir;
        List<string> keys = new();

        LicenceRuntime runtime = new(dataDir, LicenceKeys.Trusted(keys), true);
        return runtime;
    }
}
