/*
 * Backs the licence page: it loads this computer's licence status from the API and turns that
 * status into display strings, flags and colours for the page. Activation, offline import,
 * check-in and pairing are commands that run through RunAsync. RunAsync ignores a call while Busy,
 * clears Error and Notice, and turns an ApiException into Error text. Setting Status raises change
 * notifications for every property derived from it and hands each new status object to the shell.
 * The first LoadAsync also subscribes to the language object, so all text is translated again when
 * the language changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>This computer's licence: what it is, what works, and how to activate (spec §33).</summary>
public sealed partial class LicenceViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Lazy, so the shell is only resolved when CanManage or OnStatusChanged first reads Value.
    /// </summary>
    private readonly DraraRixApi api;
    private readonly Lazy<ShellViewModel> shell;

    public LicenceViewModel(DraraRixApi api, Lazy<ShellViewModel> shell)
    {
        this.api = api;
        this.shell = shell;
        // Both start empty rather than null, because ActivateAsync calls Code.Trim().
        code = "";
        offlineCode = "";
    }

    public string Key => "licence";
    public string Title => "Licence";

    public string Subtitle => "This computer’s DraraRix licence — records stay viewable and fees collectable in every state";

    public bool CanManage => shell.Value.Permissions.Contains("settings.manage");
    public bool IsHost => Status?.IsHost == true;

    /// <summary>Where the computer is activated: the host while it still needs attention.</summary>
    public bool ShowActivate => CanManage && IsHost && Status is { } s && (!s.Activated || !s.CanWrite);
    /// <summary>
    /// Counters are shown only to a managing user on the host, and only once the licence is
    /// activated.
    /// </summary>
    public bool ShowCounters => CanManage && IsHost && Status is { Activated: true };

    /// <summary>Staff and non-host computers only need to see the state; activation and
    /// updates remain on the host, as the server requires (spec §33.2).</summary>
    public bool OnlyOwner => Status is not null && (!CanManage || !IsHost);

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _notice;

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    private LicenceStatus? _status;

    [ObservableProperty]
    private string code;

    [ObservableProperty]
    private string offlineCode;

    [ObservableProperty]
    private bool showOffline;

    [ObservableProperty]
    private LicenceRequest? request;

    [ObservableProperty]
    private ImageSource? qr;

    // ---- Computer pairing (§33.3) ----

    [ObservableProperty]
    private PairingCode? pairing;

    [ObservableProperty]
    private bool copied;

    /// <summary>
    /// Known state codes map to English text, which is then translated. An unknown code passes
    /// through as-is, and a missing status yields an empty string.
    /// </summary>
    public string StateText => L.Instance.Get(Status?.State switch
    {
        "not_activated" => "Not activated",
        "awaiting_approval" => "Awaiting approval",
        "declined" => "Not approved",
        "suspended" => "Suspended",
        "trialing" => "Free trial",
        "active" => "Active",
        "grace" => "Grace period",
        "restricted" => "Restricted",
        "wrong_device" => "Licence for another computer",
        "offline_expired" => "Check-in needed",
        "revoked" => "Removed from the licence",
        "tampered" => "Program files changed",
        _ => Status?.State ?? "",
    });

    /// <summary>Where the account card takes its line colour ("red is not administrative").</summary>
    public string Tone => Status switch
    {
        { CanWrite: false } => "red",
        { State: "grace" } => "amber",
        null => "muted",
        _ => "teal",
    };

    /// <summary>
    /// Empty without a status. When writing is blocked, the server's message is translated using
    /// its template and arguments. Otherwise a fixed reassurance is shown.
    /// </summary>
    public string Headline => Status is not { } s ? ""
        : !s.CanWrite ? L.Error(s.Message ?? "", s.Template, s.Args)
        : L.Instance.Get("Records can be added and changed on this computer. Fee collection, printing and backups work in every state.");

    public string School => Status?.School ?? "—";

    /// <summary>
    /// The plan is title-cased with the invariant culture before lookup, so "basic" becomes
    /// "Basic".
    /// </summary>
    public string Plan => Status?.Plan is { } p ? L.Instance.Get(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(p)) : "—";

    public string DaysLeft => Status?.DaysLeft is { } d ? d.ToString(CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// The label is translated first and then upper-cased in the current UI culture.
    /// </summary>
    public string DaysLeftLabel => L.Instance.Get(Status?.State switch
    {
        "trialing" => "Trial days left",
        "grace" => "Grace days left",
        _ => "Days left",
    }).ToUpper(L.Instance.Culture);

    public string LastCheckIn => Status?.LastCheckInAt is { } when ? When(when) : L.Instance.Get("Never");

    /// <summary>The count in use, or "2 of 3" once the active-record ceiling (spec §5.3) is approached.</summary>
    public string Seats => Status?.Seats is not { } seats ? "—"
        : seats.Limit is not { } limit ? seats.Used.ToString(CultureInfo.InvariantCulture)
        : L.T(":used of :limit", ("used", seats.Used), ("limit", limit));

    public string ValidUntil => Status?.OfflineValidUntil is { } d ? Date(d) : "—";

    /// <summary>The offline lease and when it renews (spec §3.4: a lease is not a lifetime).</summary>
    public string OfflineLine => Status switch
    {
        // A code is not a lease: it has no expiry until the device has checked in.
        { OfflineCode: true } space => L.Instance.Get("Activated without internet. The first check-in online completes the activation."),
        { OfflineDaysLeft: { } d, Activated: true } => L.T("Runs without internet for :days more days; it renews itself at every check-in.", ("days", d)),
        _ => "",
    };

    /// <summary>
    /// Shown only for the exact notice code "trial_used_on_pc". Any other notice produces no text.
    /// </summary>
    public string? NoticeText => Status?.Notice is "trial_used_on_pc"
        ? L.Instance.Get("This computer already ran another school’s free trial, so this school’s trial ended. Choose a plan, or ask Fenrelia if the computer is new to you.")
        : null;

    public string? CheckProblem => Status is { LastCheckInOk: false, LastError: { } e } ? e : null;

    public string? ClockWarning => Status?.Clock is { Behind: true }
        ? L.Instance.Get("This computer’s clock is more than a day behind. Set the correct date and time; licence dates are judged by the latest time seen.")
        : null;

    /// <summary>
    /// A request fetched for the offline panel takes priority over the code carried in the status.
    /// The result is empty if neither has one.
    /// </summary>
    public string RequestCodeText => Request?.RequestCode ?? Status?.RequestCode ?? "";

    /// <summary>
    /// Falls back to the local machine name when no status is loaded or the server sent no device
    /// name.
    /// </summary>
    public string DeviceName => Status?.DeviceName ?? Environment.MachineName;

    private bool listening;

    public async Task LoadAsync()
    {
        // LoadAsync can run many times, so this flag keeps the language handler from being
        // attached more than once.
        if (!listening)
        {
            listening = true;
            // Re-running both change handlers re-raises every derived text property after a
            // language switch. The handler does not pass the status to the shell again, because it
            // is the same object.
            L.Instance.PropertyChanged += (_, _) =>
            {
                OnStatusChanged(Status);
                OnPairingChanged(Pairing);
            };
        }

        try
        {
            // Error is cleared only on success. A failed load keeps the previous Status on screen.
            Status = await api.LicenceAsync();
            Error = null;
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    private async Task RunAsync(Func<Task> work)
    {
        // A second command issued while one is in flight is dropped, not queued.
        if (Busy)
        {
            return;
        }

        Busy = true;
        Error = null;
        Notice = null;
        try
        {
            await work();
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here. Any other exception propagates to the caller after
            // Busy is reset.
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private Task ActivateAsync() => RunAsync(async () =>
    {
        // The entered code is cleared only after the call succeeds, so a failed attempt keeps it
        // for editing.
        var result = await api.ActivateLicenceAsync(Code.Trim());
        Status = result.Status;
        Code = "";
        // If the server reports "licence.trial_used_on_pc", the notice explains the trial is
        // unavailable. Otherwise it names the school, taken from the result first and then from
        // the status.
        Notice = result.Notice == "licence.trial_used_on_pc"
            ? L.Instance.Get("Activated. This computer already ran another school’s free trial, so the trial is not available on it.")
            : L.T("This computer is activated for :school.", ("school", result.School ?? result.Status.School ?? ""));
    });

    [RelayCommand]
    private Task ToggleOfflineAsync() => RunAsync(async () =>
    {
        // The panel flips before any fetch. If the request fetch fails, the panel stays open, so
        // the next press closes it.
        ShowOffline = !ShowOffline;
        if (ShowOffline && Request is null)
        {
            // The request is fetched once and reused on later toggles.
            Request = await api.LicenceRequestAsync();
        }
    });

    [RelayCommand]
    private void LoadFile()
    {
        // Two filter entries: activation-code and text files, or all files. Only the first label
        // is translated.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = $"{L.Instance.Get("Offline activation code")} (*.eblicence;*.txt)|*.eblicence;*.txt|*.*|*.*",
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The whole file is read and trimmed. Read and permission errors become Error text and
            // leave OfflineCode unchanged.
            OfflineCode = File.ReadAllText(dialog.FileName).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private Task ImportOfflineAsync() => RunAsync(async () =>
    {
        // A hand-typed code is sent without trimming. Only file contents are trimmed.
        var result = await api.ImportOfflineCodeAsync(OfflineCode);
        Status = result.Status;
        OfflineCode = "";
        ShowOffline = false;
        Notice = L.Instance.Get("The offline activation code is loaded. This computer is activated.");
    });

    [RelayCommand]
    private Task CheckNowAsync() => RunAsync(async () =>
    {
        var result = await api.CheckLicenceAsync();
        // Status is updated whatever the outcome, so the page reflects the latest check even when
        // it failed.
        Status = result.Status;
        if (result.Outcome == "ok")
        {
            Notice = L.Instance.Get("Checked in with DraraRix online just now. The licence is up to date.");
        }
        else
        {
            // Outcomes other than "ok" become an error. An unrecognised outcome shows the server's
            // message, or the outcome code if there is none.
            Error = result.Outcome switch
            {
                "unreachable" => L.Instance.Get("DraraRix online could not be reached. This computer keeps working on its licence until it can check in."),
                "not_activated" => L.Instance.Get("This computer is not activated yet."),
                _ => result.Message ?? result.Outcome,
            };
        }
    });

    /// <summary>
    /// Assigning Pairing triggers OnPairingChanged, which refreshes the digits and the expiry line.
    /// </summary>
    [RelayCommand]
    private Task PairAsync() => RunAsync(async () => Pairing = await api.MakePairingCodeAsync());

    [RelayCommand]
    private void CopyRequest()
    {
        try
        {
            Clipboard.SetText(RequestCodeText);
            // Copied is set only after the clipboard accepted the text. A busy clipboard leaves it
            // unchanged.
            Copied = true;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // The clipboard can be held by another process for a moment.
        }
    }

    /// <summary>
    /// A six-character code is split for reading, so "123456" becomes "123 456". Any other length
    /// shows nothing.
    /// </summary>
    public string PairingDigits => Pairing?.Code is { Length: 6 } c ? $"{c[..3]} {c[3..]}" : "";

    /// <summary>
    /// The expiry time uses the invariant culture, unlike the dates, which use the UI culture.
    /// </summary>
    public string PairingUntil => Pairing is { } p ? L.T("Enter it on the counter computer before :time (5 tries).", ("time", Time(p.ExpiresAt))) : "";

    /// <summary>The request as a drawing: each module a square, all in one geometry.</summary>
    public static ImageSource? DrawQr(IReadOnlyList<string> rows)
    {
        // With no rows there is nothing to draw, so the QR image is cleared.
        if (rows.Count == 0)
        {
            return null;
        }

        var modules = new GeometryGroup { FillRule = FillRule.Nonzero };
        // Each row is a string of characters. Only '1' marks a dark module, so any other character
        // is left blank.
        for (var y = 0; y < rows.Count; y++)
        {
            for (var x = 0; x < rows[y].Length; x++)
            {
                if (rows[y][x] == '1')
                {
                    // Each module is a unit square at column x and row y. The squares are 1.02
                    // wide, so neighbouring dark modules overlap slightly and join without gaps.
                    modules.Children.Add(new RectangleGeometry(new Rect(x, y, 1.02, 1.02)));
                }
            }
        }

        // The white background is sized from the first row's length and the row count. It is added
        // first, so the modules paint over it.
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            Brushes.White, null, new RectangleGeometry(new Rect(0, 0, rows[0].Length, rows.Count))));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(10, 26, 45)), null, modules));
        var image = new DrawingImage(group);
        // Freezing makes the image read-only, which lets WPF use it from any thread.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Returns null for text that does not parse, and the formatters then show the raw string
    /// instead.
    /// </summary>
    private static DateTimeOffset? Parse(string iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static string Date(string iso) => AutoDirection.Ltr(Parse(iso)?.ToString("dd MMM yyyy", L.Instance.Culture) ?? iso);

    private static string Time(string iso) => AutoDirection.Ltr(Parse(iso)?.ToString("h:mm tt", CultureInfo.InvariantCulture) ?? iso);

    private static string When(string iso) => AutoDirection.Ltr(Parse(iso)?.ToString("dd MMM yyyy, h:mm tt", L.Instance.Culture) ?? iso);

    partial void OnStatusChanged(LicenceStatus? value)
    {
        // This list must name every property computed from Status. One left out will not refresh
        // when the status changes.
        foreach (var name in new[]
        {
            nameof(IsHost), nameof(ShowActivate), nameof(ShowCounters), nameof(OnlyOwner), nameof(StateText),
            nameof(Tone), nameof(Headline), nameof(School), nameof(Plan), nameof(DaysLeft), nameof(DaysLeftLabel),
            nameof(LastCheckIn), nameof(Seats), nameof(ValidUntil), nameof(OfflineLine), nameof(NoticeText),
            nameof(CheckProblem), nameof(ClockWarning), nameof(RequestCodeText), nameof(DeviceName),
        })
        {
            OnPropertyChanged(name);
        }

        // Every other page reads the same account, so a status already in hand
        // is theirs too (spec §33.1).
        if (value is not null && !ReferenceEquals(value, taken))
        {
            // The status is handed over only when it is a different object from the last one
            // passed. Null statuses are never passed, and language refreshes do not repeat the
            // handover.
            shell.Value.TakeLicence(taken = value);
        }
    }

    /// <summary>
    /// Holds the last status given to the shell, used for the reference check above.
    /// </summary>
    private LicenceStatus? taken;

    partial void OnRequestChanged(LicenceRequest? value)
    {
        OnPropertyChanged(nameof(RequestCodeText));
        // The QR image is rebuilt from the request's rows. A null request clears it.
        Qr = value is null ? null : DrawQr(value.Qr);
    }

    partial void OnPairingChanged(PairingCode? value)
    {
        // Both texts depend only on Pairing, so they are raised together.
        OnPropertyChanged(nameof(PairingDigits));
        OnPropertyChanged(nameof(PairingUntil));
    }
}
