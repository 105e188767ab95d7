using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A fixed asset in the register, with its year's movement and the form for one more.</summary>
public sealed partial class AssetItem : ObservableObject
{
    public AssetItem(AssetRegisterRow r,
        IReadOnlyDictionary<string, AssetCategory> categories,
        bool canRecord, bool canApprove)
    {
        Row = r;
        CanRecord = canRecord;
        CanApprove = canApprove;

        var a = r.Asset;
        // Invariant culture keeps a dot as the decimal mark; 12.5 shows as "12.5" and 10 as "10".
        var rate = a.Rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // An unknown category code falls back to the raw code, which is still passed through
        // translation.
        CategoryLabel = L.Instance.Get(categories.TryGetValue(a.Category, out var c) ? c.Label : a.Category);
        // An empty or missing location adds no separator, so no doubled " · " appears.
        Rest = " · " + CategoryLabel
            + (a.Location is { Length: > 0 } l ? " · " + l : "")
            + " · " + L.T(a.Method == "straight" ? ":rate% straight line" : ":rate% reducing",
                ("rate", rate));
        // The form starts from the current name and location so an unchanged field records nothing
        // new.
        _newName = a.Name;
        _newLocation = a.Location ?? "";
    }

    public AssetRegisterRow Row { get; }
    private FixedAsset A => Row.Asset;

    /// <summary>This person records movements.</summary>
    public bool CanRecord { get; }

    /// <summary>This person approves.</summary>
    public bool CanApprove { get; }

    public string Name => A.Name;
    public string Code => A.Code;
    public string CategoryLabel { get; }

    /// <summary>Category and where it sits — the second line under the name.</summary>
    public string Rest { get; }

    public bool Disposed => A.Status == "disposed";

    /// <summary>When it left the register, and at what.</summary>
    public string DisposedLine => Disposed && A.DisposedOn is { } d
        ? L.T("Off the register :date · :note", ("date", AccountsFormat.D(d, "d MMM yyyy")),
            ("note", A.DisposalNote ?? ""))
            + (A.DisposalAmount is > 0m ? " · " + AccountsFormat.Rs(A.DisposalAmount.Value) : "")
        : "";

    public string Bought => AccountsFormat.D(A.BoughtOn, "d MMM yyyy");
    public string Cost => AccountsFormat.W(A.Cost);

    // Year-by-year cells. A new asset shows "new" rather than an opening
    // balance, because there is no opening value this year.
    public string Opening => Row.Opening > 0 ? AccountsFormat.W(Row.Opening)
        : Row.Additions > 0 ? L.Instance.Get("new") : "—";
    /// <summary>
    /// Zero depreciation shows a dash rather than a zero amount.
    /// </summary>
    public string Depreciation => Row.Depreciation > 0 ? AccountsFormat.W(Row.Depreciation) : "—";
    /// <summary>
    /// A disposed asset has no book value, so its closing figure is hidden.
    /// </summary>
    public string Book => Disposed ? "—" : AccountsFormat.W(Row.Closing);

    /// <summary>There is somewhere to type for this person on this row.</summary>
    public bool CanManage => !Disposed && (CanRecord || CanApprove);

    [ObservableProperty] private bool _manageOpen;

    /// <summary>What to record for this asset.</summary>
    [ObservableProperty] private string _newName;
    [ObservableProperty] private string _newLocation;
    /// <summary>
    /// The date of leaving defaults to today, but it may be cleared to null.
    /// </summary>
    [ObservableProperty] private DateTime? _offOn = DateTime.Today;
    [ObservableProperty] private string _fetched = "";
    /// <summary>
    /// The destination of sale proceeds starts as cash.
    /// </summary>
    [ObservableProperty] private string _into = "cash";
    [ObservableProperty] private string _whatHappened = "";
}
