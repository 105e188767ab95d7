using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DraraRix.Server;
using DraraRix.Server.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Xunit;

namespace DraraRix.Tests.Server;

/// <summary>
/// The real campus server, built by ServerApp.Build on a fresh test database (DRARARIX_TEST_DB,
/// default drararix_test, with "_server" added: dropped and made again, migrated through
/// OwnerConnection). Each request
/// goes straight to the handler of the endpoint it matches in the app's own EndpointDataSource,
/// inside the project's DomainErrors middleware; the integrity and licence gates are not in that
/// path, Core's own licence checks are. As an HttpMessageHandler it also serves an HttpClient or
/// the desktop's DraraRixApi, from the host computer's own address.
/// </summary>
public sealed class ServerFixture : HttpMessageHandler
{
    /// <summary>The server's own database beside the shared test one, which other tests keep open.</summary>
    public static string Database => Named("_server");

    /// <summary>A database of this run's tests: DRARARIX_TEST_DB (default drararix_test) and the suffix.</summary>
    public static string Named(string suffix) =>
        (Environment.GetEnvironmentVariable("DRARARIX_TEST_DB") is { Length: > 0 } d ? d : "drararix_test") + suffix;

    public static string Connection(string role, string database) =>
        $"Host=127.0.0.1;Port=5432;Database={database};Username={role};Password=drararix";

    /// <summary>The settings a test server runs with: this database, files under a fresh folder.</summary>
    public static Dictionary<string, string?> Settings(string dir, string? database = null) => new()
    {
        ["DraraRix:AppConnection"] = Connection("eb_app", database ?? Database),
        ["DraraRix:OwnerConnection"] = Connection("eb_owner", database ?? Database),
        ["DraraRix:PlatformConnection"] = Connection("eb_owner", database ?? Database),
        ["DraraRix:CloudUrl"] = "http://127.0.0.1:8100",
        ["DraraRix:DataDir"] = Path.Combine(dir, "data"),
        ["DraraRix:StoragePath"] = Path.Combine(dir, "storage"),
        ["DraraRix:UpdatesDir"] = Path.Combine(dir, "updates"),
        ["DraraRix:BackupDir"] = Path.Combine(dir, "backups"),
        ["DraraRix:RunWorkers"] = "false",
    };

    public WebApplication App { get; }
    public HttpClient Client { get; }
    private readonly RouteEndpoint[] _endpoints;

    public ServerFixture() : this(Database) { }

    /// <summary>Another server on its own fresh database, e.g. a second installation.</summary>
    internal ServerFixture(string database)
    {
        using (var admin = new NpgsqlConnection(Connection("eb_owner", "postgres")))
        {
            admin.Open();
            var name = "\"" + database.Replace("\"", "\"\"") + "\"";
            new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", admin).ExecuteNonQuery();
            new NpgsqlCommand($"CREATE DATABASE {name} OWNER eb_owner", admin).ExecuteNonQuery();
        }
        var dir = Directory.CreateTempSubdirectory("drararix-server-").FullName;
        App = ServerApp.Build([], b => b.Configuration.AddInMemoryCollection(Settings(dir, database)));
        _endpoints = ((IEndpointRouteBuilder)App).DataSources.SelectMany(d => d.Endpoints).OfType<RouteEndpoint>()
            .OrderBy(e => e.RoutePattern.Parameters.Count).ToArray();
        Client = new HttpClient(this, false) { BaseAddress = new Uri("http://127.0.0.1:8100/api/v1/") };
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        await using var scope = App.Services.CreateAsyncScope();
        var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        http.Request.Method = request.Method.Method;
        http.Request.Scheme = "http";
        http.Request.Host = new HostString(request.RequestUri!.Authority);
        http.Request.Path = request.RequestUri.AbsolutePath;
        http.Request.QueryString = new QueryString(request.RequestUri.Query);
        foreach (var h in request.Headers) http.Request.Headers[h.Key] = h.Value.ToArray();
        if (request.Content is { } content)
        {
            foreach (var h in content.Headers) http.Request.Headers[h.Key] = h.Value.ToArray();
            http.Request.Body = new MemoryStream(await content.ReadAsByteArrayAsync(ct));
            http.Features.Set<IHttpRequestBodyDetectionFeature>(new HasBody());
        }
        http.Connection.RemoteIpAddress = http.Connection.LocalIpAddress = IPAddress.Loopback;
        var body = new MemoryStream();
        http.Response.Body = body;

        var endpoint = _endpoints.FirstOrDefault(e => Matches(e, http));
        await new DomainErrors(async ctx =>
        {
            if (endpoint?.RequestDelegate is not { } handler) { ctx.Response.StatusCode = 404; return; }
            ctx.SetEndpoint(endpoint);
            await handler(ctx);
        }, App.Services.GetRequiredService<ILogger<DomainErrors>>()).InvokeAsync(http);

        var response = new HttpResponseMessage((HttpStatusCode)http.Response.StatusCode)
        {
            Content = new ByteArrayContent(body.ToArray()), RequestMessage = request,
        };
        foreach (var h in http.Response.Headers)
            if (!response.Headers.TryAddWithoutValidation(h.Key, h.Value.ToArray()))
                response.Content.Headers.TryAddWithoutValidation(h.Key, h.Value.ToArray());
        return response;
    }

    /// <summary>The method, the template and its guid constraints; the route values are kept on a match.</summary>
    private static bool Matches(RouteEndpoint e, HttpContext http)
    {
        if (e.Metadata.GetMetadata<IHttpMethodMetadata>() is { } m && !m.HttpMethods.Contains(http.Request.Method)) return false;
        var values = new RouteValueDictionary();
        if (!new TemplateMatcher(new RouteTemplate(e.RoutePattern), new RouteValueDictionary()).TryMatch(http.Request.Path, values))
            return false;
        if (!e.RoutePattern.Parameters.All(p => p.ParameterPolicies.All(c => c.Content != "guid"
                || Guid.TryParse(values[p.Name]?.ToString(), out _))))
            return false;
        http.Request.RouteValues = values;
        return true;
    }

    private sealed class HasBody : IHttpRequestBodyDetectionFeature
    {
        public bool CanHaveBody => true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) ((IDisposable)App).Dispose();
        base.Dispose(disposing);
    }

    // ---- the first school, made once for the tests that need it ------------------------------

    public const string OwnerEmail = "owner@school.test", OwnerPassword = "secret-pass-1";

    private Task<(JsonElement HelloBefore, HttpResponseMessage Setup, string Token)>? _school;

    /// <summary>What hello said on the empty database, the setup answer, and the owner's token.</summary>
    public Task<(JsonElement HelloBefore, HttpResponseMessage Setup, string Token)> SchoolAsync() =>
        _school ??= SetUpAsync();

    private async Task<(JsonElement, HttpResponseMessage, string)> SetUpAsync()
    {
        var hello = await Client.GetFromJsonAsync<JsonElement>("campus/hello");
        var setup = await Client.PostAsJsonAsync("setup/school", new
        {
            school_name = "Green Valley School", campus_name = "Main Campus", city = "Lahore", preset = "primary",
            monthly_tuition = "2500", owner_name = "Owner", email = OwnerEmail,
            password = OwnerPassword, password_confirmation = OwnerPassword, device_name = "Office PC",
        });
        var token = setup.IsSuccessStatusCode
            ? (await setup.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("token").GetString()!
            : "";
        return (hello, setup, token);
    }

    /// <summary>The desktop's client (DraraRixApi) talking to this server, not signed in.</summary>
    public DraraRix.Client.DraraRixApi Api() =>
        new(new ApiClient(new HttpClient(this, false)) { BaseAddress = new Uri("http://127.0.0.1:8100/") });

    /// <summary>The desktop's client with the owner's token.</summary>
    public async Task<DraraRix.Client.DraraRixApi> OwnerApiAsync()
    {
        var api = Api();
        api.Http.Token = (await SchoolAsync()).Token;
        return api;
    }

    /// <summary>A request with the owner's bearer token.</summary>
    public async Task<HttpResponseMessage> AsOwnerAsync(HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", (await SchoolAsync()).Token);
        return await Client.SendAsync(request);
    }
}

/// <summary>The server tests share one database, so they run alone, after the tests that run in parallel.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
    public const string Name = "server";
}
