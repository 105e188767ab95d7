using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>One asset's movement row.</summary>
public sealed record AssetRegisterRow(
    FixedAsset Asset,
    decimal Opening,
    decimal Additions,
    decimal Depreciation,
    decimal Disposed,
    decimal Closing,
    decimal? BookAtDisposal
);

/// <summary>
/// Year totals across all rows; Cost sits beside the movement columns and is not one of them.
/// </summary>
public sealed record AssetRegisterTotals(
    decimal Opening,
    decimal Additions,
    decimal Depreciation,
    decimal Disposed,
    decimal Closing,
    decimal Cost
);

/// <summary>
/// Movement sums for one asset category; N holds the number of assets counted in it.
/// </summary>
public sealed record AssetCategoryTotals(
    decimal Opening, decimal Additions, decimal Depreciation, decimal Disposed, decimal Closing, int N);

/// <summary>
/// A Fixed Asset Register for the year, summed per asset category.
/// </summary>
public sealed record AssetRegister(
    int Fy,
    IReadOnlyList<AssetRegisterRow> Rows,
    AssetRegisterTotals Totals,
    IReadOnlyDictionary<string, AssetCategoryTotals> Categories
);
