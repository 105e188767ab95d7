namespace DraraRix.Client;

/// <summary>One campus's column in a comparison of campuses.</summary>
public sealed record ComparisonColumn(
    ComparisonCampus Campus,
    int Students,
    int Admissions,
    decimal Collected,
    int Receipts,
    decimal Billed,
    double? CollectionRate,
    decimal Outstanding,
    decimal PerStudent,
    double? Attendance,
    int AttendanceDays,
    double? PassRate,
    int Results,
    double? AvgPercentage);

/// <summary>The campus identity on a <see cref="ComparisonColumn"/>.</summary>
public sealed record ComparisonCampus(string Id, string Name, string Code);
