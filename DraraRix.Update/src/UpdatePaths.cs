using System;
using System.IO;

namespace DraraRix.Update;

/// <summary>
/// Everything the updater reads or writes lives under one root so that an
/// admin can inspect, back up, or wipe state with a single path.
///
/// Per-machine (‹programdata›\DraraRix\updates) — all users share one DraraRix
/// installation, so "the newest" version is a property of the machine, not of
/// whichever user happened to be logged on.
/// </summary>
public sealed record UpdatePaths(string Root)
{
    /// <summary>
    /// The single directory every user and the elevated updater share.
    /// </summary>
    public static UpdatePaths ForMachine() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DraraRix", "updates"));

    /// <summary>
    /// Published by elevated code only; read (never written) by the unprivileged
    /// tray app.
    /// </summary>
    public string SharedCurrent => Path.Combine(Shared, "current.json");

    /// <summary>
    /// Lives directly under Root, not under Shared, so the unprivileged tray app's read-only view
    /// of Shared never includes the updater's own state.
    /// </summary>
    public string StateFile => Path.Combine(Root, "state.json");
    public string ConfigFile => Path.Combine(Root, "config.json");
    /// <summary>
    /// Sits in the same per-machine root as the state file, so wiping Root discards the key along
    /// with every other piece of updater state.
    /// </summary>
    public string AgentKeyFile => Path.Combine(Root, "agent.key");
    /// <summary>
    /// One subfolder per in-progress download, not one shared file, so that
    /// concurrent downloads never write into each other's bytes.
    /// </summary>
    public string Downloads => Path.Combine(Root, "downloads");
    /// <summary>
    /// Staged, logs and rollback are sibling folders of downloads; clearing one of them never
    /// touches the bytes another phase depends on.
    /// </summary>
    public string Staged => Path.Combine(Root, "staged");
    public string Logs => Path.Combine(Root, "logs");
    /// <summary>
    /// Kept apart from Staged so that cleaning staged installers cannot delete the backup a
    /// rollback would restore from.
    /// </summary>
    public string Rollback => Path.Combine(Root, "rollback");

    /// <summary>
    /// Holds <c>current.json</c>, the channel pointer one fetch publishes for
    /// every user to read. The named setup and its sidecar live one level down
    /// in a per-version folder — see <see cref="SharedSetup"/>.
    /// </summary>
    public string Shared => Path.Combine(Root, "shared");

    /// <summary>
    /// The installer as signed, in a per-version folder holding its own named
    /// file — see <see cref="Signing.ReleaseStatement.SetupFileName"/>.
    /// </summary>
    public string SharedSetup(string version) =>
        Path.Combine(Shared, version, Signing.ReleaseStatement.SetupFileName(version));

    /// <summary>
    /// The channel's signed release statement, kept next to the setup in the
    /// same per-version folder.
    /// </summary>
    public string SharedRelease(string version) => Path.Combine(Shared, version, "release.sig.json");

    /// <summary>
    /// Elevated code's copy of the splash. The machine-wide location is the point:
    /// the unelevated tray app spawns it, and it must be readable by a different
    /// account than the one that wrote it.
    /// </summary>
    public string Splash => Path.Combine(Root, "splash");
    /// <summary>
    /// Fixed name inside Splash; the tray app launches this exact path, so renaming it here without
    /// renaming the copied file breaks the spawn.
    /// </summary>
    public string SplashExe => Path.Combine(Splash, "DraraRixUpdating.exe");
}
