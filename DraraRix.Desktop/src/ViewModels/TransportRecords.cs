/*
 * Turns transport records from the client into view-model rows for route tiles, riders, stop
 * blocks, stop edits and waiting riders. The read-only cards compute their display text from the
 * wrapped record each time a property is read, and translate labels through L.Instance or L.T.
 * Vehicle-kind and trip codes missing from the lookup dictionaries fall back to the raw code. The
 * observable classes add UI state: a rider's removal confirmation, a waiting rider's open form,
 * and the stop form's text fields.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One route tile: where it runs, how full it is.</summary>
public sealed class TransportRouteCard(TransportRoute r, IReadOnlyDictionary<string, string> kinds)
{
	public TransportRoute R { get; } = r;
	public string Id => R.Id;
	public string Meta =>
		L.Instance.Get(kinds.GetValueOrDefault(R.VehicleKind, R.VehicleKind))
		+ (R.VehicleNo is { Length: > 0 } reg ? " · " + reg : "")
		+ (R.IsActive ? "" : " · " + L.Instance.Get("not running"));
	/// <summary>
	/// Rounds riders over capacity and caps the result at 100. A capacity of zero or less gives 0,
	/// so there is no division. For example, 17 riders on 20 seats gives 85.
	/// </summary>
	public int Percent => R.Capacity <= 0 ? 0 : Math.Min(100, (int)Math.Round(R.Riders * 100.0 / R.Capacity));
	/// <summary>
	/// 100 is "full" and 85 to 99 is "near", so the 85 above reads "near".
	/// </summary>
	public string Fill => Percent is >= 100 ? "full" : Percent >= 85 ? "near" : "ok";
	public IReadOnlyList<string> Stops => R.Stops.Select(static s => s.Name).ToList();
	public bool NoStops => R.Stops.Count == 0;
	/// <summary>
	/// Shows the translated "No driver" when the name is null, and adds the phone only when it is
	/// non-empty.
	/// </summary>
	public string Driver => (R.DriverName ?? L.Instance.Get("No driver")) + (R.DriverPhoneDisplay is { Length: > 0 } p ? " · " + p : "");
	public string Fee => SvcText.Rs(R.MonthlyFee);
}

/// <summary>One rider on a route.</summary>
public sealed partial class TransportRiderItem(TransportRider x, IReadOnlyDictionary<string, string> trips) : ObservableObject
{
	public TransportRider X { get; } = x;
	public string Meta => X.AdmissionNo + " · " + X.Section;
	public string Phone => X.GuardianPhoneDisplay ?? SvcText.Phone(X.GuardianPhone);
	/// <summary>
	/// A trip of "both" shows nothing. Other codes go through the trips map and are then
	/// translated.
	/// </summary>
	public string Trip => X.Trip != "both" ? L.Instance.Get(trips.GetValueOrDefault(X.Trip, X.Trip)) : "";
	public string Fee => SvcText.N(X.MonthlyFee);
	public string Ask => L.T("Stop transport for :name from today? No transport fee from next month.", ("name", X.FullName));
	[ObservableProperty] private bool _confirming;
}

/// <summary>One stop on the board: name, times, fee, and who rides to it.</summary>
public sealed class TransportStopBlock(TransportStop s, decimal routeFee, IEnumerable<TransportRiderItem> riders)
{
	public TransportStop S { get; } = s;
	public string Sequence => S.Sequence.ToString(CultureInfo.InvariantCulture);
	/// <summary>
	/// The stop's own fee wins when it is set; otherwise the route fee is shown.
	/// </summary>
	public string Times => L.T("pick-up :pickup · drop :drop · :fee/mo", ("pickup", SvcText.Clock(S.PickupAt)), ("drop", SvcText.Clock(S.DropAt)), ("fee", SvcText.Rs(S.MonthlyFee ?? routeFee)));
	/// <summary>
	/// The riders are copied once at construction, so Empty reflects that snapshot.
	/// </summary>
	public IReadOnlyList<TransportRiderItem> Riders { get; } = [.. riders];
	public bool Empty => Riders.Count == 0;
}

/// <summary>One stop while drawing the route: everything is text until the form posts.</summary>
public sealed partial class TransportStopEdit : ObservableObject
{
	public string? Id { get; init; }
	[ObservableProperty] private string _name = "";
	[ObservableProperty] private string _pickupAt = "";
	[ObservableProperty] private string _dropAt = "";
	[ObservableProperty] private string _monthlyFee = "";
	[ObservableProperty] private bool _first;
	[ObservableProperty] private bool _last;
}

/// <summary>A rider waiting for a seat, with the papers to put them on.</summary>
public sealed partial class TransportWalkerItem(TransportWalker w) : ObservableObject
{
	public TransportWalker W { get; } = w;
	public string Meta => W.AdmissionNo + " · " + W.Section;
	[ObservableProperty] private bool _open;
	[ObservableProperty] private SvcOption? _stop;
	[ObservableProperty] private string _trip = "both";
	/// <summary>
	/// A new waiting rider starts on today's date for both trips.
	/// </summary>
	[ObservableProperty] private DateTime? _startsOn = SvcText.Today;
	[ObservableProperty] private string _fee = "";
}
