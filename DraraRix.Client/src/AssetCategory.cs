namespace DraraRix.Client;

/// <summary>
/// A depreciable fixed-asset category.
/// </summary>
public sealed record AssetCategory(string Label, string Method, decimal Rate);
