using System;
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>Class strength bar - one row of the class strength chart.</summary>
public sealed record ClassStrengthRow(string Name, int N, int Girls);

/// <summary>
/// The 14 - day receipts chart: one point per day plus the headline
/// figures computed once on the server so each client agrees.
/// </summary>
public sealed record BriefingTrend(
    IReadOnlyList<BriefingDay> Points,
    decimal Total,
    int Receipts,
    decimal Previous,
    double? Change,
    BriefingDay Best,
    double Max);

/// <summary>Class strength (active students per class) plus the gender mix.</summary>
public sealed record BriefingStrength(
    IReadOnlyList<ClassStrengthRow> Rows,
    int Max,
    int Total,
    int Girls);

/// <summary>One "Latest activity" row, dressed for the screen.</summary>
public sealed record BriefingActivity(string Icon, string Tone, string Title, string Detail, string By, DateTimeOffset At, string Action, string? StudentId);

/// <summary>
/// Everything the Owner's dashboard needs, reduced on the server into the same
/// four places the dashboard draws from (attention alerts, the 14-day receipts
/// trend, class strength, latest activity). The server is the source of truth;
/// every client reads this one shape instead of re-deriving the reduction.
/// </summary>
public sealed record Briefing(
    DateTimeOffset Now,
    string Greeting,
    IReadOnlyList<BriefingAlert> Attention,
    BriefingTrend Trend,
    BriefingStrength Strength,
    IReadOnlyList<BriefingActivity> Activity);
