/*
 * Shows the sync state between this computer and the cloud, using a single SyncPage fetched
 * through the API. Every load or command that returns a page assigns it to Data. OnDataChanged
 * then rebuilds the Failed, Pending and Conflicts collections and raises change notifications for
 * the computed properties, all of which read from Data. API failures are caught as ApiException
 * and shown through Error, success messages go to Status, and a manual sync also fills RunLines
 * with what that cycle did.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Sync status over the API.</summary>
public sealed partial class SyncStatusViewModel : ObservableObject, IPage
{
    /// <summary>
    /// The only route to the server; every command and load goes through it and gets back a fresh
    /// SyncPage.
    /// </summary>
    private readonly DraraRixApi api;

    public SyncStatusViewModel(DraraRixApi api)
    {
        this.api = api;
    }

    public string Key => "sync";

    public string Title => "Sync status";

    public string Subtitle => "Campus → DraraRix cloud. The campus is authoritative; work never waits for the internet.";

    public ObservableCollection<string> RunLines { get; } = new();

    public ObservableCollection<SyncFailedItem> Failed { get; } = new();

    public ObservableCollection<SyncPendingRow> Pending { get; } = new();

    [ObservableProperty]
    private SyncPage? data;

    [ObservableProperty]
    private string? error;

    [ObservableProperty]
    private string? status;

    [ObservableProperty]
    private string cloudUrl = "";

    [ObservableProperty]
    private string syncKey = "";

    [ObservableProperty]
    private bool busy;

    [ObservableProperty]
    private bool confirmDisconnect;

    [ObservableProperty]
    private bool copied;

    /// <summary>
    /// Null until the first page arrives, so every property built on it falls back to a placeholder
    /// such as "—", "Never" or an empty string.
    /// </summary>
    private SyncSummary? S => Data?.Status;

    public bool IsCampus => Data?.Edition == "campus";

    public bool Linked => IsCampus && Data?.Link != null;

    public bool NotLinked => IsCampus && Data?.Link == null;

    public CloudLink? Link => Data?.Link;

    public bool LinkOk => Link?.LastCheckOk == true;

    public string LinkIcon => LinkOk ? "cloud-check" : "cloud-warning";

    public string LinkTitle => Link == null
        ? ""
        : L.T("Connected to :host", ("host", Regex.Replace(Link.CloudUrl, "^https?://", "")));

    /// <summary>
    /// The " · last contact" part is added only when LastCheckAt is set; the closing period is
    /// always appended.
    /// </summary>
    public string LinkLine => Link == null
        ? ""
        : L.T("This computer (:host) sends changes and relays SMS & WhatsApp every minute",
              ("host", Link.HostId))
          + (Link.LastCheckAt is { } when ? " · " + L.T("last contact :when", ("when", when)) : "") + ".";

    /// <summary>
    /// True only when a link exists whose SeededAt is still null; with no link this is false.
    /// </summary>
    public bool Seeding => Link is { SeededAt: null };

    /// <summary>
    /// Set only when the last check failed and carried an error string; Said prefers the structured
    /// LastErrorText when present.
    /// </summary>
    public string? LinkError => Link is { LastCheckOk: false, LastError: { } linkError } ? Said(linkError, Link.LastErrorText) : null;

    public string? Registration => Data?.Registration;

    /// <summary>
    /// Puts a word joiner after each hyphen so the displayed code does not wrap there; copying uses
    /// the unaltered Registration.
    /// </summary>
    public string? RegistrationDisplay => Registration?.Replace("-", "-\u2060", StringComparison.Ordinal);

    /// <summary>
    /// A null summary or an unrecognised state falls through to "ink", just as StateText falls
    /// through to "Not synced yet".
    /// </summary>
    public string Tone => S?.State switch
    {
        "up_to_date" => "teal",
        "pending" => "brand",
        "retrying" => "amber",
        _ => "ink"
    };

    public string StateText => L.Instance.Get(S?.State switch
    {
        "up_to_date" => "Up to date",
        "pending" => "Sending changes",
        "retrying" => "Internet unavailable — retrying",
        _ => "Not synced yet"
    });

    public string Advice => S == null ? "" : L.Instance.Get(S.Advice);

    public string LastSuccess => S?.LastSuccessAt ?? L.Instance.Get("Never");

    /// <summary>
    /// A null summary counts as zero; grouping is invariant, so 12345 becomes "12,345" whatever the
    /// UI culture.
    /// </summary>
    public string Waiting => (S?.Pending ?? 0).ToString("#,0", CultureInfo.InvariantCulture);

    public string Oldest => S?.OldestPendingAt ?? "—";

    public string NextRetry
    {
        get
        {
            var next = S?.NextAttemptAt;
            // With no scheduled attempt but work still pending, a run is promised within a minute;
            // a null Pending makes the comparison false, so the result is "—".
            if (next == null && S?.Pending > 0)
            {
                next = L.Instance.Get("Within a minute");
            }

            return next ?? "—";
        }
    }

    public string? LastError =>
        S?.LastError is not { } message ? null : Said(message, Data?.LastErrorText);

    /// <summary>
    /// False before the first load, so the "nothing failed" state does not show before any data
    /// exists.
    /// </summary>
    public bool NothingFailed => Data is not null && Failed.Count == 0;

    public string EditionText => Data is not null ? L.Instance.Get(Data.Edition == "campus" ? "Campus host" : "Cloud") : "";

    public ObservableCollection<SyncConflictItem> Conflicts { get; } = new();

    public bool HasConflicts => Conflicts.Count > 0;

    public string PulledLine =>
        Data?.PulledAt is { } when
            ? L.T("Changes from DraraRix online last came down :time", ("time", when))
            : "";

    /// <summary>
    /// A null item does nothing; otherwise the returned page replaces Data, which rebuilds the
    /// conflict list.
    /// </summary>
    [RelayCommand]
    private Task KeepCloudAsync(SyncConflictItem? item) =>
        item == null ? Task.CompletedTask : ResolveAsync(() => api.KeepCloudCopyAsync(item.C.Id));

    [RelayCommand]
    private Task UseLocalAsync(SyncConflictItem? item) =>
        item == null ? Task.CompletedTask : ResolveAsync(() => api.UseLocalCopyAsync(item.C.Id));

    /// <summary>
    /// Returns at once while Busy, so a second click cannot start an overlapping resolution or
    /// another busy command.
    /// </summary>
    private async Task ResolveAsync(Func<Task<SyncPage>> call)
    {
        if (Busy)
        {
            return;
        }
        Busy = true;
        Error = null;
        try
        {
            Data = await call();
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Does not set Busy, and on failure leaves the previous Data in place alongside the error.
    /// </summary>
    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            Data = await api.SyncPageAsync();
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            // Both inputs are trimmed; the sync key is cleared only after success, so a failed
            // attempt keeps it for a retry.
            var ack = await api.ConnectCloudAsync(CloudUrl.Trim(), SyncKey.Trim());
            SyncKey = "";
            Data = ack.Page;
            Status = L.Error(ack.Message, ack.Template, ack.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void AskDisconnect() => ConfirmDisconnect = true;

    [RelayCommand]
    private void KeepConnected() => ConfirmDisconnect = false;

    /// <summary>
    /// Closes the confirmation before calling, so it stays closed even if the call fails; Busy is
    /// not used here.
    /// </summary>
    [RelayCommand]
    private async Task DisconnectAsync()
    {
        Error = null;
        Status = null;
        ConfirmDisconnect = false;
        try
        {
            var ack = await api.DisconnectCloudAsync();
            Data = ack.Page;
            Status = L.Error(ack.Message, ack.Template, ack.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    [RelayCommand]
    public async Task SyncNowAsync()
    {
        Error = null;
        Status = null;
        Busy = true;
        // Cleared before the call, so a run that throws leaves the log empty rather than showing
        // the previous cycle.
        RunLines.Clear();
        try
        {
            var ack = await api.SyncNowAsync();
            Data = ack.Page;
            Status = L.Error(ack.Message, ack.Template, ack.Args);
            Describe(ack.Result);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    // Transport message: the structured text when given, otherwise the plain english `message`.
    private static string Said(string message, OpsMessage? text) =>
        text != null ? L.Error(text.Message, text.Template, text.Args) : L.Error(message, null, null);

    // What one cycle actually did, as sentences for the run log.
    private void Describe(SyncRunResult r)
    {
        // Lines prepared by the server take priority and replace the description built from the
        // separate parts below.
        if (r.Lines is { } lines)
        {
            foreach (var t in lines)
            {
                RunLines.Add(L.Error(t.Message, t.Template, t.Args));
            }

            return;
        }

        // A transport error is logged here only when there is no push result, because a push
        // result reports its own error.
        if (r.Sync == null && r.Error is { Length: > 0 } transport)
        {
            RunLines.Add(transport);
        }

        if (r.Seeded is { ValueKind: JsonValueKind.Object } table)
        {
            // Adds the integer "added" value of each table object, e.g.
            // {"a":{"added":3},"b":{"added":4},"c":5} gives 7; entries that are not objects, or
            // that lack an integer "added", count as 0.
            var added = table.EnumerateObject().Sum(
                t => t.Value.ValueKind == JsonValueKind.Object &&
                     t.Value.TryGetProperty("added", out var a) && a.TryGetInt32(out var n)
                    ? n
                    : 0);
            RunLines.Add(L.T("Whole school uploaded: :n records",
                ("n", added.ToString("#,0", CultureInfo.InvariantCulture))));
        }

        if (r.Sync is { } push)
        {
            // When the push has an error it replaces the counts line instead of appearing beside
            // it.
            RunLines.Add(push.Error is { Length: > 0 } error
                ? error
                : L.T(":n changes sent in :batches batches",
                    ("n", push.Sent.ToString("#,0", CultureInfo.InvariantCulture)),
                    ("batches", push.Batches)));
        }

        if (r.Relay is { } relay)
        {
            RunLines.Add(relay.Error is { Length: > 0 } error
                ? error
                : L.T(":n messages relayed, :updated delivery updates",
                    ("n", relay.Relayed), ("updated", relay.Updated)));
        }

        // The exchange step is logged only when it reports an error.
        if (r.Exchange is { Error: { Length: > 0 } exchangeError })
        {
            RunLines.Add(exchangeError);
        }
    }

    [RelayCommand]
    private void CopyRegistration()
    {
        if (Registration == null)
        {
            return;
        }

        try
        {
            Clipboard.SetText(Registration);
            // Set only after a successful copy and never reset here.
            Copied = true;
        }
        catch (ExternalException)
        {
            // The clipboard is held by another process; nothing to be copied.
        }
    }

    /// <summary>
    /// What Data has to rebuild the moment it lands: the api-sync conflicts and every
    /// displayed breakdown (RunLines aside — last cycle's call overwrites that itself).
    /// </summary>
    partial void OnDataChanged(SyncPage? value)
    {
        Failed.Clear();
        Pending.Clear();
        Conflicts.Clear();
        foreach (var c in value?.Conflicts ?? Array.Empty<SyncConflict>())
        {
            Conflicts.Add(new SyncConflictItem(c));
        }

        // Raised before the null check so these update when Data is cleared as well as when it is
        // set.
        OnPropertyChanged(nameof(HasConflicts));
        OnPropertyChanged(nameof(PulledLine));

        if (value is not null)
        {
            foreach (var e in value.Status.Failed)
            {
                Failed.Add(new SyncFailedItem(e));
            }

            // Largest backlog first; ties keep the dictionary's enumeration order.
            foreach (var (type, count) in value.Status.PendingByType.OrderByDescending(p => p.Value))
            {
                Pending.Add(new SyncPendingRow(type, count));
            }

            // Only fills an empty field, so a URL the user has already typed is never overwritten
            // by a reload.
            if (string.IsNullOrEmpty(CloudUrl))
            {
                CloudUrl = value.CloudDefault;
            }
        }

        // These strings must match the property names exactly; a new computed property that reads
        // Data must be added here, or the UI will not refresh it.
        foreach (var name in new[]
        {
            "IsCampus", "Linked", "NotLinked", "Link", "LinkOk", "LinkIcon", "LinkTitle", "LinkLine",
            "Seeding", "LinkError", "Registration", "RegistrationDisplay", "Tone", "StateText", "Advice",
            "LastSuccess", "Waiting", "Oldest", "NextRetry", "LastError", "NothingFailed", "EditionText"
        })
        {
            OnPropertyChanged(name);
        }
    }
}
