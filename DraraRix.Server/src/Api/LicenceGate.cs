using DraraRix.Core;
using DraraRix.Core.Licensing;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

/// <summary>
/// Where a licence that cannot write turns into its refusal — once, here, so no endpoint can forget it.
/// </summary>
/// <remarks>
/// Keyed by route pattern, and only on a campus host; every other edition passes straight through.
/// </remarks>
public sealed class LicenceGate
{
    private readonly RequestDelegate _next;

    public LicenceGate(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>What still works with the licence down. Everything else that puts data in is refused.</summary>
    public static readonly IReadOnlySet<string> Open = new HashSet<string>(StringComparer.Ordinal)
    {
        "POST auth/token", "DELETE auth/token",
        "POST me/locale",
        "PUT me/menu", "DELETE me/menu",
        "POST errors",
        "POST setup/school", "POST setup/join",
        "POST licence/activate", "POST licence/offline", "POST licence/check", "POST licence/pairing", "POST licence/pair",
        "POST payments",
        "POST cashier/open", "POST cashier/close", "POST challans/{id:guid}/confirm", "POST fees/online/settle",
        "POST bank", "POST bank/{id:guid}/confirm", "POST bank/{id:guid}/lines/{line:guid}/assign", "POST bank/{id:guid}/lines/{line:guid}/ignore",
        "POST documents/{snapshot:guid}/prints",
        "POST messages/estimate",
        "POST reports/views", "POST reports/views/{id:guid}/delete",
        "POST announcements/{id:guid}/dismiss",
        "POST backups", "POST backups/verify", "POST sync/now", "POST sync/connect", "POST sync/disconnect",
        "POST updates/agent/backup", "POST updates/agent/counter-reports",
        "POST updates/counter-report",
        "POST subscription/request", "POST subscription/invoices/{id:guid}",
        "POST support", "POST support/{id:guid}/reply", "POST support/{id:guid}/resolve",
    };

    public static bool IsOpen(string method, string? route)
    {
        // GET, HEAD and OPTIONS always pass, whether or not the route is known.
        if (HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method))
            return true;
        // A POST or other write with no route pattern is treated as not open here; InvokeAsync
        // lets unrouted requests through before this.
        if (route is null)
            return false;
        // Keys in Open are written without a leading slash or "api/v1/", so "/api/v1/auth/token"
        // and "auth/token" both become "auth/token".
        var key = Normalise(route);
        // A print is a read, whatever route it hangs off, so it is not held back by the write gate.
        return Open.Contains(method.ToUpperInvariant() + " " + key)
            || (HttpMethods.IsPost(method) && key.EndsWith("/print", StringComparison.Ordinal));
    }

    public static string Normalise(string route)
    {
        var trimmed = route.TrimStart('/');
        // Only the exact lowercase "api/v1/" prefix is stripped; other prefixes stay in the key
        // and so miss Open.
        return trimmed.StartsWith("api/v1/", StringComparison.Ordinal)
            ? trimmed["api/v1/".Length..]
            : trimmed;
    }

    public async Task InvokeAsync(HttpContext http)
    {
        var route = (http.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText;
        // With no matched route endpoint there is nothing to key on, so the request goes on
        // unchecked.
        if (route is null || IsOpen(http.Request.Method, route))
        {
            await _next(http);
            return;
        }

        // Only a campus host enforces the licence here.
        var options = http.RequestServices.GetRequiredService<ServerOptions>();
        // This check runs after the open-route test, so non-campus editions reach it only for
        // writes.
        if (options.Edition != "campus")
        {
            await _next(http);
            return;
        }

        var ctx = http.RequestServices.GetRequiredService<RequestContext>();
        var runtime = http.RequestServices.GetRequiredService<LicenceRuntime>();
        // Throwing rather than writing a response leaves the refusal's status and body to whatever
        // handles DomainError upstream.
        var state = await runtime.EvaluateAsync(await ctx.DbAsync());
        if (!state.CanWrite)
            throw state.Refusal();

        await _next(http);
    }
}
