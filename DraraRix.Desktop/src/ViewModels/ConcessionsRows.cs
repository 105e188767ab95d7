/*
 * Turns a concession row into display text: the value as a percent or a rupee amount, dates in the
 * current culture, and whether it has ended. CanEnd is fixed at construction, while Confirming is
 * an observable per-row flag.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using static DraraRix.Desktop.Support.L;

namespace DraraRix.Desktop.ViewModels;

public sealed record ConcessionStudent(string Id, string Name, string Class)
{
    public string Text => string.IsNullOrWhiteSpace(Class) ? Name : $"{Name} · {Class}";
}

/// <summary>
/// One concession for display, with a row-local "confirming this one?" flag.
/// </summary>
public sealed partial class ConcessionItem : ObservableObject
{
    /// <summary>
    /// Endable only when granting is allowed and the row has no end date yet.
    /// </summary>
    public ConcessionItem(ConcessionRow r, bool canGrant) { R = r; CanEnd = canGrant && r.EffectiveTo is null; }

    public ConcessionRow R { get; }
    public string Sub => $"{R.Class} · {R.AdmissionNo}";
    /// <summary>
    /// Percent wins when present, so 12.5 shows "12.5%". Otherwise Amount is used, with null as 0,
    /// and any "Rs " is stripped so the prefix appears once.
    /// </summary>
    public string ValueText => R.Percent is { } p ? $"{p.ToString("0.##", CultureInfo.InvariantCulture)}%" : "Rs " + Pkr.Format(R.Amount ?? 0).Replace("Rs ", "");
    public string KindText => Instance.Get(R.KindLabel);
    public string ApprovedText => string.IsNullOrWhiteSpace(R.ApprovedByName) ? "" : T("approved by :name", ("name", R.ApprovedByName!));

    public string FromText => Day(R.EffectiveFrom);
    public string ToText => R.EffectiveTo is { } d ? T("to :date", ("date", Day(d))) : "";
    /// <summary>
    /// Ordinal comparison of yyyy-MM-dd strings orders like dates. A row ending today is not yet
    /// Ended.
    /// </summary>
    public bool Ended => R.EffectiveTo is { } d && string.CompareOrdinal(d, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) < 0;
    public bool CanEnd { get; }
    [ObservableProperty] private bool _confirming;

    /// <summary>
    /// Text that does not parse is shown as given.
    /// </summary>
    private static string Day(string ymd) => DateOnly.TryParse(ymd, CultureInfo.InvariantCulture, out var d)
        ? d.ToString("d MMM yyyy", Instance.Culture) : ymd ?? "";
}
