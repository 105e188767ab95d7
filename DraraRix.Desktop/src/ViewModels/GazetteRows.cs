using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using DraraRix.Client;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One table cell of a gazette row. <see cref="Fail"/> marks
/// a failed subject.</summary>
public sealed record GazetteCell(string Text, bool Fail);

/// <summary>One subject column stat chip in the heading.</summary>
public sealed record GazetteSubjectItem(string Subject, string Max, string Average, string PassRate);

/// <summary>One ranked-registry row: roll number, one cell per subject,
/// totals, percentage, grade and result.</summary>
public sealed class GazetteRowItem
{
    private static readonly Dictionary<int, Brush> Medals = new()
    {
        [1] = Frozen("#D4A017"),
        [2] = Frozen("#9AA4B1"),
        [3] = Frozen("#B87333"),
    };

    /// <summary>
    /// Freezing lets one static brush be shared by every row and read across threads; an unfrozen
    /// brush would be tied to the thread that made it.
    /// </summary>
    private static SolidColorBrush Frozen(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

    public GazetteRowItem(GazetteRow r, IReadOnlyList<GazetteSubject> subjects, bool even)
    {
        R = r;
        Even = even;
        // Cells follow the order of the subjects list, not the student's lines, so every row lines
        // up under the same columns.
        Cells = subjects.Select(s => {
            var l = r.Lines.LastOrDefault(x => x.Subject == s.Subject);
            // A subject with no line gives an empty, non-failing cell; when several lines share a
            // subject, the last one wins. A mark shows as a number, otherwise the status shows
            // with underscores turned to spaces.
            return l is null ? new GazetteCell("", false) : new GazetteCell(l.Obtained is decimal o ? GazetteViewModel.N(o) : GazetteViewModel.Ucfirst(l.Status.Replace('_',' ')), l.Result == "fail");
        }).ToList();
    }

    public GazetteRow R { get; }
    public bool Even { get; }
    /// <summary>
    /// A row with no rank shows a dash rather than a number.
    /// </summary>
    public string Position => R.Position is int p ? p.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";

    /// <summary>Gold/silver/bronze rank tint for the top three ranks;
    /// null below rank 3.
    /// Static brushes — frozen, correctly shared, no leak.</summary>
    public Brush? Medal => R.Position is int p && Medals.TryGetValue(p, out var b) ? b : null;
    public bool IsMedal => Medal is not null;
    public string Roll => R.RollNo ?? "";
    public IReadOnlyList<GazetteCell> Cells { get; }
    public string Obtained => GazetteViewModel.N(R.Obtained);
    public string Max => " / " + GazetteViewModel.N(R.Max);
    /// <summary>
    /// The double percentage is widened to decimal so it shares the one number formatter; a missing
    /// value passes through as null.
    /// </summary>
    public string Percent => GazetteViewModel.N(R.Percentage is double v ? (decimal?)v : null);
    public string Grade => R.Grade ?? "—";
    public string ResultText => GazetteViewModel.Ucfirst(R.Result).ToUpperInvariant();
}
