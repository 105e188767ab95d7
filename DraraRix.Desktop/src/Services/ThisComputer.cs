using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using DraraRix.Client;

namespace DraraRix.Desktop.Services;

/// <summary>
/// This computer as the campus server and the licence see it: a fingerprint kept from the install
/// (a random id saved once beside the settings), a hardware hash, its name and the app version.
/// Both hashes are 64 hex digits, the only form the server and the update service accept.
/// </summary>
public static class ThisComputer
{
    /// <summary>The card made by the last <see cref="Describe"/>; null until one succeeds.</summary>
    public static DeviceInfo? Current { get; private set; }

    /// <summary>The install id behind the fingerprint; null until <see cref="Describe"/> has run.</summary>
    public static string? InstallIdInUse { get; private set; }

    public static DeviceInfo Describe(string settingsDir, string appVersion)
    {
        var file = Path.Combine(settingsDir, "install-id");
        var id = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        if (!Guid.TryParse(id, out _))
        {
            id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(settingsDir);
            File.WriteAllText(file, id);
        }
        var mac = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetPhysicalAddress().ToString())
            .Where(a => a.Length > 0)
            .OrderBy(a => a, StringComparer.Ordinal)
            .FirstOrDefault() ?? "";
        var hardware = $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.Version}|{mac}";
        InstallIdInUse = id;
        return Current = new DeviceInfo(Hash(id), Hash(hardware), Environment.MachineName, appVersion);
    }

    private static string Hash(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
