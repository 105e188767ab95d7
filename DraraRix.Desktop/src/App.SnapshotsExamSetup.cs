/*
 * Drives the exam screens through the shell and renders each state into the ExamShots folder: the
 * exams list, a published term exam's progress, a combined result, the grade-scale list and
 * editor, a new combined-result form with sample weights, and Urdu versions. Each method resolves
 * the shell, main window and view models from the service provider, navigates with OpenAsync or
 * ShowAsync, then calls Render. SnapshotExamsAsync records the demo exam's id in the examId field.
 * The Urdu pass calls SnapshotProgressAsync, and calls SnapshotMarksAsync only when paperId is
 * set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DraraRix.Client;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop;

/// <summary>
/// Screen-capture modes for operator support and documentation: exams,
/// grade scales and combined results.
/// </summary>
public partial class App
{
    private async Task SnapshotExamsAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;
        var api = _services!.GetRequiredService<DraraRixApi>();

        // Exams list.
        await shell.OpenAsync("exams");
        await Render(window, dir, ExamShots, "01-exams-list.png", full: true);

        // When the current page is not the exams hub, examId keeps its earlier value. Otherwise it
        // becomes null if the hub has no data or no exam named DemoExamName.
        if (shell.Page is ExamsViewModel hub)
        {
            examId = hub.Data?.Exams.FirstOrDefault(e => e.Name == DemoExamName)?.Id;
        }

        // Open the progress of a published term exam, then the combined result.
        var page = await api.ExamsAsync();
        // Takes the first exam of kind "term" with a published version above zero. Without one the
        // method returns here, so the combined-result shot is skipped as well.
        var term = page.Exams.FirstOrDefault(e => e.Kind == "term" && e.PublishedVersion > 0);
        if (term is null) return;

        var progress = _services!.GetRequiredService<ExamDetailViewModel>();
        // ExamId is set before ShowAsync so the page already knows its exam when the shell shows
        // it.
        progress.ExamId = term.Id;
        await shell.ShowAsync(progress);
        await Render(window, dir, ExamShots, "14-progress-published-first-term.png", full: true);

        var combinedExam = page.Exams.FirstOrDefault(e => e.Kind == "combined");
        if (combinedExam is not null)
        {
            var combined = _services!.GetRequiredService<ExamDetailViewModel>();
            combined.ExamId = combinedExam.Id;
            await shell.ShowAsync(combined);
            await Render(window, dir, ExamShots, "15-combined-result.png", full: true);
        }
    }

    private async Task SnapshotGradeScalesAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;
        var scales = _services!.GetRequiredService<GradeScalesViewModel>();

        await shell.ShowAsync(scales);
        await Render(window, dir, ExamShots, "16-grade-scales.png");

        var first = scales.Scales.FirstOrDefault();
        if (first is not null)
        {
            scales.Edit(first);
            await Render(window, dir, ExamShots, "17-edit-grade-scale.png");
        }
    }

    private async Task SnapshotCombinedFormAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;
        var combined = _services!.GetRequiredService<ExamCombinedViewModel>();

        await shell.ShowAsync(combined);
        // Takes the first two exams that are not class tests. The weights are filled only when two
        // were found, and 30 plus 70 totals 100.
        var terms = combined.Exams.Where(e => e.Exam.Kind != "class_test").Take(2).ToList();
        if (terms.Count == 2) { terms[0].Weight = "30"; terms[1].Weight = "70"; }
        await Render(window, dir, ExamShots, "18-combined-result-new.png");
    }

    private async Task SnapshotExamsUrduAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        // Toggle once from the English look the argument already produced.
        shell.ToggleLanguageCommand.Execute(null);
        // The finally block toggles the language back even if a capture throws, so the next step
        // starts in the language it expects.
        try
        {
            await shell.OpenAsync("exams");
            await Render(window, dir, ExamShots, "19-exams-list-urdu.png", full: true);
            await SnapshotProgressAsync(dir);
            await Render(window, dir, ExamShots, "20-exam-progress-urdu.png", full: true);
            // The marks capture runs only when paperId was set earlier. With a null id there is no
            // paper to open.
            if (paperId is not null)
            {
                await SnapshotMarksAsync(dir);
                await Render(window, dir, ExamShots, "21-marks-urdu.png", full: true);
            }
        }
        finally { shell.ToggleLanguageCommand.Execute(null); }
    }

}
