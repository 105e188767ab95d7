namespace DraraRix.Desktop.ViewModels;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DraraRix.Client;
using DraraRix.Desktop.Support;

/// <summary>Biometric-machine registration and the punch feed — fingerprint / face machines push punches
/// here; the first is the check-in, the last the check-out.</summary>
public sealed partial class BiometricSettingsViewModel(DraraRixApi api, Lazy<ShellViewModel> shell)
    : ObservableObject, IPage
{
    public string Key => "biometric";

    public string Title => "Biometric machines";

    public string Subtitle => "Fingerprint / face machines send punches here; the first is the check-in, the last the check-out";

    public BiometricViewModel Biometric { get; } = new(api);

    public IReadOnlyList<PageAction> Actions =>
    [
        new("Staff attendance", "clock-user", new AsyncRelayCommand(() => shell.Value.OpenAsync("staff-attendance")), false),
    ];

    public Task LoadAsync() => Biometric.LoadAsync();
}

/// <summary>One registered biometric machine, bound by the Biometric card's device list.</summary>
public sealed class BiometricDeviceRow(BiometricDevice d)
{
    public BiometricDevice Device => d;

    public string Name => d.Name;

    public bool Online => d.Online;

    public string? Serial => d.SerialNo;

    /// <summary>" · online · 3 punches today" / " · last seen 27 Jul, 6:41 PM · 3 punches today" / " · never connected · 0 punches today".</summary>
    public string Meta
    {
        get
        {
            // Online wins over the last-seen time; a machine with no last-seen time at all counts
            // as never connected, whatever its online flag.
            var seen = d.LastSeenAt is { } at
                ? (d.Online
                    ? L.Instance.Get("online")
                    : L.T("last seen :when", ("when", AttendanceFormat.InKarachi(at).ToString("d MMM, h:mm tt", System.Globalization.CultureInfo.InvariantCulture))))
                : L.Instance.Get("never connected");
            return $" · {seen} · " + L.T(":n punches today", ("n", d.Today));
        }
    }

    public string ToggleText => L.Instance.Get(d.Enabled ? "Ignore" : "Switch on");
}

/// <summary>One recent punch, bound by the Biometric card's feed list.</summary>
public sealed class BiometricPunchRow(BiometricPunch p)
{
    /// <summary>The punch time as "Sat 19 Jul, 7:30 PM", or the server's text when it doesn't parse.</summary>
    public string Time => DateTime.TryParse(p.PunchedAt, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var parsed)
        ? parsed.ToString("ddd d MMM, h:mm tt", System.Globalization.CultureInfo.InvariantCulture)
        : p.PunchedAt;

    /// <summary>The biometric ID the machine sent.</summary>
    public string Pin => p.Pin;

    public string Name => p.FullName ?? "—";

    /// <summary>
    /// A punch with no device is shown as coming from a file.
    /// </summary>
    public string From => p.Device ?? L.Instance.Get("File");

    public string Result => p.Result;

    /// <summary>The result in words the party reads.</summary>
    public string ResultText => L.Instance.Get(p.Result switch
    {
        "applied" => "Counted",
        "unknown_pin" => "ID not on staff",
        "office_mark" => "Office mark kept",
        "locked" => "Payroll closed",
        "off_day" => "Holiday",
        _ => p.Result,
    });
}
