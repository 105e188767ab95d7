namespace DraraRix.Update;

/// <summary>
/// The half of the engine that runs setup and sends the reports.
/// </summary>
public sealed partial class UpdateEngine
{
    /// <summary>
    /// Runs the staged setup: a copy of the running version is kept for a rollback and, on a host,
    /// the campus server backs up the school first; the service lets go of its own files, setup
    /// runs unattended, and a host then waits for its campus server to answer with the new version.
    /// </summary>
    private async Task InstallAsync(PendingRelease pending, CancellationToken ct)
    {
        lock (_gate)
        {
            // The lock a request took is used; otherwise one is taken now. None means another
            // update run holds it, and the install waits for a later tick.
            _heldLock ??= _env.Lock.Acquire();
            if (_heldLock is null)
            {
                _env.Log.Info($"DraraRix {pending.Version} waits: another update run is busy.");
                return;
            }
        }

        string version = pending.Version;
        string? previous = InstalledVersion();
        string logFile = Path.Combine(_env.Paths.Logs, $"setup-{version}.log");
        var attempt = new InstallAttempt { Version = version, PreviousVersion = previous, ReleaseId = pending.ReleaseId, Started = Now, Phase = InstallPhases.Preparing };
        // Saved before anything changes, so a stop from here on is seen by RecoverAsync.
        SetAttempt(attempt);
        _env.Log.Info($"Installing DraraRix {version} (installed now: {previous ?? "unknown"}).");

        int? code;
        bool released = false;
        try
        {
            if (previous is not null)
                await _env.Rollback.SnapshotAsync(previous, IsHost, ct).ConfigureAwait(false);
            if (IsHost)
            {
                SetAttempt(attempt = attempt with { Phase = InstallPhases.BackingUp });
                BackupResult backup = await _env.Agent.BackupAsync(version, ct).ConfigureAwait(false);
                SetAttempt(attempt = attempt with { Backup = backup.File });
            }

            SetAttempt(attempt = attempt with { Phase = InstallPhases.Installing });
            released = _env.Service.PrepareSelfReplace();
            if (!released)
            {
                _env.Service.UndoSelfReplace();
                Failed(version, pending.ReleaseId, "the update service could not let go of its own files", null);
                return;
            }
            // The released files get a moment before setup overwrites them.
            await _env.Clock.Delay(Options.LockSettle, ct).ConfigureAwait(false);
            Directory.CreateDirectory(_env.Paths.Logs);
            code = await _env.Processes.RunAsync(pending.StagedPath!, SetupArguments(_env.Installation.Mode, logFile), Options.SetupTimeout, ct).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            if (released) _env.Service.UndoSelfReplace();
            Failed(version, pending.ReleaseId, error.Message, Tail(logFile));
            return;
        }

        if (code == 0)
        {
            SetAttempt(attempt = attempt with { Phase = InstallPhases.Starting }, clearRequest: true);
            // A counter runs no campus server; a host waits for its own to answer with the new
            // version. One that does not is judged by WatchLastInstallAsync.
            bool serverOk = !IsHost || await WaitForServerAsync(version, ct).ConfigureAwait(false);
            Succeeded(attempt, pending.Notes, serverOk, restartService: true, pending);
            return;
        }

        _env.Service.UndoSelfReplace();
        if (code == SetupExitAppRunning)
        {
            // DraraRix was opened again before setup could replace it. Nothing changed and nothing
            // failed: the install waits for it to close.
            _env.Log.Info($"Setup of DraraRix {version} found DraraRix running; the update waits.");
            lock (_gate)
            {
                _state = _state with { Installing = null };
                if (_state.Request is null) ReleaseHeldLock();
                Save();
            }
            return;
        }

        string? log = Tail(logFile);
        // Setup replaced the files, but the campus server could not come up on them.
        if (code == SetupExitCampusFailed && previous is not null && _env.Rollback.Has(previous))
        {
            await RollbackAsync(version, previous, pending.ReleaseId, "setup could not start the campus server on the new version", ct, log).ConfigureAwait(false);
            return;
        }
        Failed(version, pending.ReleaseId, code is null
            ? $"setup did not finish within {(int)Options.SetupTimeout.TotalMinutes} minutes"
            : $"setup ended with code {code}", log);
    }

    /// <summary>
    /// Sends the queued reports: a host to the cloud, with the counters' reports its campus server
    /// collected; a counter to its host. What was sent leaves the queue, the rest waits for the
    /// next tick.
    /// </summary>
    private async Task FlushReportsAsync(CancellationToken ct)
    {
        AgentStatus? agent;
        string? server, fingerprint;
        lock (_gate)
        {
            agent = _agent;
            server = _state.Server ?? _env.Installation.HostServer();
            fingerprint = _state.Fingerprint;
        }

        if (IsHost)
        {
            // Without the licence the campus server holds, the cloud takes no report.
            if (agent is null || string.IsNullOrEmpty(agent.LicenceToken) || string.IsNullOrEmpty(agent.DeviceFingerprint)) return;
            IReadOnlyList<UpdateReport> counters;
            try { counters = await _env.Agent.CounterReportsAsync(ct).ConfigureAwait(false); }
            catch (ReleaseChannelException) { counters = []; }
            if (counters.Count > 0)
                lock (_gate)
                {
                    // The campus server hands them over once, so they are queued with this
                    // computer's own before anything is sent.
                    _state = _state with { Reports = _state.Reports.Concat(counters).TakeLast(Options.MaxQueuedReports).ToList() };
                    Save();
                }
        }
        else if (server is null || fingerprint is null) return;

        List<UpdateReport> queued;
        lock (_gate) queued = _state.Reports.ToList();
        var sent = new List<UpdateReport>();
        try
        {
            foreach (UpdateReport r in queued)
            {
                if (IsHost)
                    await _env.Channel.ReportAsync(CloudUrl(agent), new ReportRequest
                    {
                        Token = agent!.LicenceToken!,
                        DeviceFingerprint = agent.DeviceFingerprint!,
                        Role = r.Counter is null ? PcRoles.Host : PcRoles.Counter,
                        Event = r.Event,
                        ReleaseId = r.ReleaseId,
                        Version = r.Version,
                        FromVersion = r.FromVersion,
                        Message = r.Message,
                        Log = r.Log,
                        At = r.At,
                        Counter = r.Counter,
                        CounterName = r.CounterName,
                    }, ct).ConfigureAwait(false);
                else
                    await _env.Host.ReportAsync(server!, fingerprint!, r, ct).ConfigureAwait(false);
                sent.Add(r);
            }
        }
        catch (ReleaseChannelException error)
        {
            _env.Log.Info($"Update reports wait: {error.Message}");
        }

        if (sent.Count == 0) return;
        lock (_gate)
        {
            _state = _state with { Reports = _state.Reports.Where(r => !sent.Contains(r)).ToList() };
            Save();
        }
    }
}
