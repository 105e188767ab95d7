using System.IO;

namespace DraraRix.Desktop.Support;

/// <summary>
/// The desktop's own log: one line per event in %LOCALAPPDATA%\DraraRix\logs\desktop.log. Logging
/// never throws; a log that cannot be written is skipped.
/// </summary>
public static class Logger
{
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraraRix", "logs");

    private static readonly Lock Gate = new();

    public static void Info(string what, string text) => Write("info", what, text);

    public static void Error(string what, Exception error) => Write("error", what, error.ToString());

    private static void Write(string level, string what, string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "desktop.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {level} {what}: {text}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
