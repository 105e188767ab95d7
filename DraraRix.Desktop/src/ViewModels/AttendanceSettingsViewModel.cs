using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The one setting an admin keeps coming back to: whether a
/// student is marked once a day by the class teacher, or by each of the
/// day's teachers as its period begins.</summary>
public sealed partial class AttendanceSettingsViewModel : ObservableObject, IPage
{
	private readonly DraraRixApi _api;

	public AttendanceSettingsViewModel(DraraRixApi api)
	{
		_api = api;
		// These defaults are shown until LoadAsync returns; if the load fails, they stay.
		Mode = "daily";
		TimetableOn = true;
	}

	public string Key => "attendance-settings";
	public string Title => "Attendance & apps";
	public string Subtitle => "How students’ attendance is taken at this school";

	[ObservableProperty]
	private string mode;

	partial void OnModeChanged(string value)
	{
		OnPropertyChanged(nameof(Daily));
		OnPropertyChanged(nameof(Period));
	}

	public bool Daily => Mode == "daily";
	public bool Period => Mode == "period";

	[ObservableProperty]
	private bool timetableOn;

	/// <summary>
	/// PeriodLocked is derived from TimetableOn, so it must be raised by hand.
	/// </summary>
	partial void OnTimetableOnChanged(bool value) => OnPropertyChanged(nameof(PeriodLocked));

	/// <summary>Period-by-period marking has nothing to run against until
	/// the school's week is on the timetable.</summary>
	public bool PeriodLocked => !TimetableOn;

	[ObservableProperty]
	private string? error;

	[ObservableProperty]
	private string? status;

	[ObservableProperty]
	private bool busy;

	public async Task LoadAsync()
	{
		Error = null;
		try
		{
			var page = await _api.AttendanceModeAsync();
			Mode = page.Mode;
			TimetableOn = page.TimetableOn;
		}
		catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
	}

	[RelayCommand]
	private async Task ChooseAsync(string? mode)
	{
		// A null choice, a request already running, or the current mode sends nothing.
		if (mode is null || Busy || mode == Mode) return;
		Busy = true;
		Error = null;
		Status = null;
		try
		{
			await _api.SetAttendanceModeAsync(mode);
			// Mode changes only after the server accepts. On failure, the previous mode stays
			// selected.
			Mode = mode;
			Status = L.Instance.Get(mode == "period"
				? "Attendance is now taken period by period. The day’s attendance is worked out from the periods."
				: "Attendance is now taken once a day, by each class teacher.");
		}
		catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
		finally { Busy = false; }
	}
}
