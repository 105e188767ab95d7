using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Licensing;
using DraraRix.Core.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace DraraRix.Server.Api;

/// <summary>
/// The per-request bundle every endpoint pulls from DI: the campus database connection (opened
/// lazily, disposed at the end of the request) and the resolved authority.
/// </summary>
/// <remarks>
/// One connection per request, opened only when an endpoint asks for it.
/// </remarks>
public sealed class RequestContext(NpgsqlDataSource source, LicenceRuntime licence) : IAsyncDisposable
{
    private readonly NpgsqlDataSource _source = source;
    private readonly LicenceRuntime _licence = licence;
    private CampusSession? _db;

    /// <summary>The calling device, set by the device-auth filter (null on anonymous routes).</summary>
    public SignIn.ResolvedToken? Token { get; set; }

    /// <summary>Opens the request's database connection once.</summary>
    public async Task<CampusSession> DbAsync()
    {
        // The first call opens the session; every later call in the request returns that same one.
        if (_db is not null)
            return _db;
        var conn = await CampusSession.OpenAsync(_source);
        _db = conn;
        conn.Licence = _licence;
        return conn;
    }

    /// <summary>
    /// Opens the connection and, when a token is supplied, resolves it and enters a session under it.
    /// </summary>
    public async Task<(CampusSession Conn, SignIn.ResolvedToken? Token)> DbWithTokenAsync(string plain)
    {
        // A connection already opened without a token is reused: the token is resolved and entered
        // on that same session instead of opening a second one.
        if (_db is { } open)
        {
            return (open, plain.Length == 0 ? null : await new SignIn(open).ResolveAndEnterAsync(plain));
        }
        if (plain.Length == 0)
            return (await DbAsync(), null);

        // Only the SHA-256 of the bearer is handed to the data layer; the plain token goes no
        // further than this call.
        var (conn2, token) = await CampusSession.OpenWithTokenAsync(_source, SignIn.Sha256(plain));
        CampusSession fresh = conn2;
        fresh.Licence = _licence;
        // Stored before returning so later DbAsync calls and DisposeAsync see this tokened
        // session, never a fresh untokened one.
        _db = fresh;
        return (fresh, token);
    }

    /// <summary>The request's database connection with an authority for it.</summary>
    public async Task<Authorizer> AuthAsync()
    {
        var conn = await DbAsync();
        return new Authorizer(conn);
    }

    public async ValueTask DisposeAsync()
    {
        if (_db is not null) await _db.DisposeAsync();
    }
}

/// <summary>
/// Authorisation for the device endpoints: a bearer token AND a device of one of the allowed kinds.
/// </summary>
public sealed class DeviceAuth(params string[] kinds) : IEndpointFilter
{
    private readonly string[] _kinds = kinds;

    /// <inheritdoc />
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        HttpContext http = ctx.HttpContext;
        string header = http.Request.Headers.Authorization.ToString();
        // Only the "Bearer " scheme counts, in any letter case; anything else becomes an empty
        // string, which DbWithTokenAsync treats as no token.
        string bearer = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";

        var rc = http.RequestServices.GetRequiredService<RequestContext>();
        var (db, token) = await rc.DbWithTokenAsync(bearer);
        // A token is refused unless it resolves, its kind is one this filter was built with, and
        // it carries a user; all three give the same 401.
        if (token is null || !_kinds.Contains(token.kind) || token.user_id is null)
            return ApiResults.Error(401, "unauthenticated", "Sign in again on this computer.");
        rc.Token = token;

        // GET and HEAD mark the session read-only; every other method may write.
        db.ReadOnlyRequest = HttpMethods.IsGet(http.Request.Method) || HttpMethods.IsHead(http.Request.Method);

        // Runs only after the token is accepted, so refused requests leave no trace on it.
        await new SignIn(db).TouchAsync(token.token_id);

        // Only staff devices pass through the counter check.
        if (token.kind == "staff_device") await Counters.RequireAsync(http, db);

        // The school's switchboard.
        string? module = SchoolModules.ModuleOfApi(http.Request.Path.Value ?? "");
        // Paths that map to no module are never gated; mapped ones are refused when the school has
        // that module off.
        if (module is not null && !await new SchoolModules(db).OnAsync(module))
        {
            throw DomainError.Of("module.off",
                "The :module module is switched off for this school.",
                403,
                new (string, object)[] { ("module", SchoolModules.Catalogue.First(m => m.Key == module).Name) });
        }

        return await next(ctx);
    }
}

/// <summary>The server's two response shapes: <c>{ "data": … }</c> and <c>{ "error": … }</c>.</summary>
public static class ApiResults
{
    public static IResult Data(object data, int status = 200) => Results.Json(new { data }, statusCode: status);

    /// <summary>An error response. <paramref name="extra"/> is sent alongside <c>message</c> as <c>extra</c>.</summary>
    public static IResult Error(int status, string code, string message, object? extra = null)
    {
        // The extra field appears only when supplied, so callers can rely on its absence meaning
        // none.
        object error = extra is null ? new { code, message } : new { code, message, extra };
        return Results.Json(new { error }, statusCode: status);
    }
}

/// <summary>The one place a <see cref="DomainError"/> becomes a response — shape, status, and the message.</summary>
/// <remarks>
/// Everything else that can go wrong is answered in the house error shape and logged once.
/// </remarks>
public sealed class DomainErrors(RequestDelegate next, ILogger<DomainErrors> log)
{
    private readonly RequestDelegate _next = next;
    private readonly ILogger<DomainErrors> _log = log;

    public async Task InvokeAsync(HttpContext http)
    {
        try
        {
            await _next(http);
        }
        catch (DomainError e) when (!http.Response.HasStarted)
        {
            // Details is included only when present, keeping the error shape minimal otherwise.
            object error = e.Details is null
                ? new { code = e.Code, message = e.Message, template = e.Template, args = e.Args }
                : new { code = e.Code, message = e.Message, template = e.Template, args = e.Args, details = (object)e.Details };
            await Results.Json(new { error }, statusCode: e.Status).ExecuteAsync(http);
        }
        catch (BadHttpRequestException e) when (!http.Response.HasStarted)
        {
            // A request body nobody could read at all.
            await ApiResults.Error(422, "validation_failed", e.Message).ExecuteAsync(http);
        }
        catch (Exception e) when (!http.Response.HasStarted)
        {
            _log.LogError(e, "Unexpected error on {Path}", http.Request.Path);
            await ApiResults.Error(500, "server_error",
                "Something went wrong on the campus server. Nothing was saved twice; try again.").ExecuteAsync(http);
        }
    }
}
