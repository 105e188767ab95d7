using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DraraRix.Client;

/// <summary>The issue-ID-cards page for a section: roster, layout, preview, branding, permissions, and recent issues.</summary>
public sealed record IdCardsPage(IReadOnlyList<CardSection> Sections, string Section, IReadOnlyList<CardStudent> Students,
    JsonElement Layout, IReadOnlyDictionary<string, string> Preview, JsonElement Branding, string PreviewVerifyUrl,
    bool CanIssue, bool CanDesign, IReadOnlyList<CardIssueLog> Recent);
/// <summary>A card template's layout, lifecycle status, and publish versions.</summary>
public sealed record CardDesign(JsonElement Layout, string Status, int? Version, int? PublishedVersion, DateTimeOffset? PublishedAt);
/// <summary>A built-in starting layout you can apply to the designer.</summary>
public sealed record CardPreset(string Key, string Name, string Description, JsonElement Layout);
/// <summary>A placeholder token usable in field text.</summary>
public sealed record CardToken(string Key, string Label);

/// <summary>Everything the card designer needs: the design, presets, tokens, branding, and sample.</summary>
public sealed record CardDesigner(CardDesign Design, IReadOnlyList<CardPreset> Presets, IReadOnlyList<CardToken> Tokens,
    IReadOnlyDictionary<string, string> Sample, JsonElement Branding, string SampleVerifyUrl);
