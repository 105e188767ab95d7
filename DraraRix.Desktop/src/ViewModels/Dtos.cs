using System;
using System.Collections.Generic;
using System.Text.Json;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One month of the fee calendar with a date → note map for the month.
/// </summary>
public sealed record CalendarMonth(DateOnly Month, IReadOnlyDictionary<DateOnly, string> Days);

/// <summary>
/// Marks is kept as display text, separate from the numeric Percent.
/// </summary>
public sealed record ResultLine(string Subject, string SubjectUr, string Marks, double Percent, bool Absent);

/// <summary>
/// Input is parsed with the invariant culture while output uses the interface culture, so month
/// abbreviations follow the chosen language; null input yields an empty string.
/// </summary>
public static class Dates
{
	/// <summary>
	/// Reformat an ISO yyyy-MM-dd date as dd MMM yyyy for display. Values that don't
	/// parse are returned unchanged.
	/// </summary>
	public static string Short(string? ymd) =>
		System.DateOnly.TryParse(ymd, System.Globalization.CultureInfo.InvariantCulture, out var d)
			? d.ToString("dd MMM yyyy", L.Instance.Culture)
			: ymd ?? "";
}
