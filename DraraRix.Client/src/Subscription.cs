/*
 * Immutable positional records carry catalog plans, add-ons and usage counts as plain data, with
 * no behavior or validation.
 */
namespace DraraRix.Client;

/// <summary>One plan in the subscription catalog.</summary>
public sealed record SubscriptionPlan(
    string Code, string Name,
    int? Monthly, int? Yearly,
    int? Campuses, int? Students,
    bool Highlight,
    string? Blurb,
    bool Public,
    IReadOnlyList<string> Features,
    int? Lifetime = null,
    string Edition = "cloud");

/// <summary>
/// Unlike the plan record's defaulted Edition, this Edition must always be passed, and Yearly may
/// be null.
/// </summary>
public sealed record SubscriptionAddon(string Code, string Name, string Edition, int? Yearly, string? Blurb, bool Public);
/// <summary>
/// Value equality means two usages with the same student and campus counts compare equal.
/// </summary>
public sealed record SubscriptionUsage(int Students, int Campuses);
