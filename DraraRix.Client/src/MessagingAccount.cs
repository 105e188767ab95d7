namespace DraraRix.Client;

/// <summary>
/// One recorded spend against the messaging balance: an event sent over a channel,
/// with its count, message parts and cost.
/// </summary>
public sealed record MessageSpend(string Event, string Channel, int N, int Parts, decimal Cost);

/// <summary>
/// A messaging top-up order with its status, reference and timestamps.
/// </summary>
public sealed record CreditOrder(
    string? Id,
    string Number,
    decimal Amount,
    string Status,
    string? Reference,
    DateTimeOffset? SubmittedAt,
    DateTimeOffset? PaidAt,
    DateTimeOffset? CreatedAt);

/// <summary>A ledger line against the messaging balance, described by its kind.</summary>
public sealed record CreditTopup(string Id, string Kind, decimal Amount, string? Note, DateTimeOffset CreatedAt);

/// <summary>
/// The tenant's messaging balance plus the spend log against it.
/// <see cref="Relayed"/> marks a relayed tenant.
/// </summary>
public sealed record MessagingAccount(
    MessagingAddon? Account,
    bool Active,
    decimal Balance,
    bool Relayed,
    IReadOnlyList<MessageSpend> Spent,
    decimal SpentTotal,
    int SentCount,
    IReadOnlyDictionary<string, int> Counts,
    IReadOnlyList<CreditOrder> Orders,
    IReadOnlyList<CreditTopup> Topups);
