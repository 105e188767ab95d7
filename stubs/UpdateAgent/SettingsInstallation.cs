using Microsoft.Extensions.Configuration;

namespace DraraRix.Update.Stubs;

/// <summary>
/// Stand-in for the Windows registry record of the installation (install folder, setup mode,
/// installed version, campus host), which these machines lack: the same facts are read from the
/// agent's settings, section "Installation", on every call.
/// </summary>
public sealed class SettingsInstallation(IConfiguration settings) : IInstallation
{
    /// <summary>Blank: the folder above the agent's own, where setup puts update/.</summary>
    public string InstallDirectory => Path.GetFullPath(settings["InstallDirectory"] is { Length: > 0 } dir
        ? dir
        : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)) ?? AppContext.BaseDirectory);

    public string Mode => settings["Mode"] ?? "";

    public string? InstalledVersion() => Blank(settings["Version"]);

    public string? HostServer() => Blank(settings["HostServer"]);

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
