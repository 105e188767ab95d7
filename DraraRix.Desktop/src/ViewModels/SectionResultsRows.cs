using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A result-register column: a component and its maximum.</summary>
public sealed record SectionResultColumn(string Subject, string Component, string Title, string Max);

/// <summary>One register cell — the mark plus its tone.</summary>
public sealed record SectionResultCell(string Text, Brush Tone, bool Bold);

/// <summary>
/// One student's row of the results register. These members only arrange the
/// <see cref="StudentResult"/> figures for display.
/// </summary>
public sealed class SectionResultRow
{
    private readonly StudentResult r;
    private readonly IReadOnlyList<SectionResultColumn> columns;

    public SectionResultRow(StudentResult r, IReadOnlyList<SectionResultColumn> columns)
    {
        this.r = r;
        this.columns = columns;
    }

    public string Name => r.Name;
    public string NameUr => r.NameUr;
    public string Roll => r.RollNo ?? "";
    public string Admission => r.AdmissionNo;

    /// <summary>The mark-sheet cells, in the order of the column header.</summary>
    public IReadOnlyList<SectionResultCell> Cells =>
        columns.Select(c =>
        {
            // Only the first line matching both subject and component is shown, and a column with
            // no such line gets a grey dash, so the cell count always equals the column count.
            var line = r.Lines.FirstOrDefault(l => l.Subject == c.Subject && l.Component == c.Component);
            if (line is null) return new SectionResultCell("—", ExamFormat.Brush("Ink400Brush"), false);
            // Any status outside these four shows a dash rather than a letter.
            var text = line.Status switch
            {
                "entered" => ExamFormat.Num(line.Obtained),
                "absent" => "A",
                "exempt" => "E",
                "withheld" => "W",
                _ => "—",
            };
            // A failed line is red and bold whatever its status; otherwise entered marks are
            // darker than status letters.
            var tone = line.Result == "fail" ? "Red700Brush"
                     : line.Status == "entered" ? "Ink800Brush" : "Ink500Brush";
            return new SectionResultCell(text, ExamFormat.Brush(tone), line.Result == "fail");
        }).ToList();

    public string Total => $"{ExamFormat.Num(r.Obtained)} / {ExamFormat.Num(r.Max)}";
    public string Percentage => ExamFormat.Pct(r.Percentage);
    public string Grade => r.Grade ?? "—";
    public string Result => ExamFormat.ResultText(r.Result);
    public Brush ResultTone => ExamFormat.ResultTone(r.Result);
    /// <summary>
    /// Invariant culture keeps the position in Western digits whatever the UI culture; no position
    /// shows a dash.
    /// </summary>
    public string Position => r.Position?.ToString(CultureInfo.InvariantCulture) ?? "—";
}

/// <summary>A filter chip above the results register.</summary>
public sealed record SectionResultChip(string Id, string Label, bool Selected);
