/*
 * Holds the per-student rows of a promotion plan and the radio options under each. A row's Choice
 * is its one selected action, and each option reads and writes it through a back-reference to the
 * row. When Choice changes, the row makes every option re-raise IsChecked, so the old selection
 * turns off as the new one turns on. Options come from a key-to-label map, filtered by whether a
 * next class exists.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One of the outcomes a student can have in a promotion plan.</summary>
public sealed class PromotionOption : ObservableObject
{
    private readonly PromotionRow _row;
    /// <summary>Untranslated; Text translates it on every read.</summary>
    private readonly string _label;

    public PromotionOption(PromotionRow row, string key, string label)
    {
        _row = row;
        _label = label;
        Key = key;
    }

    public string Key { get; }
    public string Text => L.Instance.Get(_label);
    /// <summary>The server's suggestion.</summary>
    public bool IsProposal => _row.S.Proposal == Key;
    public bool Enabled => _row.CanPlan;
    public bool IsChecked
    {
        get => _row.Choice == Key;
        // Setting false is ignored; a radio turns off only when a sibling sets Choice to its own
        // key.
        set { if (value) _row.Choice = Key; }
    }

    /// <summary>The Choice changed under one of the siblings — re-read whether this radio is on.</summary>
    public void Refresh() => OnPropertyChanged(nameof(IsChecked));
}

/// <summary>One student's line in the plan.</summary>
public sealed partial class PromotionRow : ObservableObject
{
    [ObservableProperty]
    private string _choice;

    public PromotionRow(PromotionStudent s, bool hasNextClass, bool canPlan,
        IReadOnlyDictionary<string, string> actions)
    {
        S = s;
        CanPlan = canPlan;
        // The field is set directly because setting the property would run OnChoiceChanged before
        // Options exists.
        _choice = s.Action;
        // "Promote" means nothing in the last class: offer graduation instead.
        Options = actions
            .Where(a => a.Key != "promote" || hasNextClass)
            .Where(a => a.Key != "graduate" || !hasNextClass)
            .Select(a => new PromotionOption(this, a.Key, a.Value))
            .ToList();
    }

    public PromotionStudent S { get; }
    public bool CanPlan { get; }
    public IReadOnlyList<PromotionOption> Options { get; }
    public string Sub => S.AdmissionNo + (string.IsNullOrEmpty(S.RollNo) ? "" : " · " + L.T("roll :n", ("n", S.RollNo)));

    public string SavedText => L.Instance.Get("saved");

    public bool HasResult => S.Result is not null;
    public string ResultTone => S.Result?.Result ?? "";
    /// <summary>
    /// Example: result "pass" with 72.5 reads "Pass · 72.5%" once translated; 80 shows as "80%"
    /// because "0.#" drops a zero decimal.
    /// </summary>
    public string ResultText => S.Result is { } r
        ? L.Instance.Get(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(r.Result ?? ""))
            + (r.Percentage is { } p ? " · " + p.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%" : "")
        : "";
    public string AttendanceText => S.Attendance is { } a ? a.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%" : "—";
    /// <summary>Attendance below 75%.</summary>
    public bool LowAttendance => S.Attendance is < 75;
    /// <summary>
    /// A null payable counts as not owing and is shown as zero.
    /// </summary>
    public bool Owes => S.Payable is > 0;
    public string PayableText => Pkr.Format(S.Payable ?? 0);

    partial void OnChoiceChanged(string value)
    {
        foreach (PromotionOption o in Options)
        {
            o.Refresh();
        }
    }
}
