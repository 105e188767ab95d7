using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>One lesson the solver could not fit.</summary>
public sealed record AutoFillUnplaced(string Subject, int Missing, string Reason);

/// <summary>Outcome of the auto-fill + solve run.</summary>
public sealed record AutoFillResult(int Placed, IReadOnlyList<AutoFillUnplaced> Unplaced);

/// <summary>The auto-filled grid together with the run outcome.</summary>
public sealed record AutoFilledGrid(
    IReadOnlyList<int> Days,
    IReadOnlyList<GridPeriod> Periods,
    IReadOnlyDictionary<string, IReadOnlyList<GridCell>> Cells,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Clashes,
    [property: JsonPropertyName("autofill")] AutoFillResult Result);
