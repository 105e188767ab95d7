/*
 * Boots the shell by taking the server address from DRARARIX_BASE or the resolver, configuring the
 * client, registering singletons and then choosing the first screen. With no address or a failed
 * config call, the shell stays disconnected on the LAN screen. Otherwise branding and the academic
 * year are applied and the window is shown. A me call that returns a user object goes straight to
 * the workspace; anything else opens the login page.
 */
using System;
using System.Net.Http;
using System.Windows;
using DraraRix.Client.Api;
using DraraRix.Client.Config;
using DraraRix.Client.Security;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using CommunityToolkit.Mvvm.Messaging;
using DraraRix.Desktop.Messages;
using DraraRix.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop;

/// <summary>
/// Single-window shell host: login, then the workspace, bound to the
/// desktop client.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Every registered mutating method uses this one client; its 15-minute timeout outlasts the
    /// main client's 10 minutes, and each request sends no-cache.
    /// </summary>
    static readonly HttpClient _queued = new() {
        Timeout = TimeSpan.FromMinutes(15),
        DefaultRequestHeaders = {
            CacheControl = new() { NoCache = true },
        },
    };

    async void OnStartup(object? sender, StartupEventArgs e)
    {
        ApiResultActions.Register();
        var base_url = Environment.GetEnvironmentVariable("DRARARIX_BASE")
                    ?? BaseUrlResolver.Resolve();
        var client = new DraraRixClient(base_url);
        client.Http.Timeout = TimeSpan.FromMinutes(10);
        // Back-to-back mutating calls deadlock the single-threaded server;
        // queue them on a dedicated client.
        foreach (var m in new[] { HttpMethod.Post, HttpMethod.Put, HttpMethod.Delete })
            client.RegisterQueuedMethod(m, _queued);

        var session = new SessionVault();
        var recents = new RecentProfilesStore(session);
        var updater = new DraraRix.Desktop.Services.UpdateService(client);

        await new DraraRix.Desktop.Api.BackupThemeWire(client).PullAsync();

        // Each Loading true must be matched by a false, or BusyCount stays above zero.
        Ui.Loading += (_, on) => Shell.BusyCount += on ? 1 : -1;
        RouteRegistry.Setup(sp => {
            var s = sp.GetRequiredService<ShellViewModel>();
            return (s, s.Session.User);
        });

        var services = new ServiceCollection();
        services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
        services.AddSingleton<IDraraRixClient>(client);
        services.AddSingleton<SessionVault>(session);
        services.AddSingleton<RecentProfilesStore>(recents);
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<LanLoginViewModel>();
        services.AddSingleton<DraraRix.Desktop.Services.UpdateService>(updater);

        // ShellViewModel is a singleton, so the instance resolved here is the same one the route
        // factory above returns.
        var sp = services.BuildServiceProvider();
        L.Attach(sp.GetRequiredService<IDraraRixClient>().Http);
        var shell = sp.GetRequiredService<ShellViewModel>();

        // Without an address there is nothing to query, so the window opens disconnected with the
        // LAN title.
        if (base_url == null) { shell.Connected = false; shell.NavTitle = L.Instance["lan.title"]; MainWindow = new MainWindow(shell); MainWindow.Show(); return; }

        var cfg = await client.GetConfigAsync();
        if (!cfg.Ok) { shell.Connected = false; shell.NavTitle = L.Instance["lan.title"]; MainWindow = new MainWindow(shell); MainWindow.Show(); return; }
        shell.Brand.ApplyConfig(cfg.Data!);
        await shell.Brand.LoadLogoAsync();
        // A JSON null year becomes an empty string rather than null.
        shell.AcademicYear = cfg.Data.GetProperty("current_academic_year").GetString() ?? "";
        var login_json = new BackupsWire(client).LoginLayout();

        MainWindow = new MainWindow(shell);
        MainWindow.Show();

        var me = await client.MeAsync();
        // An error, a missing user, or a non-object user such as null all fall through to the
        // login page.
        if (me.Ok && me.Data!.Value.TryGetProperty("user", out var me_user) && me_user.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            shell.Session.ApplyMe(me.Data.Value);
            await shell.EnterWorkspaceAsync();
            return;
        }

        // Login is handed EnterWorkspaceAsync as its continuation, the same entry a restored
        // session uses.
        shell.Page = new LoginViewModel(client, login_json, shell.EnterWorkspaceAsync);
    }
}
