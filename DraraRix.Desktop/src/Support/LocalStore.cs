using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraraRix.Desktop.Services.Printing;

namespace DraraRix.Desktop.Support;

/// <summary>
/// What this desk keeps on its own disk: the settings (server address, last user, the old single
/// printer, the window's place), the signed-in session, and the printer setup. One JSON file each,
/// in %LOCALAPPDATA%\DraraRix unless another folder is given; a missing or unreadable file reads as
/// empty.
/// </summary>
public sealed class LocalStore
{
    /// <summary>The saved settings; every field may be absent.</summary>
    public sealed record Settings
    {
        [JsonPropertyName("server")] public string? Server { get; init; }
        [JsonPropertyName("last_user")] public string? LastUser { get; init; }
        [JsonPropertyName("printer")] public string? Printer { get; init; }
        /// <summary>The main window's last place: left, top, width, height, maximised.</summary>
        [JsonPropertyName("window")] public double[]? Window { get; init; }
    }

    /// <summary>A session token and the server address it was issued by.</summary>
    public sealed record Session(
        [property: JsonPropertyName("server")] string Server,
        [property: JsonPropertyName("token")] string Token);

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _folder;
    private readonly string _machineFolder;

    /// <param name="folder">The user's folder; null for %LOCALAPPDATA%\DraraRix.</param>
    /// <param name="machineFolder">Where the printer setup is kept; null for the same folder.</param>
    public LocalStore(string? folder = null, string? machineFolder = null)
    {
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraraRix");
        _machineFolder = machineFolder ?? _folder;
    }

    public Settings LoadSettings() => Read<Settings>(Path.Combine(_folder, "settings.json")) ?? new Settings();
    public void SaveSettings(Settings settings) => Write(Path.Combine(_folder, "settings.json"), settings);

    public Session? LoadSession() => Read<Session>(Path.Combine(_folder, "session.json"));
    public void SaveSession(Session session) => Write(Path.Combine(_folder, "session.json"), session);
    public void ClearSession() => File.Delete(Path.Combine(_folder, "session.json"));

    public PrinterSetup LoadPrinters() => Read<PrinterSetup>(Path.Combine(_machineFolder, "printers.json")) ?? PrinterSetup.Empty;
    public void SavePrinters(PrinterSetup setup) => Write(Path.Combine(_machineFolder, "printers.json"), setup);

    private static T? Read<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : null; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Written to a temporary file first, so a crash mid-write never leaves half a file.</summary>
    private static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        File.Move(temp, path, overwrite: true);
    }
}
