/*
 * Backs the connect screen. TestAsync normalises the typed address, points the shared API client
 * at it and calls HelloAsync. It then checks the product, role and database status in that order.
 * Only when all three pass does it save the address and hand over to the shell's first-run or
 * sign-in screen. Result carries the message shown; Busy is true for the whole attempt and cleared
 * in finally.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Services;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// First screen: tell the node a host address and prove it is a real campus host.
/// </summary>
public sealed partial class ConnectViewModel : ObservableObject
{
    private DraraRixApi _api;
    private LocalStore _store;
    /// <summary>
    /// Lazy, so the shell is only resolved when a successful test navigates.
    /// </summary>
    private System.Lazy<ShellViewModel> _shell;

    [ObservableProperty]
    private string _address;

    [ObservableProperty]
    private string? _result;

    [ObservableProperty]
    private bool _ok;

    [ObservableProperty]
    private bool _busy;

    public ConnectViewModel(DraraRixApi api, LocalStore store, System.Lazy<ShellViewModel> shell)
    {
        _api = api;
        _store = store;
        _shell = shell;
        _address = "http://localhost:8100";
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task TestAsync()
    {
        Busy = true;
        Ok = false;
        try
        {
            var uri = Normalise(Address);
            // Set before the call so HelloAsync goes to the new address; it stays set even when
            // the check then fails.
            _api.Http.BaseAddress = uri;

            var hello = await _api.HelloAsync();
            if (hello.Product != "DraraRix")
            {
                Result = "That address answered, but it is not DraraRix.";
            }
            else if (hello.Role != "campus_host")
            {
                Result = L.Instance.Get(CloudIsNotAHost);
            }
            else
            {
                // Only a DraraRix campus host with a running database counts as connected. Only
                // then is the address saved and the next screen opened.
                Ok = hello.Database == "ok";
                Result = Ok
                    ? $"Connected to {(hello.Role == "campus_host" ? "the campus host" : "DraraRix online")} “{hello.HostName}” (API {hello.ApiVersion}). Database OK."
                    : $"Reached “{hello.HostName}”, but its database is not running. Restart the DraraRix service on that computer.";

                if (Ok)
                {
                    // Replaces only Server on the loaded settings, so other saved settings are
                    // kept.
                    _store.SaveSettings(_store.LoadSettings() with { Server = uri.ToString() });
                    if (hello.NeedsSetup)
                    {
                        _shell.Value.ShowFirstRun();
                    }
                    else
                    {
                        _shell.Value.ShowSignIn(null);
                    }
                }
            }
        }
        catch (ApiException ex)
        {
            Result = ApiErrorText.Text(ex);
        }
        catch (System.UriFormatException)
        {
            // UriBuilder in Normalise throws this for text it cannot parse as a URI.
            Result = "Type the host as a name or IP, e.g. OFFICE-PC or 192.168.1.10:8100.";
        }
        finally
        {
            Busy = false;
        }
    }

    internal const string CloudIsNotAHost = "That is DraraRix online, not a campus computer. This app works on your school's main computer and keeps it in sync with DraraRix online. On the main computer, choose I already use DraraRix and sign in with your DraraRix online account.";

    internal static System.Uri Normalise(string text)
    {
        var input = text.Trim();
        if (!input.Contains("://", System.StringComparison.Ordinal))
        {
            input = "http://" + input;
        }

        var builder = new System.UriBuilder(input);
        // UriBuilder reports 80 for http without a port, so the ":80" text check keeps a port the
        // user typed explicitly.
        if (builder.Port == 80 && !input.Contains(":80", System.StringComparison.Ordinal) && builder.Scheme == "http")
        {
            builder.Port = 8100;
        }

        // Drops any typed path so API routes resolve from the root.
        builder.Path = "/";
        if (builder.Host.Equals("localhost", System.StringComparison.OrdinalIgnoreCase))
        {
            builder.Host = "127.0.0.1";
        }

        return builder.Uri;
    }
}
