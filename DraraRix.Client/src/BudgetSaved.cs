using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>Saved-banner payload for the budget page.</summary>
public sealed record BudgetSaved(
    int                              Changed,
    BudgetYear                       Year,
    string                           Message,
    string                           Template,
    IReadOnlyDictionary<string, string> Args);

/// <summary>One page's worth of the dense heads tree.</summary>
public sealed record HeadsPage(AccountHeads Heads, bool CanEdit);

/// <summary>Saved-banner payload for heads page.</summary>
public sealed record HeadSaved(
    string                           Id,
    AccountHeads                     Heads,
    string                           Message,
    string                           Template,
    IReadOnlyDictionary<string, string> Args);
