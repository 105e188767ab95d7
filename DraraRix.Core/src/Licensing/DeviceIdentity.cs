using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DraraRix.Core.Licensing;

/// <summary>
/// This computer as a licence binds it: a 64-hex fingerprint from the machine's own id and its
/// disk, and a hardware hash that also takes the service user. Neither changes between runs on
/// the same machine; copying the data directory to another machine gives another fingerprint.
/// </summary>
public sealed class DeviceIdentity
{
    public string Fingerprint { get; }
    public string Hardware { get; }

    private DeviceIdentity(string fingerprint, string hardware) { Fingerprint = fingerprint; Hardware = hardware; }

    /// <summary>Where an install keeps its local files when the settings name none.</summary>
    public static string DefaultDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), "DraraRix");

    /// <summary>Reads this machine's parts (or takes <paramref name="parts"/>, as tests do) and,
    /// when <paramref name="writeFiles"/>, leaves device.json in the data directory for support.</summary>
    public static DeviceIdentity Load(string dataDir, bool writeFiles, (string Machine, string Disk, string User)? parts)
    {
        var (machine, disk, user) = parts ?? (MachineId(), "", Environment.UserName);
        var d = new DeviceIdentity(Hash("device|" + machine + "|" + disk), Hash("hw|" + machine + "|" + disk + "|" + user));
        if (writeFiles)
        {
            try
            {
                Directory.CreateDirectory(dataDir);
                File.WriteAllText(Path.Combine(dataDir, "device.json"),
                    new JsonObject { ["fingerprint"] = d.Fingerprint, ["hardware"] = d.Hardware }.ToJsonString());
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return d;
    }

    private static string Hash(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>The OS's machine id where it has one (Linux /etc/machine-id), else the machine name.</summary>
    private static string MachineId()
    {
        foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            try { if (File.Exists(f) && File.ReadAllText(f).Trim() is { Length: > 0 } id) return id; }
            catch (IOException) { }
        return Environment.MachineName;
    }
}
