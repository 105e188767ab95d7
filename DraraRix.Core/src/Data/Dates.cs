using System.Globalization;

namespace DraraRix.Core.Data;

/// <summary>DateOnly in the forms SQL parameters and screens use.</summary>
public static class Dates
{
    /// <summary>As a query parameter: midnight, which Npgsql sends for a <c>::date</c> cast.</summary>
    public static DateTime P(this DateOnly d) => d.ToDateTime(TimeOnly.MinValue);

    public static string Ymd(this DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Ym(this DateOnly d) => d.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>"March 2026".</summary>
    public static string MonthYear(this DateOnly d) => d.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
}
