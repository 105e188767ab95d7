using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>
/// DefaultPlan and DefaultPeriod are plain strings, and nothing here checks that they match a plan
/// Code or an entry in Periods.
/// </summary>
public sealed record SignUpEdition(string Edition, string Name, string Line,
    IReadOnlyList<string> Points, IReadOnlyList<string> Periods,
    string DefaultPlan, string DefaultPeriod, IReadOnlyList<SignUpPlan> Plans);
public sealed record SignUpPlan(string Code, string Name, string Blurb, bool Highlight,
    SignUpLimits Limits, IReadOnlyList<SignUpPrice> Prices);
/// <summary>
/// Each limit may be null, so readers must handle null rather than treat it as zero.
/// </summary>
public sealed record SignUpLimits(int? Campuses, int? Students, int? Devices);
/// <summary>
/// Amount may be null, leaving only the Label to show for that period.
/// </summary>
public sealed record SignUpPrice(string Period, int? Amount, string Label);
public sealed record SchoolPreset(string Code, string Name, IReadOnlyList<string> Classes);

/// <summary>
/// What a visitor may choose on the sign-up page – the editions on sale, the
/// plans in each (with the points and billing periods those cover), the trial
/// length, and the sample school structures.
/// </summary>
public sealed partial record SignUpChoices(IReadOnlyList<SignUpEdition> Editions,
    int TrialDays, IReadOnlyList<SchoolPreset> Presets);
