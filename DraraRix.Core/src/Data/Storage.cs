namespace DraraRix.Core.Storage;

/// <summary>Where this machine keeps a campus's files when the server's settings name no folder:
/// the install's data directory.</summary>
public sealed class Campus
{
    public static Campus Current { get; } = new();

    public string PhotosRoot => Licensing.DeviceIdentity.DefaultDataDir;
}
