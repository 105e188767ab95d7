using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace DraraRix.Desktop;

public partial class App
{
    /// <summary>
    /// Records the Exams flow: the create form filled, the created exam,
    /// its progress, marks entered and submitted, a paper approved, the
    /// exam published, section results and printed result cards, remarks
    /// and conduct, the exam summary, and a stale marks save refused.
    /// </summary>
    /// <remarks>
    /// Each step records its failures next to the snapshots and the
    /// remaining steps still run.
    /// </remarks>
    private async Task ShotExams(ShellViewModel shell, MainWindow window, string dir)
    {
        // These ids are shared by all steps. If an earlier step fails, they stay null and later
        // steps pass null on.
        string? examId = null;
        string? paperId = null;
        string? sectionId = null;

        // Each step cares only about its own failures.
        async Task Try(string name, Func<Task> run)
        {
            try { await run(); }
            catch (Exception ex)
            {
                File.AppendAllText(
                    Path.Combine(dir, "snapshot-errors.txt"),
                    $"[exams: {name}] {ex}{Environment.NewLine}");
            }
        }

        // The error the page displays rather than one thrown from a command.
        void Note(string name, string error)
        {
            // A null or empty error writes nothing.
            if (!string.IsNullOrEmpty(error))
            {
                File.AppendAllText(
                    Path.Combine(dir, "snapshot-errors.txt"),
                    $"[exams: {name}] {error}{Environment.NewLine}");
            }
        }

        async Task Open()
        {
            var detail = _services.GetRequiredService<ExamDetailViewModel>();
            detail.ExamId = examId;
            await shell.ShowAsync(detail);
        }

        async Task<MarksViewModel> Marks()
        {
            var page = _services.GetRequiredService<MarksViewModel>();
            page.PaperId = paperId;
            await shell.ShowAsync(page);
            return page;
        }

        // The create form: kind, start date, one subject with its max and
        // pass marks, and a single section.
        await Try("create form", async () =>
        {
            var form = _services.GetRequiredService<ExamNewViewModel>();
            await shell.ShowAsync(form);

            form.Name = DemoExamName;
            form.Kind = "class_test";
            // Pakistan wall-clock date (UTC+5).
            form.StartsOn = DateTime.UtcNow.AddHours(5).Date;
            foreach (var subject in form.Subjects)
            {
                // Only the subject coded MATH stays on; every other subject is switched off.
                subject.On = subject.Subject.Code == "MATH";
                if (subject.On)
                {
                    subject.Max = "25";
                    subject.Pass = "8";
                }
            }
            form.AllSections = false;
            // If "Class 5 A" is absent, the first section is used; with no sections, none is
            // picked.
            var section = form.Sections.FirstOrDefault(s => s.Label == "Class 5 A")
                          ?? form.Sections.FirstOrDefault();
            if (section is not null)
            {
                section.On = true;
            }

            await Render(window, dir, ExamShots, "02-new-exam-filled.png", captureProcess: true);

            // The exam is created only once; later runs of this step still fill the form and take
            // the shot.
            if (examId is null)
            {
                await form.CreateAsync();
                Note("create", form.Error);
                // Creation counts as successful only when the shell has moved to the detail page;
                // otherwise examId stays null.
                if (shell.Page is ExamDetailViewModel created)
                {
                    examId = created.ExamId;
                    await Render(window, dir, ExamShots, "03-exam-created.png", captureProcess: true);
                }
            }
        });

        await Try("detail", async () =>
        {
            await Open();
            if (shell.Page is not ExamDetailViewModel detail)
            {
                return;
            }

            // The later steps use the first paper and section the detail page carries.
            paperId = detail.Papers.FirstOrDefault()?.Id;
            sectionId = detail.Sections.FirstOrDefault()?.Id;
            await Render(window, dir, ExamShots, "04-exam-progress.png", captureProcess: true);
        });

        // Two thirds of the roll filled for the entry shot, then every row
        // filled and the marks submitted.
        await Try("marks entry", async () =>
        {
            var marks = await Marks();
            // When the paper is already locked, only the submitted shot is taken and entry is
            // skipped.
            if (marks.Locked)
            {
                await Render(window, dir, ExamShots, "06-marks-submitted.png", captureProcess: true);
                return;
            }

            for (var i = 0; i < marks.Rows.Count; i++)
            {
                // Integer division: with 10 rows, 10*2/3 is 6, so rows 0 to 5 are filled and the
                // rest stay blank.
                marks.Rows[i].Value = i < marks.Rows.Count * 2 / 3 ? SampleMark(i) : "";
            }

            // A value above the maximum on the third row.
            if (marks.Rows.Count > 2)
            {
                // The value 30 is above the maximum of 25 set on the create form. It is
                // overwritten by the loop below before saving.
                marks.Rows[2].Value = "30";
            }

            await Render(window, dir, ExamShots, "05-marks-entry.png", captureProcess: true);

            for (var i = 0; i < marks.Rows.Count; i++)
            {
                marks.Rows[i].Value = SampleMark(i);
            }

            await marks.SaveAsync(submit: true);
            Note("submit marks", marks.Error);
            await Render(window, dir, ExamShots, "06-marks-submitted.png", captureProcess: true);
        });

        await Try("approve", async () =>
        {
            // The detail page is reopened so the paper states reflect the submitted marks.
            await Open();
            if (shell.Page is not ExamDetailViewModel detail)
            {
                return;
            }

            // Only a paper the page reports as approvable is approved; if there is none, no
            // approval shot is taken.
            var submitted = detail.Papers.FirstOrDefault(p => p.CanApprove);
            if (submitted is null)
            {
                return;
            }

            await detail.ApproveAsync(submitted);
            Note("approve", detail.Error);
            await Render(window, dir, ExamShots, "07-paper-approved.png", captureProcess: true);
        });

        // Publishes only an exam that is not yet published and is ready to be.
        await Try("publish", async () =>
        {
            // No page is opened here, so this step works on whatever page the approve step left
            // showing.
            if (shell.Page is not ExamDetailViewModel detail)
            {
                return;
            }

            if (!detail.Published && detail.PublishReady)
            {
                await detail.PublishAsync();
                Note("publish", detail.Error);
            }

            await Render(window, dir, ExamShots, "08-results-published.png", captureProcess: true);
        });

        await Try("section results", async () =>
        {
            var results = _services.GetRequiredService<SectionResultsViewModel>();
            results.ExamId = examId;
            results.SectionId = sectionId;
            await shell.ShowAsync(results);
            await Render(window, dir, ExamShots, "09-section-results.png", captureProcess: true);

            // The printed result cards, moved off-screen at a fixed size.
            var sheet = await results.PrintCardsAsync();
            if (sheet is not null)
            {
                sheet.WindowStartupLocation = WindowStartupLocation.Manual;
                sheet.Left = -4000;
                sheet.Top = 0;
                sheet.Width = 1100;
                sheet.Height = 1000;
                await Render(sheet, dir, ExamShots, "10-result-cards-print.png");
                sheet.Close();
            }
            // This is noted after the print attempt, so any error raised while printing is
            // recorded too.
            Note("result cards", results.Error);
        });

        await Try("remarks and conduct", async () =>
        {
            // Remarks and conduct for the section.
            var remarks = _services.GetRequiredService<RemarksViewModel>();
            remarks.ExamId = examId;
            remarks.SectionId = sectionId;
            await shell.ShowAsync(remarks);
            await Render(window, dir, ExamShots, "11-remarks-and-conduct.png");
        });

        await Try("summary", async () =>
        {
            // The summary of the whole exam.
            var summary = _services.GetRequiredService<ExamSummaryViewModel>();
            summary.ExamId = examId;
            await shell.ShowAsync(summary);
            await Render(window, dir, ExamShots, "12-exam-summary.png", captureProcess: true);
        });

        // A save against an older lock version is expected to be refused as stale.
        await Try("stale marks refused", async () =>
        {
            var marks = await Marks();
            // Lowering the version makes the save claim an older version than the one just loaded.
            marks.LockVersion -= 1;
            marks.Reason = "Re-totalled answer script";
            await marks.SaveAsync(submit: false);
            await Render(window, dir, ExamShots, "13-marks-stale-refused.png", captureProcess: true);
            if (!marks.Stale)
            {
                // When the page shows no error, the note says "saved", since the save was not
                // refused.
                Note("stale save", "expected stale_marks, got: " + (marks.Error ?? "saved"));
            }
        });
    }
}
