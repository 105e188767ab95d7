using System.Collections.Generic;
using System.Linq;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One row of the import result table. Before the import it shows the row's own state and
/// errors. Once there is a result it shows the outcome and the failure's reason.
/// </summary>
public sealed record ImportRowItem(ImportRow R, ImportRowResult? Result)
{
    /// <summary>
    /// A missing key and a null value both read as "", so callers only test for length.
    /// </summary>
    private string D(string key) => R.Data.TryGetValue(key, out var v) ? v ?? "" : "";

    public int    Line => R.Row;
    public string Name => D("full_name")    is { Length: > 0 } n ? n : "—";
    /// <summary>
    /// Without an admission number this shows a localised note instead. The father's name is added
    /// after " · " only when one is present.
    /// </summary>
    public string Sub  => (D("admission_no") is { Length: > 0 } a ? a : L.Instance.Get("number assigned on import")) + (D("father_name") is { Length: > 0 } f ? " · " + f : "");
    /// <summary>
    /// Trim drops the gap when class or section is empty.
    /// </summary>
    public string ClassText => (D("class") + " " + D("section")).Trim();
    public string Family    => D("family_code");
    /// <summary>
    /// The first character must be a digit, so a sign, a leading space or a currency symbol shows
    /// "—". The invariant culture reads "1,250.50" as 1250.50 whatever the machine's locale is.
    /// </summary>
    public string Opening => D("opening_balance") is { Length: > 0 } b && char.IsDigit(b[0]) && decimal.TryParse(b, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? Pkr.Format(v) : "—";

    /// <summary>Tone for the badge — the outcome once there is one, the row's own state until.</summary>
    public string Tone => Result is null ? R.Status switch { "new" => "primary", "existing" => "muted", "duplicate" => "warning", _ => "danger" }
        : Result.Status switch { "imported" => "success", "failed" => "danger", _ => "muted" };

    /// <summary>
    /// Unknown row states show "Problem" and unknown result states show "Skipped", matching the
    /// danger and muted tones.
    /// </summary>
    public string BadgeText => L.Instance.Get(Result is null
        ? (R.Status switch { "new" => "New", "existing" => "Already on file", "duplicate" => "Possible duplicate", _ => "Problem" })
        : (Result.Status switch { "imported" => "Imported", "failed" => "Failed", _ => "Skipped" }));

    /// <summary>The tick — only on the rows that were imported.</summary>
    public bool ImportedTick => Result?.Status == "imported";

    /// <summary>What the row says — the result's message once there is one, else the row's own errors.</summary>
    public IReadOnlyList<string> Notes =>
        Result is not null
            ? (string.IsNullOrEmpty(Result.Message) ? new List<string>() : new List<string> { L.Instance.Get(Result.Message) })
            : R.Errors.Select(L.Instance.Get).ToList();

    /// <summary>True while the notes are the row's own errors rather than an import result.</summary>
    public bool NotesAreErrors => Result is null;
}
