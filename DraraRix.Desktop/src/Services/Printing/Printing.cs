using System.Collections.Concurrent;
using System.Windows.Controls;

namespace DraraRix.Desktop.Services.Printing;

/// <summary>
/// The print choices for a job. Each choice is a short code, not a framework
/// type.
/// </summary>
public sealed record GroupPrintSettings
{
    /// <summary>The most copies one job prints.</summary>
    public const int MaxCopies = 9;

    /// <summary>The queue's full name or short name; <c>null</c> for the default printer.</summary>
    public string? Printer { get; init; }

    /// <summary>A paper code.</summary>
    public string Paper { get; init; } = "auto";

    /// <summary>One of the keys on <see cref="Orientations"/>.</summary>
    public string Orientation { get; init; } = Orientations.Auto;

    /// <summary>
    /// Values outside 1 to MaxCopies are allowed here; both services clamp them at print time.
    /// </summary>
    public int Copies { get; init; } = 1;

    /// <summary>Open Windows' own print dialog rather than printing straight to the device.</summary>
    public bool ShowDialog { get; init; }

    /// <summary>Scale a page that does not fit the paper instead of cutting it off.</summary>
    public bool FitToPage { get; init; }

    /// <summary>Ask the printer to cut between copies.</summary>
    public bool CutBetweenCopies { get; init; } = true;
}

/// <summary>Orientation keys and their labels.</summary>
public static class Orientations
{
    /// <summary>
    /// These keys are stored in settings, so changing a value breaks saved choices; Label shows any
    /// unknown key as automatic.
    /// </summary>
    public const string Auto = "auto";
    public const string Portrait = "portrait";
    public const string Landscape = "landscape";

    public static string Label(string key) => key switch
    {
        Portrait => "Portrait",
        Landscape => "Landscape",
        _ => "Automatic (from the document)",
    };
}
