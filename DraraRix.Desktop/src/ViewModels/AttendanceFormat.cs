using System.Globalization;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>How a moment or a calendar date is put into words for this
/// screen. Kept in one place so every column of the table and every
/// summary tile reads the same way — a pupil's 8:42 PM arrival is
/// really only useful when the admin can see that it is evening.</summary>
public static class AttendanceFormat
{
	// Everyone here is on one campus clock; showing the school's time
	// keeps "when did this teacher upload" readable no matter where in
	// the world the machine making the call happens to be.
	private static readonly TimeSpan Karachi = TimeSpan.FromHours(5);

	/// <summary>"5:48", the way it is written for a child.</summary>
	public static string Clock(string hhmm)
		=> TryTime(hhmm, out var t) ? (t.Hour % 12 == 0 ? 12 : t.Hour % 12) + ":" + t.Minute.ToString("00", CultureInfo.InvariantCulture) : (hhmm ?? "");

	/// <summary>"5:48 PM". An arrival just after the school day started at
	/// 5:48 PM is a different thing altogether.</summary>
	public static string ClockAmPm(string hhmm)
		=> TryTime(hhmm, out var t) ? Clock(hhmm) + (t.Hour < 12 ? " AM" : " PM") : (hhmm ?? "");

	/// <summary>The calendar date a register belongs to. The API hands it
	/// over as "2026-05-17", sometimes with a time stuck on the end.</summary>
	public static DateOnly Date(string ymd)
		=> DateOnly.ParseExact(ymd[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture);

	/// <summary>Thursday, 14 May 2026.</summary>
	public static string LongDate(string ymd) => Date(ymd).ToString("dddd, dd MMMM yyyy", L.Instance.Culture);

	/// <summary>Any of the fixed patterns, in the app's own language.</summary>
	public static string Format(string ymd, string pattern) => Date(ymd).ToString(pattern, L.Instance.Culture);

	/// <summary>The school's day, on its own clock.</summary>
	public static DateTime Now
	{
		// This is always the fixed +5 offset, whatever the machine's own zone is.
		get
		{
			var utc = DateTimeOffset.UtcNow; utc = utc.ToOffset(Karachi);
			// The returned DateTime carries no offset; it is the school's wall-clock reading.
			return utc.DateTime;
		}
	}

	/// <summary>"09:30" of someone else's submission time, put on the
	/// school's own clock.</summary>
	public static DateTimeOffset InKarachi(DateTimeOffset t) => t.ToOffset(Karachi);

	/// <summary>"3 minutes ago" / "2 hours ago" — enough to see whether a
	/// teacher uploaded the day in front of them or forgot until now.</summary>
	public static string Ago(DateTimeOffset when)
	{
		// A negative span means a time in the future. Past keeps the sign, and only the magnitude
		// picks the unit.
		var span = DateTimeOffset.UtcNow - when;
		var past = span.TotalSeconds >= 0;
		var secs = Math.Abs(span.TotalSeconds);
		// A month is counted as 30 days and a year as 365. For example, 90,000 s gives 1 day and
		// 3,000,000 s gives 1 month.
		var (n, unit) = secs < 60 ? ((int)secs, "second")
			: secs < 3600 ? (((int)(secs / 60)), "minute")
			: secs < 86_400 ? (((int)(secs / 3600)), "hour")
			: secs < 604_800 ? (((int)(secs / 86_400)), "day")
			: secs < 2_592_000 ? (((int)(secs / 604_800)), "week")
			: secs < 31_536_000 ? (((int)(secs / 2_592_000)), "month")
			: (((int)(secs / 31_536_000)), "year");
		// Anything under a second is shown as 1 rather than 0.
		n = Math.Max(1, n);
		if (L.Instance.IsUrdu) return n.ToString(CultureInfo.InvariantCulture) + " " + unit switch
		{
			"second" => "سیکنڈ",
			"minute" => "منٹ",
			"hour" => "گھنٹے",
			"day" => "دن",
			"week" => "ہفتے",
			"month" => "ماہ",
			_ => "سال",
		} + (past ? " قبل" : " بعد");
		// The English text adds "s" for every n except 1.
		return $"{n} {unit}{(n == 1 ? "" : "s")}{(past ? " ago" : " from now")}";
	}

	// A phone reports this as hh:mm; a pencil-written jadwal doesn't.
	// When there is nothing to format, the text is shown as it came.
	private static bool TryTime(string? hhmm, out TimeOnly t)
	{
		t = default;
		// Text shorter than 4 characters is rejected. Longer text is cut to its first 5
		// characters, so "09:30:15" reads as 09:30.
		return hhmm is { Length: >= 4 } && TimeOnly.TryParse(hhmm.Length > 5 ? hhmm[..5] : hhmm, CultureInfo.InvariantCulture, out t);
	}
}
