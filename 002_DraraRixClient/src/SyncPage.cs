using System;
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>
/// Dashboard snapshot — the pending queue, the link state, and whether the
/// cloud is switched on.
/// </summary>
public sealed record SyncPage(SyncSummary Status, CloudLink Link, string Edition,
    string CloudDefault, string Registration, bool SyncEnabled,
    OpsMessage LastErrorText = null, string PulledAt = null, IReadOnlyList<SyncConflict> Conflicts = null);

/// <summary>One row awaiting a human decision, with its local and cloud values.</summary>
public sealed record SyncConflict(Guid Id, string Table, Guid RowId, string Record,
    IReadOnlyList<string> Fields, string CreatedAt, IReadOnlyDictionary<string, string> Local,
    IReadOnlyDictionary<string, string> Cloud);

/// <summary>The caption the connection loop shows once it has worked it out.</summary>
public sealed record SyncConnected(string School, string Campus, string Message, string Template,
    IReadOnlyDictionary<string, string> Args, SyncPage Page);

/// <summary>The page a successful op leaves the screen on.</summary>
public sealed record SyncChanged(string Message, string Template,
    IReadOnlyDictionary<string, string> Args, SyncPage Page);

/// <summary>Outcome of reaching the cloud for a batch.</summary>
public sealed record SyncPushOutcome(int Sent, int Batches, string Error);
