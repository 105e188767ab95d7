using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client.Discovery;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Pre-login picker: a host a LAN scan turned up, presented with its
/// school and campus so a staff member on a school machine picks the right
/// one without typing any URL.
/// </summary>
public sealed partial class FoundHostItem : ObservableObject
{
    public FoundHostItem(DiscoveredHost host) => Host = host;

    public DiscoveredHost Host { get; }

    /// <summary>"School · Campus" when both are known — the row headline.</summary>
    public string Title => Host.Campus is not null && Host.School is not null
        ? $"{Host.School} · {Host.Campus}"
        : Host.Title;

    /// <summary>Host name, address, and version line.</summary>
    public string Detail
    {
        get
        {
            var hostPart = Host.Port == 8100 ? Host.Address : $"{Host.Address}:{Host.Port}";
            // A missing host name or version is dropped rather than leaving an empty "·" segment.
            return string.Join("  ·  ",
                new[] { Host.HostName, hostPart, Host.Version is null ? null : "DraraRix " + Host.Version }
                .Where(s => s is not null));
        }
    }

    /// <summary>True when the host reports that it still needs setup.</summary>
    public bool NoSchool => Host.NeedsSetup;

    /// <summary>
    /// Selection lives on the item so the picker can bind each row's highlight directly.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
