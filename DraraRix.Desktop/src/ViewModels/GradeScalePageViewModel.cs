namespace DraraRix.Desktop.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

/// <summary>One coloured, proportional band of a grade-scale visual.
/// <paramref name="Tone"/> is the band's colour; <paramref name="Tip"/> is the hover.</summary>
public sealed record GradeScaleSegment(
    string Grade, double Weight, Brush Tone, string Tip);

/// <summary>One row of the grade-scale list — <paramref name="Scale"/> is the exam-engine payload;
/// the rest is localised presentation over it.</summary>
public sealed class GradeScaleRow(GradeScale s)
{
    private static readonly string[] Tones =
    ["#0F766E", "#0D9488", "#14B8A6", "#0EA5E9", "#38BDF8",
     "#FBBF24", "#F59E0B", "#F97316", "#F87171", "#EF4444", "#DC2626", "#B91C1C"];
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public GradeScale Scale { get; } = s;
    public string Name => L.Instance.Get(Scale.Name);
    /// <summary>
    /// Zero and one exam have fixed phrases; any other count is substituted into the plural phrase.
    /// </summary>
    public string Meta => (Scale.Exams switch
    {
        0 => L.Instance.Get("Not used by an exam yet"),
        1 => L.Instance.Get("Used by 1 exam"),
        _ => L.T("Used by :count exams", ("count", Scale.Exams)),
    }) + " · " + L.T(":n bands", ("n", Scale.Bands.Count));

    /// <summary>The proportional bar, lowest band → highest.</summary>
    public IReadOnlyList<GradeScaleSegment> Segments
    {
        get
        {
            var out_ = new List<GradeScaleSegment>();
            for (int k = Scale.Bands.Count, i = 0; i < k; i++)
            {
                // Bands are stored highest first, so walking the index backwards draws the bar
                // lowest to highest; the colour still follows each band's stored position.
                var b = Scale.Bands[k - 1 - i];
                // A band ends where the next higher band starts, and the top band ends at 100. For
                // example, with A from 80 and B from 60, B spans 60–80 and A spans 80–100.
                var top = k - i - 2 >= 0 ? Scale.Bands[k - i - 2].Min : 100m;
                // Out-of-order thresholds would give a negative span, so it is clamped to zero.
                var w = (double)Math.Max(0m, top - b.Min);
                // Only the first 12 stored bands get a palette colour; any further bands share the
                // grey.
                var tone = (k - 1 - i) < Tones.Length ? Tones[k - 1 - i] : "#9AA8BA";
                // A floor weight of 3 keeps zero-width or very narrow bands visible and hoverable.
                out_.Add(new GradeScaleSegment(b.Grade, Math.Max(w, 3),
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString(tone)),
                    $"{b.Grade} · {b.Min.ToString("0.##", Inv)}–{top.ToString("0.##", Inv)}%" +
                    (string.IsNullOrEmpty(b.Remark) ? "" : " · " + b.Remark)));
            }
            return out_;
        }
    }

    /// <summary>The bands in the scale's order, one line each: grade · from n% · remark (the remark
    /// through <c>L</c>).</summary>
    public IReadOnlyList<GradeScaleLegend> Legend => Scale.Bands.Select(b => new GradeScaleLegend(
        b.Grade, b.Min.ToString("0.##", Inv) + "%+",
        string.IsNullOrEmpty(b.Remark) ? "" : " · " + L.Instance.Get(b.Remark))).ToList();
}

/// <summary>The legend's one line.</summary>
public sealed record GradeScaleLegend(string Grade, string From, string Remark);

/// <summary>One band draft — all text.</summary>
public sealed partial class GradeScaleBandRow : ObservableObject
{
    [ObservableProperty]
    private string _grade = "", _min = "", _remark = "";
}
