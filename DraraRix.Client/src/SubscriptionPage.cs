/*
 * Holds everything a subscription page shows in one immutable record: the current plan and state,
 * trial and paid-through dates, usage, invoices, any pending plan change, selectable plans,
 * payment details and announcements.
 */
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Callers may omit the trailing parameters, which default to Edition "cloud", Lifetime false,
/// Reaches true, and null Addons and AddonChoices; AddonChoices reads and writes under the JSON
/// name addon_catalogue.
/// </summary>
public sealed record SubscriptionPage(
    SubscriptionPlan Plan, string State, DateTimeOffset? TrialEndsAt, string? PaidThrough,
    int? TrialDaysLeft, SubscriptionUsage Usage,
    IReadOnlyList<SubscriptionInvoice> Invoices, PlanChangeRequest? Request,
    IReadOnlyList<SubscriptionPlan> Plans, PayTo PayTo, IReadOnlyList<Announcement> Announcements,
    string Edition = "cloud", bool Lifetime = false,
    IReadOnlyDictionary<string, string>? Addons = null,
    bool Reaches = true,
    [property: JsonPropertyName("addon_catalogue")] IReadOnlyList<SubscriptionAddon>? AddonChoices = null);
