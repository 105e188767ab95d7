using System.Text.Json.Serialization;
using System.Text.Json;

namespace DraraRix.Client;

/// <summary>What the relay of redeemed commands did over the dispatcher seam.</summary>
/// <param name="Relayed">Commands relayed this pass.</param>
/// <param name="Updated">Rows the node updated in answer.</param>
/// <param name="Error">Why nothing was relayed, when it was not.</param>
public sealed record SyncRelayOutcome(int Relayed, int Updated, string? Error);

/// <summary>One state-exchange direction over the dispatcher seam.</summary>
/// <param name="Error">
/// Why nothing moved, when the seam could not: no campus, daemonless, an
/// unreachable node. Null after a successful exchange — an empty
/// <paramref name="Applied"/> then means "nothing new", which is not an error.
/// </param>
/// <param name="Applied">
/// The node's answer, passed through untouched (<c>{folded, env,
/// created, updated, skipped}</c>); null when the exchange did not succeed.
/// </param>
public sealed record SyncExchangeOutcome(string? Error, JsonElement? Applied);

/// <summary>
/// Result of one synchronous step driven over the local dispatcher seam:
/// the bootstrap seed, a push of unsynced rows, a pull of redeemed
/// commands, or the inbound half of a portal sync page. Errors are
/// practice's — no campus, daemonless, an unreachable node.
/// </summary>
public sealed record SyncRunResult(
    string? CampusId,
    string? Error,
    JsonElement? Seeded,
    SyncPushOutcome Sync,
    SyncRelayOutcome Relay,
    SyncExchangeOutcome? Exchange,
    // The lines the node itself reported for a portal command, passed
    // through untouched; null when there were none.
    [property: JsonPropertyName("said")] IReadOnlyList<OpsMessage>? Lines = null);

/// <summary>A portal command the node redeemed, awaiting its answer.</summary>
/// <param name="Message">The node's confirmation line, verbatim.</param>
/// <param name="Template">The command that ran (e.g. <c>tweak:ops_nav</c>).</param>
/// <param name="Args">The parameters it ran with — proof of what was applied.</param>
/// <param name="Result">The sync pass that followed, when the seam supports it.</param>
/// <param name="Page">The relayed page — or the one simulated — when available.</param>
public sealed record SyncRan(
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args,
    [property: JsonPropertyName("campus")] SyncRunResult? Result,
    [property: JsonPropertyName("result")] SyncPage? Page);
