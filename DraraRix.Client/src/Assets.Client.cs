using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>The fixed asset register page.</summary>
public sealed record FixedAssetsPage(
    AssetRegister Register,
    [property: JsonPropertyName("assets")] PagedList<AssetRegisterRow> List,
    int InUse,
    string Label,
    [property: JsonPropertyName("current_year")] int Current,
    string Category,
    IReadOnlyDictionary<string, AssetCategory> Categories,
    [property: JsonPropertyName("can_create")] bool CanRecord,
    bool CanApprove);

/// <summary>Inputs to record the inventory a leader bought — the form fields as typed strings;
/// only Name, Category, BoughtOn and Cost are required.</summary>
public sealed record NewFixedAsset(
    string Name, string Category, string BoughtOn, string Cost,
    string? Residual = null, string? Method = null, string? Rate = null,
    string? Location = null, string? Supplier = null, string Pay = "none");

/// <summary>The record/approve result: the asset id and what to go back with as a message.</summary>
public sealed record AssetSaved(string Id, string Message, string Template, IReadOnlyDictionary<string, string> Args);

/// <summary>The dispose result: the asset, the book value and the gain.</summary>
public sealed record AssetDisposed(string Id, decimal Book, decimal Gain, string Message, string Template, IReadOnlyDictionary<string, string> Args);
