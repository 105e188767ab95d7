using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;

namespace DraraRix.Desktop.ViewModels;

// One row of the catalogue chooser. A subject starts with standard maxima
// and pass marks, which the editor can then adjust.
public sealed partial class ExamSubjectRow : ObservableObject {
    private readonly ExamSubject subject;

    public ExamSubjectRow(ExamSubject s) => subject = s;

    public ExamSubject Subject => subject;
    public string Name => subject.Name;
    public string NameUr => subject.NameUr;

    [ObservableProperty] private bool _on = true;
    [ObservableProperty] private string _max = "100";
    [ObservableProperty] private string _pass = "33";
    [ObservableProperty] private bool _practical;
    [ObservableProperty] private string _pmax = "25";
    [ObservableProperty] private string _ppass = "8";

    /// <summary>
    /// Unparseable text clears the pass mark. Rounds up, so a maximum of 25 gives 8.25 and then 9,
    /// and 100 gives 33.
    /// </summary>
    private static string ThirtyThree(string max) {
        if (!decimal.TryParse(max, NumberStyles.Number,
            CultureInfo.InvariantCulture, out var m)) return "";
        return Math.Ceiling(m * 0.33m).ToString(CultureInfo.InvariantCulture);
    }

    // When the maximum changes, the pass mark is reset to thirty three
    // percent of it, rounded up.
    partial void OnMaxChanged(string value) => Pass = ThirtyThree(value);
    /// <summary>
    /// Editing the practical maximum overwrites any pass mark typed before it.
    /// </summary>
    partial void OnPmaxChanged(string value) => Ppass = ThirtyThree(value);

    /// <summary>
    /// Fields that do not parse as invariant numbers are sent as null, not zero.
    /// </summary>
    public ExamSubjectChoice Choice() {
        decimal? D(string v) => decimal.TryParse(v, NumberStyles.Number,
            CultureInfo.InvariantCulture, out var d) ? d : null;
        return new ExamSubjectChoice(
            On, D(Max), D(Pass), Practical, D(Pmax), D(Ppass));
    }
}
