using System.Windows;
using DraraRix.Desktop.ViewModels;
using DraraRix.Update.Pipe;

namespace DraraRix.Desktop.Services.AutoUpdate;

/// <summary>
/// The start as the update service sees it. After an install the service starts the new version
/// and keeps the install unconfirmed until the app says it came up; a start that fails first is
/// reported, so the service can count it and go back to the previous version.
/// </summary>
public static class UpdateStartup
{
    /// <summary>Set once the app has started fully; failures after that are not start failures.</summary>
    public static bool Started { get; set; }

    /// <summary>
    /// Called first thing. Watches the start for failures and tells whether the start was handled
    /// here; the service asks nothing of the app through its arguments, so the app starts.
    /// </summary>
    public static bool Intercept(string[] args, Application app)
    {
        app.DispatcherUnhandledException += (_, e) => StartFailed(e.Exception);
        return false;
    }

    /// <summary>Reports a failed start to the update service; never throws.</summary>
    public static void StartFailed(Exception? error)
    {
        if (Started || error is null) return;
        try { _ = new UpdatePipeClient().AppFailedAsync(ShellViewModel.AppVersion, error.Message); }
        catch (Exception) { }
    }
}
