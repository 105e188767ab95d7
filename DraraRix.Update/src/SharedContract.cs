/*
 * Collects the string constants and enums that update code exchanges: report event names, release
 * source and requester labels, install phase names, and outcomes for downloads, install decisions
 * and rollbacks. The strings are wire values, so changing one changes what is sent or matched
 * elsewhere.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace DraraRix.Update;

/// <summary>Stałe uzgodnione w Architekturze ("Uzgodnione stałe"), dzielone przez testy i produkcję.</summary>
public static class ReportEvents
{
    /// <summary>
    /// Event names as sent in reports; their values are snake_case.
    /// </summary>
    public const string Downloaded = "downloaded";
    public const string Installed = "installed";
    public const string Failed = "failed";
    public const string RolledBack = "rolled_back";
    public const string SignatureFailed = "signature_failed";
}

/// <summary>
/// Labels whose values match the two channel kinds, cloud and host.
/// </summary>
public static class ReleaseSources
{
    public const string Cloud = "cloud";
    public const string Host = "host";
}

public static class InstallRequesters
{
    public const string Admin = "admin";
    public const string App = "app";
}

/// <summary>Etapy instalacji.</summary>
public static class InstallPhases
{
    public const string Preparing = "preparing";
    public const string BackingUp = "backing_up";
    public const string Installing = "installing";
    public const string Starting = "starting";
    public const string RollingBack = "rolling_back";
}

/// <summary>
/// Results a download attempt can end in; Verified is listed first.
/// </summary>
public enum DownloadOutcome
{
    Verified,
    Interrupted,
    DiskFull,
    HashMismatch,
    AddressRefused,
}

public enum InstallDecision
{
    Wait,
    InstallNow,
    AskAppToClose,
}

/// <summary>
/// None is the first member, so it is the default value of this enum.
/// </summary>
public enum RollbackAction
{
    None,
    Wait,
    Keep,
    RollBack,
}
