/*
 * Holds the server's settings with their defaults, and Version defaults to the assembly's build
 * version, which the static constructor computes once.
 */
using System.Reflection;

namespace DraraRix.Server;

public sealed class ServerOptions
{
    static ServerOptions()
    {
        string? version = typeof(ServerOptions).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Falls back to the three-part assembly version, or 0.0.0 when neither version is present.
        version ??= typeof(ServerOptions).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // Drops build metadata after '+', so 1.2.3+abc becomes 1.2.3.
        BuildVersion = version.Split('+')[0];
    }

    public static string BuildVersion { get; }

    public string Edition { get; set; } = "campus";
    public string Version { get; set; } = BuildVersion;
    public string ApiVersion { get; set; } = "1.0.0";
    public string MinClient { get; set; } = "1.0.0";
    public string AppConnection { get; set; } = "";
    public string OwnerConnection { get; set; } = "";
    public string CloudUrl { get; set; } = "https://drararix.example";
    public string StoragePath { get; set; } = "";
    public string DataDir { get; set; } = "";
}
