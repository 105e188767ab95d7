/*
 * Coordinates checking, downloading, installing and rolling back releases for one computer, acting
 * as a host that asks the cloud or as a counter that asks its campus host. The service loop
 * alternates TickAsync with WaitForWorkAsync, while desktop pipe requests enter through Handle on
 * another thread and only record wishes, then call Wake so the loop acts at once. All mutable
 * state is the persisted _state record plus a few in-memory fields, all guarded by _gate; every
 * change replaces the record with a with-copy and is written through Save. A tick refreshes the
 * host's agent status, watches the last install, flushes queued reports, checks when due, then
 * downloads and installs the pending release.
 */
using DraraRix.Update.Pipe;
using DraraRix.Update.Roles;
using DraraRix.Update.Signing;

namespace DraraRix.Update;

/// <summary>
/// Everything the updater does, as one state machine driven by explicit calls.
/// It owns no timers of its own: <see cref="TickAsync"/> is called from the
/// service loop, and the desktop's pipe requests call the same methods from a
/// worker thread.
/// </summary>
/// <remarks>
/// Decisions taken from the desktop (hello, request, failure) are applied under
/// a short lock and the answer is built from a snapshot taken under that lock;
/// downloads and installs run outside the lock.
/// </remarks>
public sealed partial class UpdateEngine
{
    public const int SetupExitAppRunning = 7;
    public const int SetupExitCampusFailed = 10;

    /// <summary>
    /// Guards _state and every in-memory field below; each lock block in this file is short and
    /// contains no await, so network and disk work run outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly UpdateEnvironment _env;
    private readonly UpdateStateStore _store;
    private readonly ReleaseDownloader _downloader;
    /// <summary>
    /// Holds at most one permit, so any number of Wake calls between two waits collapse into a
    /// single early return of WaitForWorkAsync.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>
    /// Always replaced as a whole, never changed in place, so a reference read under the lock stays
    /// a consistent snapshot after the lock is left.
    /// </summary>
    private UpdateState _state;
    /// <summary>
    /// The desktop's last hello, kept in memory only; it is null until the desktop reports, and is
    /// lost when the service restarts.
    /// </summary>
    private AppActivity? _app;
    /// <summary>
    /// On a host, the campus server's latest status. TickAsync stores null when it does not answer,
    /// while WaitForServerAsync keeps the previous value instead.
    /// </summary>
    private AgentStatus? _agent;
    /// <summary>
    /// Makes the next CheckDue true regardless of NextCheck; CheckAsync clears it before it starts,
    /// so a request arriving during a check triggers one more check.
    /// </summary>
    private bool _checkWanted;
    /// <summary>
    /// Set by InstallIfDueAsync when the policy wants the desktop to close; Hello passes it on only
    /// while a staged release waits and nothing is installing.
    /// </summary>
    private bool _closeAsked;
    /// <summary>
    /// The policy's reason for not installing yet, shown in the status only while a staged release
    /// waits.
    /// </summary>
    private string? _waitingFor;
    /// <summary>
    /// Acquired when an install is requested and disposed when that request ends: success, failure,
    /// expiry, a recheck that drops the release, or DropPending. The ??= keeps a second request
    /// from acquiring it twice.
    /// </summary>
    private IDisposable? _heldLock;
    /// <summary>
    /// Download backoff kept only in memory, so a service restart retries at once; ApplyOffer
    /// clears it when a different release becomes pending.
    /// </summary>
    private DateTimeOffset? _downloadRetryAfter;

    public UpdateEngine(UpdateEnvironment environment)
    {
        _env = environment;
        _store = new UpdateStateStore(environment.Paths.StateFile);
        _downloader = new ReleaseDownloader(environment.Disk, environment.Clock, environment.Paths, environment.Options, environment.Log);
        // The state file is read only here; afterwards the in-memory record is authoritative and
        // the file is only written.
        _state = _store.Load();
    }

    private UpdateOptions Options => _env.Options;
    private DateTimeOffset Now => _env.Clock.Now;

    /// <summary>This computer's role: host, counter or unassigned.</summary>
    public string Role => PcRoles.FromMode(_env.Installation.Mode);
    private bool IsHost => Role == "host";

    /// <summary>a snapshot of the persisted state (for tests).</summary>
    public UpdateState State
    {
        // Hands out the current record reference; because records are replaced rather than
        // mutated, the caller's copy never changes underneath it.
        get { lock (_gate) return _state; }
    }

    // ----- startup ------------------------------------------------------------

    /// <summary>
    /// If the service was stopped in the middle of an install, work out what
    /// is on disk now and decide whether to keep it or put the old version back.
    /// </summary>
    public async Task RecoverAsync(CancellationToken ct)
    {
        // An attempt still recorded in Installing means setup, or a rollback, was under way when
        // the service stopped; without one there is nothing to recover.
        InstallAttempt? attempt;
        lock (_gate) attempt = _state.Installing;
        if (attempt is null) return;

        string? installed = InstalledVersion();
        // The disk already shows the target version, so setup completed. serverOk is passed as
        // true on a counter and false on a host, which leaves WatchLastInstallAsync to confirm the
        // host's server; no restart, since the service is already running.
        if (installed == attempt.Version)
        {
            _env.Log.Info($"The install of DraraRix {attempt.Version} finished while the service was stopped.");
            Succeeded(attempt, NotesOf(attempt.Version), IsHost == false, restartService: false);
            return;
        }

        _env.Log.Info($"The install of DraraRix {attempt.Version} was interrupted (installed now: {installed ?? "unknown"}).");
        // Going back needs a known previous version, a disk that does not already show it, and a
        // saved copy. Example: an attempt from 2.0 to 2.1 with the disk showing 2.0 has nothing to
        // restore and is counted as a failure instead.
        string? previous = attempt.PreviousVersion;
        if (previous is not null && installed != previous && _env.Rollback.Has(previous))
            await RollbackAsync(attempt.Version, previous, attempt.ReleaseId, "the update was interrupted (the computer or the service stopped during setup)", ct).ConfigureAwait(false);
        else
            Failed(attempt.Version, attempt.ReleaseId, "the update was interrupted (the computer or the service stopped during setup)", log: null);
    }

    /// <summary>
    /// Waits until woken (a pipe request or work to do) or until
    /// <paramref name="max"/> passes. The service calls this after each tick
    /// rather than sleeping a fixed time, so a pipe request is answered right away.
    /// </summary>
    public async Task WaitForWorkAsync(TimeSpan max, CancellationToken ct)
    {
        // A timeout and a Wake both simply return; the semaphore's boolean result is ignored.
        // Cancellation of ct still propagates to the caller.
        try { await _wake.WaitAsync(max, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
    }

    private void Wake()
    {
        try
        {
            // Two threads can both see a count of zero here; the loser's Release throws
            // SemaphoreFullException, which is swallowed so Wake never throws.
            if (_wake.CurrentCount == 0)
                _wake.Release();
        }
        catch (SemaphoreFullException) { }
    }

    // ----- the pipe (called by the desktop, from a worker thread) -------------

    /// <summary>Answers one request from the desktop.</summary>
    public PipeResponse Handle(PipeRequest request) => request.Op switch
    {
        "hello" when request.Hello is not null => Hello(request.Hello),
        "status" => new PipeResponse { Ok = true, Status = Status() },
        "check-now" => CheckNow(),
        "install-now" => RequestInstall(request.By == "admin" ? "admin" : "app"),
        "app-failed" => AppFailed(request.Version ?? "", request.Message ?? ""),
        "seen-update" => SeenUpdate(),
        _ => PipeResponse.Fail("unknown request"),
    };

    /// <summary>
    /// DraraRix started or came back: it reports itself, the server address it
    /// can see, and its device fingerprint. A changed fingerprint or server
    /// makes a counter check again straight away.
    /// </summary>
    public PipeResponse Hello(AppHello hello)
    {
        bool closeAsked;
        lock (_gate)
        {
            // Stamped with the service clock when received; the install policy and the download's
            // busy probe read it later through _app.
            _app = new AppActivity(Now, hello.LastActivityUtc, hello.Busy, hello.AppVersion);

            // A fingerprint counts only if it is exactly 64 hex digits; it is lower-cased so a
            // case change does not look like a new device. A 63-character or non-hex value keeps
            // the stored one.
            string fp = hello.DeviceFingerprint is { Length: 64 } f && f.All(Uri.IsHexDigit)
                ? f.ToLowerInvariant()
                : _state.Fingerprint;
            // Only an absolute http or https address replaces the stored server; anything else
            // keeps the stored value, which may still be null.
            string? server = Uri.TryCreate(hello.Server, UriKind.Absolute, out Uri? uri)
                && uri.Scheme is "http" or "https" ? hello.Server : _state.Server;

            // Only a counter rechecks on a change, because its host lookup uses exactly this
            // server and fingerprint; a host checks the cloud with the agent's licence and
            // fingerprint instead.
            bool changed = fp != _state.Fingerprint || server != _state.Server;
            if (changed && !IsHost) _checkWanted = true;
            if (changed)
            {
                _state = _state with { Fingerprint = fp, Server = server };
                Save();
                Wake();
            }
            // A desktop start triggers a check only when none has run yet or the last is at least
            // StartCheckGap old, so quick restarts of the desktop do not hammer the source.
            if (hello.Started && (_state.LastCheck is not { } last || Now - last >= Options.StartCheckGap))
            {
                _checkWanted = true;
                Wake();
            }

            // Can confirm an unconfirmed install when the desktop now runs that version; this
            // happens under the lock, as NoteRunningVersion expects.
            NoteRunningVersion(hello.AppVersion);

            // Computed inside the lock so the close request matches the state it is based on: only
            // a staged release with no install in flight justifies asking the desktop to close.
            closeAsked = _closeAsked && _state.Pending is { IsStaged: true } && _state.Installing is null;
        }
        // Status takes _gate itself; since C# locks are re-entrant, CheckNow and RequestInstall
        // can also call it while holding the lock.
        return new PipeResponse { Ok = true, Status = Status(), CloseForUpdate = closeAsked };
    }

    /// <summary>"Check now" buttons, on this computer and on the counters.</summary>
    public PipeResponse CheckNow()
    {
        lock (_gate)
        {
            // Rate limit: while the last check is younger than CheckNowGap the request is answered
            // with Accepted false and no check is queued.
            if (_state.LastCheck is { } last && Now - last < Options.CheckNowGap)
                return new PipeResponse
                {
                    Ok = true,
                    Accepted = false,
                    Reason = "DraraRix checked a moment ago.",
                    Status = Status(),
                };
            _checkWanted = true;
        }
        // Only the flag is set; the check itself runs on the loop's next tick, which Wake brings
        // forward.
        Wake();
        return new PipeResponse { Ok = true, Accepted = true, Status = Status() };
    }

    /// <summary>
    /// "Update DraraRix now", from the screen (<paramref name="by"/> =
    /// <c>app</c>) or from an admin (<paramref name="by"/> = <c>admin</c>).
    /// </summary>
    public PipeResponse RequestInstall(string by)
    {
        lock (_gate)
        {
            // Only a staged release, downloaded and verified, can be asked for; a release still
            // downloading is refused.
            if (_state.Pending is not { IsStaged: true } pending)
                return new PipeResponse
                {
                    Ok = true,
                    Accepted = false,
                    Reason = "No update has been downloaded yet.",
                    Status = Status(),
                };

            // An install already in flight is reported as accepted, but nothing new is recorded
            // and no lock is taken.
            if (_state.Installing is not null)
                return new PipeResponse
                {
                    Ok = true,
                    Accepted = true,
                    Reason = "The update is being installed.",
                    Status = Status(),
                };

            // On a host, an admin's request is refused while the campus is busy.
            if (IsHost && _agent?.Activity is { } campus && by == "admin")
            {
                // CampusBusy returns null when the campus is quiet, otherwise a lower-case reason
                // that Sentence capitalizes for the reply.
                string? busy = InstallPolicy.CampusBusy(Now, campus, Options.AdminCampusIdle, Options.AdminDrawerIdle);
                if (busy is not null)
                    return new PipeResponse
                    {
                        Ok = true,
                        Accepted = false,
                        Reason = Sentence(busy) + ". Try again when the counters are quiet.",
                        Status = Status(),
                    };
            }

            // Any request already bypasses RetryAfter in InstallIfDueAsync; an admin request also
            // clears it, so the failure backoff does not return if the request later expires.
            _state = _state with { Request = new InstallRequest(by, Now), RetryAfter = by == "admin" ? null : _state.RetryAfter };
            // The lock stays held from the request until it ends; see _heldLock for where it is
            // let go.
            _heldLock ??= _env.Lock.Acquire();
            Save();
            _env.Log.Info($"Install of DraraRix {pending.Version} requested ({by}).");
        }
        Wake();
        return new PipeResponse { Ok = true, Accepted = true, Status = Status() };
    }

    /// <summary>
    /// The desktop reports that the newly installed version failed to start;
    /// the failure is counted against the unconfirmed install.
    /// </summary>
    public PipeResponse AppFailed(string version, string message)
    {
        lock (_gate)
        {
            // Counts only against the latest install that is neither confirmed nor rolled back and
            // has the reported version; reports about any other version are ignored. Wake lets
            // WatchLastInstallAsync apply the rollback rules soon.
            if (_state.LastInstall is { Confirmed: false, RolledBack: false } last && last.Version == version)
            {
                _state = _state with { LastInstall = last with { AppFailures = last.AppFailures + 1 } };
                _env.Log.Info($"DraraRix {version} failed to start ({last.AppFailures + 1}): {message}");
                Save();
                Wake();
            }
        }
        return new PipeResponse { Ok = true, Status = Status() };
    }

    /// <summary>"Show me what's new": shown once per installed release.</summary>
    public PipeResponse SeenUpdate()
    {
        lock (_gate)
        {
            // The flag is set once; later calls find it true and do not rewrite the state file.
            if (_state.LastInstall is { SeenByApp: false } last)
            {
                _state = _state with { LastInstall = last with { SeenByApp = true } };
                Save();
            }
        }
        return new PipeResponse { Ok = true, Status = Status() };
    }

    // ----- the service loop ---------------------------------------------------

    /// <summary>
    /// One pass of the service loop: on a host, refresh the campus server's
    /// status; watch the last install, send queued reports, check when due,
    /// then download and install.
    /// </summary>
    public async Task TickAsync(CancellationToken ct)
    {
        // Runs before the role check, so even an unassigned computer lets a stale request and its
        // lock go.
        ExpireRequest();
        if (Role == "unassigned") return;

        if (IsHost)
        {
            // Refreshed on every tick; a silent agent stores null, which makes CheckCloudAsync ask
            // it once more before giving up.
            AgentStatus? agent = await _env.Agent.StatusAsync(ct).ConfigureAwait(false);
            lock (_gate) _agent = agent;
        }

        // Watching comes first and returns early while an install is in flight, so rollback
        // decisions only act on a settled install.
        await WatchLastInstallAsync(ct).ConfigureAwait(false);
        await FlushReportsAsync(ct).ConfigureAwait(false);

        if (CheckDue()) await CheckAsync(ct).ConfigureAwait(false);

        // Download and install follow the check, so a release dropped or replaced by this tick's
        // check is not fetched or installed, and a download verified in this tick can be installed
        // right after it.
        await DownloadIfDueAsync(ct).ConfigureAwait(false);
        await InstallIfDueAsync(ct).ConfigureAwait(false);
    }

    private bool CheckDue()
    {
        // Due when asked for, when nothing is scheduled yet (a fresh state has no NextCheck), or
        // once the scheduled time is reached.
        lock (_gate) return _checkWanted || _state.NextCheck is not { } next || Now >= next;
    }

    /// <summary>
    /// Looks for a release: on the cloud for a host, or with the host for a
    /// counter. Returns whether the check got an answer.
    /// </summary>
    public async Task<bool> CheckAsync(CancellationToken ct)
    {
        // Cleared before the check rather than after it, so a request arriving while the check
        // runs is not lost.
        lock (_gate) _checkWanted = false;
        return IsHost ? await CheckCloudAsync(ct).ConfigureAwait(false) : await CheckHostAsync(ct).ConfigureAwait(false);
    }

    private void CheckFailed(string error)
    {
        lock (_gate)
        {
            // LastCheck moves but LastCheckOk does not, so the recheck before a cloud install
            // still sees the last successful time; the pending release and any offer are left
            // untouched.
            _state = _state with { LastCheck = Now, NextCheck = Now + Options.CheckRetry, CheckError = error };
            Save();
        }
    }

    /// <summary>
    /// The cloud to ask: the configured address, else the one the campus
    /// server reports, else the product's default.
    /// </summary>
    private string CloudUrl(AgentStatus? agent) =>
        (Options.CloudUrl is { Length: > 0 } own ? own : agent?.CloudUrl is { Length: > 0 } reported ? reported : "https://updates.example").TrimEnd('/');

    private async Task<bool> CheckCloudAsync(CancellationToken ct)
    {
        AgentStatus? agent;
        // Uses the status this tick already fetched; the agent is asked again only when that was
        // null.
        lock (_gate) agent = _agent;
        if (agent is null)
            agent = await _env.Agent.StatusAsync(ct).ConfigureAwait(false);

        if (agent is null)
        {
            CheckFailed("The campus server on this computer is not answering, so DraraRix cannot check for updates.");
            return false;
        }
        // Both the licence token and the device fingerprint are sent with the request, so a
        // missing one fails the check before any network call.
        if (string.IsNullOrEmpty(agent.LicenceToken) || string.IsNullOrEmpty(agent.DeviceFingerprint))
        {
            CheckFailed("This computer is not activated yet (Settings → Licence), so it cannot check for updates.");
            return false;
        }

        // When the installed version cannot be read, the service's own version is reported to the
        // cloud instead.
        string? installed = InstalledVersion() ?? _env.ServiceVersion;
        CheckAnswer? answer;
        try
        {
            answer = await _env.Channel.CheckAsync(CloudUrl(agent), new CheckRequest
            {
                Version = installed,
                Channel = Options.Channel,
                Token = agent.LicenceToken,
                DeviceFingerprint = agent.DeviceFingerprint,
                ServiceVersion = _env.ServiceVersion,
            }, ct).ConfigureAwait(false);
        }
        catch (ReleaseChannelException error)
        {
            _env.Log.Info("Update check failed: " + error.Message);
            // An exception without a status gets a generic unreachable message; one with a status
            // shows its own message to the user.
            CheckFailed(error.Status is null ? "DraraRix online could not be reached." : error.Message);
            return false;
        }

        // The cloud's suggested interval is clamped to one hour through one day: 600 becomes 3600
        // seconds, 172800 becomes 86400, and no suggestion falls back to CheckInterval.
        TimeSpan interval = answer?.NextCheckSeconds is { } s
            ? TimeSpan.FromSeconds(Math.Clamp(s, 3600, 86400))
            : Options.CheckInterval;

        lock (_gate)
        {
            _state = _state with
            {
                LastCheck = Now,
                LastCheckOk = Now,
                NextCheck = Now + interval,
                CheckError = null,
            };
            // An answer without an update becomes a null offer, which drops the pending release
            // unless it is being installed.
            ApplyOffer(answer?.Update is not null
                ? new Offer(answer.Update.Signed, answer.Update.ReleaseId, answer.Update.Required, answer.Update.Pilot, answer.Update.Notes, answer.Update.DownloadUrl, "cloud")
                : null, installed);
            Save();
        }
        return true;
    }

    private async Task<bool> CheckHostAsync(CancellationToken ct)
    {
        string? server, fingerprint;
        lock (_gate)
        {
            // The server from the desktop's last hello wins; the installation's configured host
            // server is only the fallback.
            server = _state.Server ?? _env.Installation.HostServer();
            fingerprint = _state.Fingerprint;
        }

        // The fingerprint only ever comes from a desktop hello, so a counter whose desktop never
        // reported cannot ask its host.
        if (server is null || fingerprint is null)
        {
            CheckFailed("DraraRix has not been opened on this counter since automatic updates were installed.");
            return false;
        }

        // Same fallback as the cloud check: the service's own version stands in when the installed
        // one cannot be read.
        string? installed = InstalledVersion() ?? _env.ServiceVersion;
        SharedRelease? shared;
        try { shared = await _env.Host.ReleaseAsync(server, fingerprint, ct).ConfigureAwait(false); }
        catch (ReleaseChannelException error)
        {
            CheckFailed(error.Status is null ? "The campus host could not be reached." : error.Message);
            return false;
        }

        lock (_gate)
        {
            _state = _state with
            {
                LastCheck = Now,
                LastCheckOk = Now,
                NextCheck = Now + Options.CounterCheckInterval,
                CheckError = null,
            };
            // No shared release, an unparsable version, or one not newer than installed all count
            // as no offer. Example: host 2.0 and installed 2.0 compare as 0, so any pending
            // release is dropped.
            if (shared is null || !ReleaseStatement.IsVersion(shared.Version)
                || ReleaseStatement.Compare(shared.Version, installed) <= 0)
            {
                ApplyOffer(null, installed);
            }
            else if (shared.Release is null || shared.Release.Version != shared.Version)
            {
                _state = _state with
                {
                    Problem = $"The campus server runs DraraRix {shared.Version}, but the campus host has no installer of it to share. Update this computer with the DraraRix {shared.Version} installer.",
                };
            }
            else
            {
                // Host offers are always required and pilot, so the beta filter in ApplyOffer
                // never blocks them; there is no URL or release id because the counter downloads
                // from the host by version.
                ApplyOffer(new Offer(shared.Release, null, true, true, shared.Notes, null, "host"), installed);
            }
            Save();
        }
        return true;
    }

    /// <summary>
    /// Applies what a check said, under the lock: an offer that is newer than
    /// what is installed, signed by a key this build trusts and not refused
    /// before, becomes the pending release; a package that fails its check is
    /// refused; an offer that is no longer there drops the pending release
    /// unless it is being installed.
    /// </summary>
    private void ApplyOffer(Offer? offer, string? installed)
    {
        // Caller holds _gate; every change here lands in _state and the caller saves it.
        PendingRelease? pending = _state.Pending;

        if (offer is null)
        {
            // A release that is being installed is kept even when the source stops offering it.
            if (pending is not null && _state.Installing is null)
            {
                _env.Log.Info($"DraraRix {pending.Version} is no longer offered (paused or withdrawn); it will not be installed.");
                DropPending();
            }
            return;
        }

        var signed = offer.Signed;
        string version = signed.Version;
        // Rejected when the version is unparsable, not newer than a parsable installed version, or
        // skipped. If the installed version is unknown, the newer-than test is left out and the
        // offer can pass.
        if (!ReleaseStatement.IsVersion(version)
            || ReleaseStatement.IsVersion(installed) && ReleaseStatement.Compare(version, installed) <= 0
            || _state.IsSkipped(version))
        {
            // Only a pending release of a different version is dropped here; one of the same
            // version stays.
            if (pending is not null && pending.Version != version && _state.Installing is null)
                DropPending();
            return;
        }

        // The signature is checked against the keys this build trusts before anything is
        // downloaded.
        SignatureCheck check = ReleaseVerifier.Check(signed, _env.Keys);
        // With no trusted key the offer is neither taken nor refused: only the problem text
        // changes, and no report is queued.
        if (check == SignatureCheck.NoTrustedKey)
        {
            _state = _state with
            {
                Problem = $"DraraRix {version} is available, but this build has no release key yet, so it is not installed by itself.",
            };
            return;
        }
        if (check != SignatureCheck.Valid)
        {
            // A refusal is identified by version, key id and signature together, so it is logged
            // and reported once per distinct triple; the list keeps the newest 20 (19 old plus the
            // new one).
            string signature = $"{version}|{signed.KeyId}|{signed.Signature}";
            if (!_state.RefusedSignatures.Contains(signature))
            {
                _env.Log.Info($"DraraRix {version} refused: {ReleaseVerifier.Describe(check)}. Nothing is downloaded or installed.");
                _state = _state with
                {
                    RefusedSignatures = _state.RefusedSignatures.TakeLast(19).Append(signature).ToList(),
                };
                EnqueueLocked("signature_failed", offer.ReleaseId, version, ReleaseVerifier.Describe(check));
            }
            // A pending release of this very version is thrown away, unless it is already being
            // installed.
            if (pending is not null && pending.Version == version && _state.Installing is null)
                DropPending();
            _state = _state with { Problem = $"DraraRix {version} was refused: {ReleaseVerifier.Describe(check)}. Nothing was installed." };
            return;
        }
        // Minimum version gate: installed 1.4 with MinSupported 1.5 compares below 0, so the offer
        // is not taken and the problem explains the needed step.
        if (signed.MinSupported.Length > 0
            && ReleaseStatement.IsVersion(installed)
            && ReleaseStatement.Compare(installed, signed.MinSupported) < 0)
        {
            _state = _state with
            {
                Problem = $"DraraRix {version} cannot update {installed} directly (it needs {signed.MinSupported} or later first).",
            };
            return;
        }
        // A beta build is taken only by a computer on the beta channel or as a pilot offer; host
        // offers are always pilot.
        if (signed.Channel == "beta" && Options.Channel != "beta" && !offer.Pilot)
        {
            _env.Log.Info($"DraraRix {version} is a beta build and this computer is on the stable channel; not taken.");
            return;
        }

        // Same version and same hash: metadata is refreshed while the partial or staged download
        // is kept, and a problem mentioning a refusal is cleared.
        if (pending is not null && pending.Version == version && pending.Release.Sha256 == signed.Sha256)
        {
            // The same offer: keep what has been downloaded.
            _state = _state with { Pending = pending with { DownloadUrl = offer.DownloadUrl, Required = offer.Required, Notes = offer.Notes, ReleaseId = offer.ReleaseId ?? pending.ReleaseId, Release = signed } };
            if (_state.Problem?.Contains("refused", StringComparison.Ordinal) == true)
                _state = _state with { Problem = null };
            return;
        }

        // A different release arriving during an install is ignored.
        if (_state.Installing is not null)
            return; // never change what is being installed underneath the process

        // A new release replaces the old one: its partial and staged files are deleted, any
        // request and its lock are let go, and the download backoff starts over.
        DropPending();
        _downloadRetryAfter = null;
        _env.Log.Info($"DraraRix {version} offered by the {(offer.Source == "host" ? "campus host" : "cloud")}{(offer.Required ? " (required)" : "")}; signature valid.");
        _state = _state with
        {
            Pending = new PendingRelease
            {
                ReleaseId = offer.ReleaseId,
                Release = signed,
                Required = offer.Required,
                Notes = offer.Notes,
                DownloadUrl = offer.DownloadUrl,
                Source = offer.Source,
                OfferedAt = Now,
            },
            Problem = null,
        };
    }

    /// <summary>What one check offered.</summary>
    private sealed record Offer(
        SignedRelease Signed,
        string? ReleaseId,
        bool Required,
        bool Pilot,
        string Notes,
        string? DownloadUrl,
        string Source);

    // ----- download -------------------------------------------------------------

    private async Task DownloadIfDueAsync(CancellationToken ct)
    {
        PendingRelease pending;
        string? server, fingerprint;
        lock (_gate)
        {
            // Nothing to fetch without a pending release or once it is staged; the in-memory
            // backoff also postpones the attempt.
            if (_state.Pending is not { } p || p.IsStaged) return;
            if (_downloadRetryAfter is { } rr && Now < rr) return;
            pending = p;
            server = _state.Server ?? _env.Installation.HostServer();
            fingerprint = _state.Fingerprint;
        }

        // Silently waits for the missing piece (a cloud URL, or a host server and fingerprint);
        // the next tick tries again.
        if (pending.Source == "cloud" && string.IsNullOrEmpty(pending.DownloadUrl)) return;
        if (pending.Source == "host" && (server is null || fingerprint is null)) return;

        // The opener receives a byte offset so the downloader can resume; its arguments are taken
        // from this tick's snapshot, so a hello during the download does not switch the source.
        Func<long, CancellationToken, Task<DownloadResponse>> open = pending.Source == "cloud"
            ? (offset, c) => _env.Channel.OpenDownloadAsync(pending.DownloadUrl!, offset, c)
            : (offset, c) => _env.Host.OpenDownloadAsync(server!, fingerprint!, pending.Version, offset, c);

        // The busy probe re-reads the desktop and campus activity through locked helpers on every
        // call; progress goes through SetReceived, which ignores stale versions.
        DownloadResult result = await _downloader.DownloadAsync(
            pending.Release,
            open,
            () => InstallPolicy.IsBusy(Now, CurrentApp(), _env.Presence.IsAppRunning(), CurrentCampus(), Options),
            received => SetReceived(pending.Version, received),
            ct).ConfigureAwait(false);

        lock (_gate)
        {
            // A check or a pipe request may have replaced or dropped the release while
            // downloading; then the result is discarded.
            if (_state.Pending?.Version != pending.Version) return;
            switch (result.Outcome)
            {
                case DownloadOutcome.Verified:
                    // Verified: the staged path and size are recorded, a report is queued and the
                    // update window's program is refreshed.
                    _state = _state with { Pending = _state.Pending with { StagedPath = result.StagedPath, Received = result.Received }, Problem = null };
                    EnqueueLocked("downloaded", pending.ReleaseId, pending.Version, "downloaded and verified");
                    PrepareSplash();
                    break;
                case DownloadOutcome.Interrupted:
                    // Interrupted: progress is kept for resuming, and the next try waits two
                    // minutes.
                    _state = _state with { Pending = _state.Pending with { Received = result.Received } };
                    _downloadRetryAfter = Now + TimeSpan.FromMinutes(2);
                    break;
                case DownloadOutcome.DiskFull:
                {
                    // Disk full: retry after CheckRetry; the report is queued only on the first
                    // occurrence, detected by a problem text that already starts with the same
                    // words.
                    _downloadRetryAfter = Now + Options.CheckRetry;
                    bool seen = _state.Problem is not null && _state.Problem.StartsWith("Not enough", StringComparison.Ordinal);
                    _state = _state with
                    {
                        Problem = $"Not enough free disk space to download DraraRix {pending.Version} ({result.Detail}). Free some space; DraraRix tries again by itself.",
                    };
                    if (!seen) EnqueueLocked("failed", pending.ReleaseId, pending.Version, "disk full: " + result.Detail);
                    break;
                }
                case DownloadOutcome.HashMismatch:
                    // Progress is reset so the next attempt starts from byte zero; the mismatch
                    // counts as a failure, and MaxFailures of them skip the version.
                    _state = _state with { Pending = _state.Pending with { Received = 0 } };
                    CountFailureLocked(pending.Version, pending.ReleaseId, "the download does not match the signed SHA-256: " + result.Detail, null);
                    break;
                case DownloadOutcome.AddressRefused:
                    // No backoff is set here; the wanted check runs on the next tick before the
                    // next download attempt.
                    _checkWanted = true; // the host may now accept this computer's fingerprint
                    break;
            }
            // Saved after every outcome, including ones that changed only in-memory fields.
            Save();
        }
    }

    // ----- installing -----------------------------------------------------------

    private async Task InstallIfDueAsync(CancellationToken ct)
    {
        InstallRequest? request; AppActivity? app; CampusActivity? campus; bool appRunning;
        PendingRelease pending;
        lock (_gate)
        {
            // With no staged release, or an install in flight, stale close requests and waiting
            // reasons are cleared so the status does not show them.
            if (_state.Pending is not { IsStaged: true } p || _state.Installing is not null)
            { _closeAsked = false; _waitingFor = null; return; }
            pending = p;
            request = _state.Request;
            app = _app;
            campus = _agent?.Activity;
            // After a failed attempt the install waits until RetryAfter, unless someone has
            // requested it.
            if (_state.RetryAfter is { } retryAt && Now < retryAt && request is null)
            { _waitingFor = "the last try failed; DraraRix tries again later by itself"; return; }
        }

        // Queried outside the lock because it asks the system about running processes.
        appRunning = _env.Presence.IsAppRunning();
        // Campus activity is passed only on a host; a counter decides on its own desktop alone.
        PolicyAnswer decision = InstallPolicy.Decide(Now, Role, appRunning, app, IsHost ? campus : null, request, pending.Required, Options);

        lock (_gate)
        {
            // Stored for Hello and Status; any decision other than installing now keeps its reason
            // as the waiting text.
            _closeAsked = decision.Decision == InstallDecision.AskAppToClose;
            _waitingFor = decision.Decision == InstallDecision.InstallNow ? null : decision.Reason;
        }
        if (decision.Decision != InstallDecision.InstallNow) return;

        // A cloud release is installed only after the cloud has been asked
        // again shortly before, so a release withdrawn meanwhile is not installed.
        if (pending.Source == "cloud" && (State.LastCheckOk is not { } ok || Now - ok >= Options.RecheckBeforeInstall))
        {
            // The boolean result is not needed; what decides is the state the recheck leaves
            // behind.
            await CheckAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                // Installs only if the same version is still pending and staged; otherwise the
                // request's lock is let go. Taking again picks up any refreshed metadata.
                if (_state.Pending is not { } again || !again.IsStaged || again.Version != pending.Version)
                { ReleaseHeldLock(); return; }
                pending = again;
            }
        }

        // The release installed is the one read back after the recheck, when one ran.
        await InstallAsync(pending, ct).ConfigureAwait(false);
    }

    /// <summary>The setup's command line for an unattended update.</summary>
    public static string SetupArguments(string mode, string logFile)
    {
        // When the mode parses to no role mode, the /MODE switch is left out; the log path is
        // quoted so spaces in it survive.
        string? roleMode = ComputerRoles.ToMode(ComputerRoles.Parse(mode));
        return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /NOCLOSEAPPLICATIONS /AUTOUPDATE"
            + (roleMode != null ? " /MODE=" + roleMode : "")
            + " /LOG=\"" + logFile + "\"";
    }

    /// <summary>
    /// Waits, up to the startup grace, until the server answers with the given
    /// version and a healthy database.
    /// </summary>
    private async Task<bool> WaitForServerAsync(string version, CancellationToken ct)
    {
        // Polls every HealthPoll until StartupGrace passes; the answer is checked before the
        // deadline, so a healthy reply arriving exactly at the deadline still counts.
        DateTimeOffset until = Now + Options.StartupGrace;
        while (true)
        {
            AgentStatus? agent = await _env.Agent.StatusAsync(ct).ConfigureAwait(false);
            // A failed poll keeps the previous agent status rather than clearing it.
            lock (_gate) _agent = agent ?? _agent;
            if (agent is { DatabaseOk: true } && agent.ServerVersion == version) return true;
            if (Now >= until) return false;
            await _env.Clock.Delay(Options.HealthPoll, ct).ConfigureAwait(false);
        }
    }

    private void Succeeded(InstallAttempt attempt, string notes, bool serverOk, bool restartService, PendingRelease? pending = null)
    {
        lock (_gate)
        {
            // A host keeps what it installed for the counters to copy.
            if (IsHost) KeepForCounters(pending ?? _state.Pending, attempt.Version, notes);
            DropPending();
            _state = _state with
            {
                Installing = null,
                Request = null,
                Problem = null,
                RetryAfter = null,
                LastInstall = new LastInstall
                {
                    Version = attempt.Version,
                    PreviousVersion = attempt.PreviousVersion,
                    ReleaseId = attempt.ReleaseId,
                    Installed = Now,
                    Notes = notes,
                    ServerOk = serverOk,
                },
                Failures = _state.Failures.Where(f => f.Key != attempt.Version).ToDictionary(f => f.Key, f => f.Value),
            };
            EnqueueLocked("installed", attempt.ReleaseId, attempt.Version, "installed", previousVersion: attempt.PreviousVersion);
            // The request is finished, so its lock is let go before saving.
            ReleaseHeldLock();
            Save();
        }
        _env.Log.Info($"DraraRix {attempt.Version} is installed.");
        if (restartService)
        {
            _env.Log.Info("Restarting the update service from its new program.");
            // Called after the state is saved, so the restarted service loads the finished
            // install.
            _env.Service.RestartService();
        }
    }

    /// <summary>
    /// Puts the previous version back when this version cannot serve: its
    /// files go back in and its service runs again, and the version is skipped
    /// and reported so it is not offered a second time.
    /// </summary>
    private async Task RollbackAsync(string version, string? previous, string? releaseId, string why, CancellationToken ct, string? log = null)
    {
        _env.Log.Info($"DraraRix {version}: {why}. Going back to {previous}.");
        lock (_gate)
        {
            // Marks the attempt as rolling back, creating one when none exists, so an interruption
            // during the restore is found by RecoverAsync on the next start.
            _state = _state with { Installing = (_state.Installing ?? new InstallAttempt { Version = version, PreviousVersion = previous, ReleaseId = releaseId, Started = Now }) with { Phase = "rolling_back" } };
            Save();
        }

        try
        {
            // Callers reach this only with a known previous version; a host also restores its
            // server side, as the flag passed says.
            await _env.Rollback.RestoreAsync(previous!, IsHost, ct).ConfigureAwait(false);
            // Only a host waits for its server to answer with the old version; for a counter the
            // restore itself suffices.
            bool confirmedOldServer = !IsHost || await WaitForServerAsync(previous!, ct).ConfigureAwait(false);

            string result = confirmedOldServer
                ? $"{why}; went back to {previous}"
                : $"{why}; went back to {previous}, but the campus server has not answered yet";
            lock (_gate)
            {
                DropPending();
                // The version is added to Skipped so ApplyOffer ignores later offers of it;
                // marking the install rolled back and confirmed ends WatchLastInstallAsync's
                // watch.
                _state = _state with
                {
                    Installing = null,
                    Request = null,
                    Skipped = _state.IsSkipped(version) ? _state.Skipped : [.. _state.Skipped, version],
                    LastInstall = new LastInstall { Version = version, PreviousVersion = previous, ReleaseId = releaseId, Installed = Now, Confirmed = true, ServerOk = true, RolledBack = true },
                    Problem = $"DraraRix {version} did not start on this computer, so DraraRix {previous} runs again. Fenrelia has been told; nothing was lost.",
                };
                EnqueueLocked("rolled_back", releaseId, version, result, log: log, previousVersion: previous);
                ReleaseHeldLock();
                Save();
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _env.Log.Info($"Going back to DraraRix {previous} failed: {error.Message}");
            Failed(version, releaseId, $"{why}; going back to {previous} also failed: {error.Message}", log);
        }
    }

    /// <summary>
    /// Watches the last install: keeps it when the new version runs, and puts
    /// the previous version back when the rollback rules say so.
    /// </summary>
    private async Task WatchLastInstallAsync(CancellationToken ct)
    {
        LastInstall? last;
        AgentStatus? agent;
        bool installing;
        lock (_gate)
        {
            last = _state.LastInstall;
            agent = _agent;
            // A snapshot; the rest of the method works on it and rechecks under the lock where it
            // writes.
            installing = _state.Installing is not null;
        }
        // Nothing to watch without an install, or while one is in flight.
        if (last is null || installing) return;

        if (!last.RolledBack && (!last.Confirmed || !last.ServerOk))
        {
            string? installed = InstalledVersion();
            // A different version on disk, such as a manual install, settles the record; the lock
            // block rechecks that LastInstall is still the same version before marking it.
            if (installed is not null && installed != last.Version)
            {
                // Another version is installed now: nothing to roll back.
                lock (_gate)
                    if (_state.LastInstall is { } l && l.Version == last.Version)
                    {
                        _state = _state with { LastInstall = l with { Confirmed = true, ServerOk = true }, Problem = null };
                        Save();
                    }
                _env.Log.Info($"DraraRix {installed} is installed in place of {last.Version}: nothing to roll back.");
                return;
            }
        }

        // An unknown agent gives a null server version and a database treated as not healthy.
        RollbackVerdict verdict = RollbackRules.Decide(last, Role, Now, agent?.ServerVersion, agent?.DatabaseOk == true, Options);
        // A host's Keep verdict is taken as its server now answering with the new version, so
        // ServerOk is set and the watch can end.
        if (verdict.Action == RollbackAction.Keep && IsHost && !last.ServerOk)
        {
            // The host's server answers with the new version.
            lock (_gate)
            {
                if (_state.LastInstall is { } l) _state = _state with { LastInstall = l with { ServerOk = true } };
                Save();
            }
        }
        else if (verdict.Action == RollbackAction.RollBack && last.PreviousVersion is { } previous)
        {
            if (_env.Rollback.Has(previous))
            {
                // The update lock is held for the whole rollback and disposed by the using when it
                // returns or throws.
                using (_env.Lock.Acquire())
                    await RollbackAsync(last.Version, previous, last.ReleaseId, verdict.Reason, ct).ConfigureAwait(false);
            }
            else
            {
                lock (_gate)
                {
                    // With no copy to restore, the install is marked rolled back and confirmed
                    // anyway so the rules are not applied again on every tick.
                    _state = _state with
                    {
                        LastInstall = last with { RolledBack = true, Confirmed = true, ServerOk = true },
                        Problem = $"DraraRix {last.Version} does not start on this computer and there is no copy of {previous} to go back to. Contact Fenrelia support.",
                    };
                    EnqueueLocked("failed", last.ReleaseId, last.Version, verdict.Reason + "; no copy of the previous version to go back to");
                    Save();
                }
            }
        }
    }

    private void Failed(string version, string? releaseId, string why, string? log)
    {
        lock (_gate)
        {
            // Clears the attempt and the request, counts the failure, lets the lock go and saves,
            // all under one lock.
            _state = _state with { Installing = null, Request = null };
            CountFailureLocked(version, releaseId, why, log);
            ReleaseHeldLock();
            Save();
        }
    }

    private void CountFailureLocked(string version, string? releaseId, string why, string? log)
    {
        // Example: with MaxFailures 3 and two earlier failures, after is 3, so the release is
        // dropped and the version skipped.
        int after = _state.FailuresOf(version) + 1;
        _env.Log.Info($"DraraRix {version}: {why} (failure {after} of {Options.MaxFailures}).");
        _state = _state with
        {
            Failures = new Dictionary<string, int>(_state.Failures) { [version] = after },
            RetryAfter = Now + Options.FailureRetry,
        };
        if (after >= Options.MaxFailures)
        {
            DropPending();
            _state = _state with
            {
                Skipped = _state.IsSkipped(version) ? _state.Skipped : [.. _state.Skipped, version],
                Problem = $"DraraRix {version} could not be installed ({why}). Fenrelia has been told; your DraraRix keeps working as it is.",
            };
        }
        else
        {
            _state = _state with
            {
                Problem = $"The update to DraraRix {version} did not finish ({why}). DraraRix tries again later by itself.",
            };
        }
        // Every failure is reported, whether or not it was the last allowed one.
        EnqueueLocked("failed", releaseId, version, why, log);
    }

    private void NoteRunningVersion(string running)
    {
        // Called under the lock; only an unconfirmed install and a non-empty reported version are
        // considered.
        var installed = _state.LastInstall;
        if (installed is null || installed.Confirmed || string.IsNullOrEmpty(running)) return;
        // The desktop's version passes through ReleaseStatement.Plain before it is compared with
        // the recorded version.
        if (ReleaseStatement.Plain(running) == installed.Version)
        {
            _state = _state with { LastInstall = installed with { Confirmed = true } };
            _env.Log.Info($"DraraRix {installed.Version} started; the update is kept.");
            Save();
        }
    }

    // ----- the answer to the desktop -------------------------------------------

    public UpdateStatus Status()
    {
        PendingRelease? pending;
        bool appRunning;
        AvailableUpdate? available;
        string? problem;
        InstallAttempt? installing;
        lock (_gate)
        {
            pending = _state.Pending;
            // The process check runs only when something is pending, since only the InstallWhen
            // text below uses it.
            appRunning = pending is not null && _env.Presence.IsAppRunning();
            // State reads installing, then ready once staged, else downloading. InstallWhen
            // prefers a request, then a counter's idle wait, then for a host whether the desktop
            // is running.
            available = pending is null ? null : new AvailableUpdate
            {
                Version = pending.Version,
                Notes = pending.Notes,
                Required = pending.Required,
                Source = pending.Source,
                Size = pending.Release.Size,
                Received = pending.Received,
                State = _state.Installing is not null ? "installing" : pending.IsStaged ? "ready" : "downloading",
                InstallWhen = _state.Request is not null ? "requested"
                    : !IsHost ? "when-idle"
                    : appRunning ? "closed-or-tonight" : "soon",
            };
            // The check error and the problem are joined by a space, empty ones left out; an empty
            // result becomes a null problem below.
            problem = string.Join(" ", new[] { _state.CheckError, _state.Problem }.Where(p => !string.IsNullOrEmpty(p)));
            installing = _state.Installing;
        }

        return new UpdateStatus
        {
            ServiceVersion = _env.ServiceVersion,
            InstalledVersion = InstalledVersion(),
            Role = Role,
            Channel = Options.Channel,
            InstallDir = _env.Installation.InstallDirectory,
            LastCheck = _state.LastCheck,
            LastCheckOk = _state.LastCheckOk,
            Problem = problem.Length == 0 ? null : problem,
            NoReleaseKey = _env.Keys.IsEmpty,
            Available = available,
            LastInstall = _state.LastInstall,
            WaitingFor = pending?.IsStaged == true ? _waitingFor : null,
            Installing = installing is null ? null : new InstallProgress
            {
                Version = installing.Version,
                PreviousVersion = installing.PreviousVersion,
                Phase = installing.Phase,
                Started = installing.Started,
            },
        };
    }

    // ----- reports --------------------------------------------------------------

    /// <remarks>Must be called under <see cref="_gate"/>.</remarks>
    private void EnqueueLocked(string evt, string? releaseId, string version, string message, string? log = null, string? previousVersion = null)
    {
        // The from-version is the given previous version, else the installed one, else the
        // service's own. The message keeps its first 1000 characters and the log its last 20000.
        var report = new UpdateReport
        {
            Event = evt,
            ReleaseId = releaseId,
            Version = version,
            FromVersion = previousVersion ?? InstalledVersion() ?? _env.ServiceVersion,
            Message = message.Length > 1000 ? message[..1000] : message,
            Log = log is { Length: > 20000 } ? log[^20000..] : log,
            At = Now,
        };
        // The queue keeps the newest MaxQueuedReports entries: with 50, the 49 newest plus this
        // one.
        _state = _state with { Reports = _state.Reports.TakeLast(Options.MaxQueuedReports - 1).Append(report).ToList() };
    }

    // ----- small helpers --------------------------------------------------------

    private void SetAttempt(InstallAttempt attempt, bool clearRequest = false)
    {
        lock (_gate)
        {
            _state = _state with { Installing = attempt, Request = clearRequest ? null : _state.Request };
            Save();
        }
    }

    private void ExpireRequest()
    {
        lock (_gate)
        {
            // A request expires only when no install runs, AppExitWait has passed and the desktop
            // is still running; the release stays staged and waits for the policy.
            if (_state.Request is { } request
                && _state.Installing is null
                && Now - request.At >= Options.AppExitWait
                && _env.Presence.IsAppRunning())
            {
                _env.Log.Info($"DraraRix did not close within {(int)Options.AppExitWait.TotalMinutes} minutes of the install request ({request.By}); the update waits.");
                _state = _state with { Request = null };
                ReleaseHeldLock();
                Save();
            }
        }
    }

    /// <remarks>Called under <see cref="_gate"/>.</remarks>
    private void ReleaseHeldLock()
    {
        // A second call finds null and does nothing.
        _heldLock?.Dispose();
        _heldLock = null;
    }

    private AppActivity? CurrentApp()
    {
        lock (_gate) return _app;
    }

    private CampusActivity? CurrentCampus()
    {
        // A counter never reports campus activity, matching InstallIfDueAsync.
        lock (_gate) return IsHost ? _agent?.Activity : null;
    }

    private void SetReceived(string version, long received)
    {
        lock (_gate)
        {
            // Late progress from a replaced release or one already staged is ignored, so it cannot
            // overwrite the final size.
            if (_state.Pending is { } p && p.Version == version && !p.IsStaged)
                _state = _state with { Pending = p with { Received = received } };
        }
    }

    private string? InstalledVersion()
    {
        // Disk or permission errors make the version unknown (null) for the callers rather than
        // failing the tick.
        try { return _env.Installation.InstalledVersion(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    private string NotesOf(string version)
    {
        var pending = _state.Pending;
        // Notes come only from a pending release of the same version; otherwise they are empty.
        return pending is not null && pending.Version == version ? pending.Notes : "";
    }

    /// <summary>
    /// Capitalizes only the first character: "the counters are busy" becomes "The counters are
    /// busy"; an empty string is returned as is.
    /// </summary>
    private static string Sentence(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Throws the pending release away, partial download and staged folder
    /// included.
    /// </summary>
    private void DropPending()
    {
        // Every caller holds _gate; the partial file, the staged file and its folder, if then
        // empty, are deleted.
        var pending = _state.Pending;
        if (pending is null) return;
        ReleaseDownloader.DeleteQuietly(_downloader.PartPath(pending.Version));
        string? staged = pending.StagedPath;
        if (staged is not null)
        {
            ReleaseDownloader.DeleteQuietly(staged);
            TryDeleteDirectory(Path.GetDirectoryName(staged));
        }
        _state = _state with { Pending = null, Request = null };
        // The request is gone, so the lock it held is let go too.
        ReleaseHeldLock();
        // Without a pending release there is nothing to close for, so the close request ends too.
        _closeAsked = false;
    }

    /// <summary>
    /// Keeps a copy of the installed desktop program as the update window's
    /// program, refreshed when the installed one differs in size or is newer.
    /// </summary>
    private void PrepareSplash()
    {
        try
        {
            // When the desktop program is not installed, the update window's copy is left as it
            // is.
            string source = Path.Combine(_env.Installation.InstallDirectory, "desktop", "DraraRix.exe");
            if (!File.Exists(source)) return;
            Directory.CreateDirectory(_env.Paths.Splash);
            var copy = new FileInfo(_env.Paths.SplashExe);
            var original = new FileInfo(source);
            // Copied when missing, of a different size, or older than the installed program.
            if (!copy.Exists || copy.Length != original.Length || copy.LastWriteTimeUtc < original.LastWriteTimeUtc)
                File.Copy(source, copy.FullName, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _env.Log.Info("Could not prepare the update window: " + error.Message);
        }
    }

    /// <summary>
    /// Keeps a host's own downloaded release and records the notes it was
    /// shipped with, so counters that download their copy get the same text.
    /// </summary>
    private void KeepForCounters(PendingRelease? pending, string version, string notes)
    {
        // Only a staged setup that exists and matches the installed version is kept.
        if (pending?.StagedPath is not { } staged || pending.Version != version || !File.Exists(staged)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_env.Paths.SharedSetup(version))!);
            File.Copy(staged, _env.Paths.SharedSetup(version), overwrite: true);
            AtomicFile.WriteAllText(_env.Paths.SharedRelease(version), pending.Release.ToJson());
            // shared/current.json names the version "version", which the server's updates/release reads.
            AtomicFile.WriteAllText(_env.Paths.SharedCurrent, System.Text.Json.JsonSerializer.Serialize(new { version, release = pending.Release, notes }, UpdateJson.Indented));
            // Only this version and the one installed before it are kept.
            string[] keep = [version, _state.LastInstall?.Version ?? ""];
            // Runs before Succeeded replaces LastInstall, so the kept second version is the one
            // installed before; the empty entry never matches a folder name.
            foreach (var folder in Directory.EnumerateDirectories(_env.Paths.Shared))
            {
                if (Array.IndexOf(keep, Path.GetFileName(folder)) < 0)
                    Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _env.Log.Info("Could not keep DraraRix " + version + " for the counters: " + error.Message);
        }
    }

    private void Save()
    {
        // Disk and permission errors are logged; the in-memory state stays current and the next
        // save tries again.
        try { _store.Save(_state); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A state file nobody can write must not stop the updates.
            _env.Log.Info("Could not save the update state: " + error.Message);
        }
    }

    private static string? Tail(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            string text = File.ReadAllText(file);
            return text.Length > 20000 ? text[^20000..] : text;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void TryDeleteDirectory(string? directory)
    {
        try
        {
            // Deleted only when empty, so a folder holding other files is left.
            if (directory is not null && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
