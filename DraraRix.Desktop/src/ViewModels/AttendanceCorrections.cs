/*
 * Drives the attendance-correction queue. AttendanceCorrectionsViewModel fetches one page from the
 * API and turns it into pending and decided rows. Each AttendanceCorrectionRow holds display text
 * and a decide callback pointing back at the view model. Approve or Return sends the decision,
 * reloads the whole list, then shows the server's message. A search of the decided history resets
 * the pager, which fetches again through the same path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using System.Collections.ObjectModel;
using System.Globalization;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// From and To capitalise the key before looking it up, so "absent" is looked up as "Absent". Line
/// and ToLower look up the raw key.
/// </summary>
public sealed class AttendanceChangeChip
{
	private readonly CorrectionItem _item;

	public AttendanceChangeChip(CorrectionItem i) { _item = i; }

	public string Name => _item.Name;
	public string From => L.Instance.Get(Cap(_item.From));
	public string To => L.Instance.Get(Cap(_item.To));
	public string FromKey => _item.From;
	public string ToKey => _item.To;
	public string Line => _item.Name + ": " + L.Instance.Get(_item.From) + " → ";
	public string ToLower => L.Instance.Get(_item.To);

	/// <summary>
	/// An empty key comes back unchanged, so s[0] is never read past the end.
	/// </summary>
	private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}

public sealed partial class AttendanceCorrectionRow : ObservableObject
{
	private readonly CorrectionRow _row;
	/// <summary>
	/// Comes from the owning view model, so the row itself never calls the API.
	/// </summary>
	private readonly Func<AttendanceCorrectionRow, bool, Task> _decide;

	public AttendanceCorrectionRow(CorrectionRow c, Func<AttendanceCorrectionRow, bool, Task> decide)
	{
		_row = c;
		_decide = decide;
		Items = c.Items.Select(i => new AttendanceChangeChip(i)).ToList();
	}

	public CorrectionRow Row => _row;

	/// <summary>
	/// A null EntryId marks a daily register; otherwise the period number and subject are shown.
	/// </summary>
	public string Title => _row.Section + " · " + AttendanceFormat.Format(_row.Date, "ddd dd MMM")
		+ " · " + (_row.EntryId == null ? L.Instance.Get("Daily register") : L.T("Period :n", ("n", _row.PeriodNo)) + " " + _row.Subject);

	public string Meta => L.T("Requested by :name", ("name", _row.Requester))
		+ (_row.CreatedAt is { } t ? " · " + AttendanceFormat.InKarachi(t).ToString("dd MMM, hh:mm tt", L.Instance.Culture) : "");

	public string Reason => _row.Reason;
	public IReadOnlyList<AttendanceChangeChip> Items { get; }
	public string Register => _row.Section;
	public string RegisterMeta => AttendanceFormat.Format(_row.Date, "dd MMM") + " · " + (_row.EntryId == null ? L.Instance.Get("Daily") : "P" + _row.PeriodNo) + " · " + _row.Requester;

	/// <summary>
	/// Only the status "approved" counts as applied; any other status reads as "Returned".
	/// </summary>
	public bool Applied => _row.Status == "approved";
	public string DecisionText => L.Instance.Get(Applied ? "Applied" : "Returned");
	public string DecisionMeta => _row.Decider + (_row.DecisionNote is { Length: > 0 } n ? " — " + n : "");

	// ── decide ────────────────────────────────────────────────────

	[ObservableProperty]
	private string note = "";

	[ObservableProperty]
	private bool busy;

	/// <summary>
	/// CanReturn depends on both Note and Busy, so each change re-raises it. For example, the note
	/// " ok " trims to "ok", which is two characters, so Return stays disabled.
	/// </summary>
	partial void OnNoteChanged(string value) => OnPropertyChanged(nameof(CanReturn));
	partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanReturn));

	// Approving is the normal way to finish a correction, so it is the
	// one-click action; returning needs a reason, so it is held until
	// there is one.
	public bool CanReturn => Note.Trim().Length >= 3 && !Busy;

	[RelayCommand]
	private Task ApproveAsync() => _decide(this, true);

	[RelayCommand]
	private Task ReturnAsync() => _decide(this, false);
}

/// <summary>The class teacher's approve / return-with-a-reason queue, with
/// the before→after shown for every change so the decision is never
/// actually blind.</summary>
public sealed partial class AttendanceCorrectionsViewModel : ObservableObject, IPage
{
	private readonly DraraRixApi _api;

	public AttendanceCorrectionsViewModel(DraraRixApi api)
	{
		_api = api;
		Pending = new ObservableCollection<AttendanceCorrectionRow>();
		Done = new ObservableCollection<AttendanceCorrectionRow>();
	}

	public string Key => "corrections";
	public string Title => "Attendance corrections";
	public string Subtitle => CanDecide
		? "Changes to submitted registers — approve or return each one; before and after are always kept"
		: "Your correction requests and what was decided";
	public ObservableCollection<AttendanceCorrectionRow> Pending { get; }
	public ObservableCollection<AttendanceCorrectionRow> Done { get; }
	public string PendingCount => Pending.Count.ToString(CultureInfo.InvariantCulture);
	/// <summary>
	/// Stays false before the first load, so the empty message does not flash up while data is
	/// still coming.
	/// </summary>
	public bool NothingWaiting => Loaded && Pending.Count == 0;

	[ObservableProperty]
	private bool canDecide;

	partial void OnCanDecideChanged(bool value) => OnPropertyChanged(nameof(Subtitle));

	[ObservableProperty]
	private string? error;

	[ObservableProperty]
	private string? status;

	[ObservableProperty]
	private bool loaded;

	// ── decided history ──────────────────────────────────────────
	[ObservableProperty]
	private string query = "";

	/// <summary>
	/// The reset is not awaited; each edit to the search box starts a new fetch.
	/// </summary>
	partial void OnQueryChanged(string value) => _ = Pager.ResetAsync();

	private ListPager? _pager;
	public ListPager Pager => _pager ??= new ListPager(FetchAsync);

	/// <summary>True when there is some history to look back over, or a
	/// search is under way.</summary>
	public bool HasHistory => Pager.Total > 0 || Query.Trim().Length > 0;

	private PageQuery DecidedQuery
	{
		get
		{
			// The empty with copies the pager's query, so setting Q never changes the pager's own.
			// A search made only of spaces is sent as null.
			var q = Pager.Query with { };
			var text = Query.Trim();
			q = q with { Q = text.Length == 0 ? null : text };
			return q;
		}
	}

	public Task LoadAsync() => Pager.ReloadAsync();

	private async Task FetchAsync(CancellationToken ct)
	{
		Error = null;
		try
		{
			var page = await _api.CorrectionsAsync(DecidedQuery, ct);
			// A fetch that was cancelled by a newer one drops its result.
			if (ct.IsCancellationRequested) return;

			// Only the decided list is paged; the pending rows come back whole on each fetch.
			Pager.Apply(page.Decided, page.Decided.Items.Count);
			CanDecide = page.CanDecide;
			Pending.Clear();
			foreach (var p in page.Pending) Pending.Add(new(p, DecideAsync));
			Done.Clear();
			foreach (var d in page.Decided.Items) Done.Add(new(d, DecideAsync));
			Loaded = true;
			// These are computed properties, so their change notifications are raised by hand.
			OnPropertyChanged(nameof(PendingCount));
			OnPropertyChanged(nameof(NothingWaiting));
			OnPropertyChanged(nameof(HasHistory));
		}
		catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
	}

	private async Task DecideAsync(AttendanceCorrectionRow row, bool approve)
	{
		// Stops a double click from sending two decisions.
		if (row.Busy) return;
		row.Busy = true;
		Error = null;
		try
		{
			// A blank or all-space note is sent as null.
			var done = await _api.DecideCorrectionAsync(row.Row.Id, approve, row.Note.Trim() is { Length: > 0 } n ? n : null);
			// The reload rebuilds every row, so this row object is dropped; the finally block
			// still clears its Busy flag.
			await LoadAsync();
			Status = L.Error(done.Message, done.Template, done.Args);
		}
		catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
		finally { row.Busy = false; }
	}
}
