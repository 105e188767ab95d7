using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Update.Pipe;

/// <summary>The pipe's name, its limits and the names of its operations.</summary>
public static class UpdatePipeProtocol
{
    public const string PipeName = "DraraRix.Update";
    /// <summary>
    /// One mebibyte, 1,048,576 bytes, the limit on the body alone; the four byte header is not
    /// counted.
    /// </summary>
    public const int MaxMessageBytes = 1024 * 1024;
    public const int Version = 1;

    public const string Hello = "hello";
    public const string Status = "status";
    public const string CheckNow = "check-now";
    public const string InstallNow = "install-now";
    public const string AppFailed = "app-failed";
    public const string SeenUpdate = "seen-update";

    /// <summary>
    /// Only status passes the client check in Allowed; any new operation needs the DraraRix image
    /// unless added here.
    /// </summary>
    public static bool IsReadOnly(string op) => op == Status;
}

/// <summary>
/// Only DraraRix may drive DraraRix.Update: the desktop app in the install
/// directory, or the splash executable.
/// </summary>
public static class PipeClientRules
{
    public static bool IsDraraRix(string? imagePath, string installDirectory, string splashExe)
    {
        // An empty splash path is not rejected here; GetFullPath throws on it and that falls into
        // the false return below.
        if (string.IsNullOrWhiteSpace(imagePath) || string.IsNullOrWhiteSpace(installDirectory))
        {
            return false;
        }

        string image, install, splash;
        try
        {
            image = Path.GetFullPath(imagePath);
            // The trailing separator is trimmed so that C:\App\ and C:\App build the same expected
            // path.
            install = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
            splash = Path.GetFullPath(splashExe);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // Only the desktop executable directly under install\desktop matches; other executables in
        // the install directory are refused.
        return Same(image, Path.Combine(install, "desktop", "DraraRix.exe"))
            || Same(image, splash);
    }

    /// <summary>Read-only requests are allowed from any client.</summary>
    public static bool Allowed(string op, string? imagePath, string installDirectory, string splashExe)
        => UpdatePipeProtocol.IsReadOnly(op) || IsDraraRix(imagePath, installDirectory, splashExe);

    /// <summary>
    /// Ordinal ignoring case, matching how Windows paths usually compare.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The wire format for the pipe: a four byte little-endian length followed by
/// one UTF-8 JSON object, at most <see cref="UpdatePipeProtocol.MaxMessageBytes" /> long.
/// </summary>
public static class PipeFraming
{
    /// <summary>Throws when the message is too large.</summary>
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message, UpdateJson.Options);
        // Checked before anything is written, so an oversized message leaves the stream untouched.
        if (body.Length > UpdatePipeProtocol.MaxMessageBytes)
        {
            throw new InvalidDataException("The message is too large.");
        }

        byte[] header = new byte[4];
        // A body of 300 bytes gives the header 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Null only when the peer closed before sending anything.</summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[4];
        if (!await ReadExactlyAsync(stream, header, ct).ConfigureAwait(false))
        {
            return default;
        }

        // A negative or zero length from a bad header is rejected before any allocation, capping
        // the buffer at MaxMessageBytes.
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > UpdatePipeProtocol.MaxMessageBytes)
        {
            throw new InvalidDataException("The message length is out of range.");
        }

        byte[] body = new byte[length];
        if (!await ReadExactlyAsync(stream, body, ct).ConfigureAwait(false))
        {
            throw new InvalidDataException("The message ended early.");
        }

        // Deserializing a JSON null body returns default too, so null is not only a clean close.
        return JsonSerializer.Deserialize<T>(body, UpdateJson.Options);
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int count = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (count == 0)
            {
                // Some bytes then a close is a torn frame, not an empty one.
                if (read != 0)
                {
                    throw new InvalidDataException("The message ended early.");
                }

                // A close at a frame boundary reports false, which ReadAsync returns as default.
                return false;
            }

            read += count;
        }

        return true;
    }
}
