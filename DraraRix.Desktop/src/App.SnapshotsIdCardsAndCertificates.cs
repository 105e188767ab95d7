using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using QRCoder;

namespace DraraRix.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Records the ID cards flow: issuing by class, the printed A4 sheet
    /// front and mirrored back, the issued badges, the card designer and
    /// the issue page in Urdu.
    /// </summary>
    private async Task ShotIdCards(ShellViewModel shell, MainWindow window, string dir)
    {
        await shell.OpenAsync("id-cards");
        await Render(window, dir, "08-id-cards", "01-issue-by-class.png", captureProcess: true);

        if (shell.Page is IdCardsViewModel cards && cards.Students.Count > 0)
        {
            // Only the first nine students stay picked.
            foreach (var student in cards.Students.Skip(9))
            {
                // The first nine are not set to true; they keep whatever picked state they already
                // had.
                student.Picked = false;
            }

            // Issue cards for the picked students; the sheet prints from the
            // snapshots the response carries.
            var issued = await _services.GetRequiredService<DraraRix.Client.DraraRixApi>().IssueCardsAsync(
                cards.Students.Where(s => s.Picked).Select(s => s.S.Id));

            // The print window is moved off-screen at a fixed size before it is captured.
            var sheet = await cards.PrintAsync(issued.SnapshotIds);
            sheet.WindowStartupLocation = WindowStartupLocation.Manual;
            // -4000 keeps the window outside the visible desktop, and the fixed size makes every
            // run produce images of the same dimensions.
            sheet.Left = -4000;
            sheet.Top = 0;
            sheet.Width = 1280;
            sheet.Height = 1000;
            await Render(sheet, dir, "08-id-cards", "02-print-a4-sheet-front.png");
            // The back page is reached only by moving the viewer to its next page, so this must
            // come after the front shot.
            sheet.Viewer.NextPage();
            await Render(sheet, dir, "08-id-cards", "03-print-a4-sheet-back-mirrored.png");
            sheet.Close();

            // Reload so the page shows the cards just issued.
            await cards.LoadAsync();
            await Render(window, dir, "08-id-cards", "04-issued-badges.png");
        }
        await shell.ShowAsync(_services.GetRequiredService<CardDesignerViewModel>());

        await Render(window, dir, "08-id-cards", "06-designer.png", captureProcess: true);
        if (shell.Page is CardDesignerViewModel designer)
        {
            // The first box whose label holds the {name} placeholder is used; when there is none,
            // the selection and back-side shots are skipped.
            var first = designer.Boxes.FirstOrDefault(b => b.Label.Contains("{name}"));
            if (first is not null)
            {
                // SelectCommand takes the box id, not the box itself.
                designer.SelectCommand.Execute(first.Id);
                await Render(window, dir, "08-id-cards", "07-designer-element-selected.png", captureProcess: true);

                designer.ShowSideCommand.Execute("back");
                await Render(window, dir, "08-id-cards", "08-designer-back.png", captureProcess: true);
            }
        }

        // The issue page again in the other language, then switch back.
        shell.ToggleLanguageCommand.Execute(null);
        // The page is opened again after the toggle, so the shot shows a page loaded after the
        // switch.
        await shell.OpenAsync("id-cards");
        await Render(window, dir, "08-id-cards", "05-issue-by-class-urdu.png");
        // Toggling a second time restores the language for the steps that follow.
        shell.ToggleLanguageCommand.Execute(null);
    }

    /// <summary>
    /// Records the certificates page: the register, the leaving form, the
    /// bonafide form with its purpose, the printed bonafide certificate, a
    /// printed leaving certificate, and the register afterwards.
    /// </summary>
    private async Task ShotCertificates(ShellViewModel shell, MainWindow window, string dir)
    {
        await shell.OpenAsync("certificates");
        await Render(window, dir, "09-certificates", "01-register.png");

        var api = _services.GetRequiredService<DraraRix.Client.DraraRixApi>();
        // Only active students are fetched, one page of 20. With none, the method returns at once
        // and the remaining certificate shots, including the register afterwards, are not taken.
        var page = await api.StudentsAsync(new StudentFilters(Status: "active", PerPage: 20));

        var someone = page.Rows.FirstOrDefault();
        if (someone is null)
        {
            return;
        }

        var form = _services.GetRequiredService<CertificateFormViewModel>();
        form.StudentId = someone.Id;
        // The kind is set before ShowAsync, so the form first appears as a leaving form.
        form.Kind = "leaving";
        await shell.ShowAsync(form);
        await Render(window, dir, "09-certificates", "02-issue-leaving-form.png", captureProcess: true);

        await form.PickKindCommand.ExecuteAsync("bonafide");
        form.Purpose = "Opening a bank account";
        // Purpose is set after PickKindCommand has finished, so the switch to bonafide cannot
        // leave it behind.
        await Render(window, dir, "09-certificates", "03-issue-bonafide-form.png");

        // The certificate is issued straight through the API, so the form on screen is never
        // submitted.
        var issued = await api.IssueCertificateAsync(someone.Id, new NewCertificate(
            Kind: "bonafide",
            Conduct: "Good",
            Purpose: "Opening a bank account"));

        var printer = _services.GetRequiredService<DocumentPrinter>();
        var window1 = await DocumentWindow.OpenAsync(window, printer, issued.SnapshotId);
        window1.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
        window1.Left = -4000;
        window1.Top = 0;
        window1.Width = 1100;
        window1.Height = 1250;
        await Render(window1, dir, "09-certificates", "04-bonafide-print.png");
        window1.Close();

        // An issued leaving certificate, reopened from its own snapshot.
        var recall = await api.CertificatesAsync("leaving");
        // This is the first issued leaving certificate in the list, which need not belong to the
        // student used above.
        var slc = recall.Rows.FirstOrDefault(r => r.Status == "issued");
        if (slc is not null)
        {
            var window2 = await DocumentWindow.OpenAsync(window, printer, slc.SnapshotId);
            window2.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            window2.Left = -4000;
            window2.Top = 0;
            window2.Width = 1100;
            window2.Height = 1250;
            await Render(window2, dir, "09-certificates", "05-slc-print.png");
            window2.Close();
        }

        // The register is reopened so the shot includes the certificate issued above.
        await shell.OpenAsync("certificates");
        await Render(window, dir, "09-certificates", "06-register-after.png");
    }

    /// <summary>
    /// Records the exam documents of a published exam: a single result
    /// card and the whole class batch, the result gazette and its print,
    /// the date sheet and its print, the roll number slips, and the gazette
    /// and date sheet pages in Urdu.
    /// </summary>
    private async Task ShotExamDocs(ShellViewModel shell, MainWindow window, string dir)
    {
        var api = _services.GetRequiredService<DraraRix.Client.DraraRixApi>();
        var printer = _services.GetRequiredService<DocumentPrinter>();

        var exams = (await api.ExamsAsync()).Exams.Where(e => e.Status == "published").ToList();
        // This lookup sits outside any Try, so if no single published exam exists the whole method
        // stops before any exam document shot.
        var published = exams.FirstOrDefault(e => e.Kind != "combined")
                        ?? throw new InvalidOperationException("the seed has no published single exam");

        // A step that throws is recorded next to the snapshots and the rest still run.
        async Task Try(string what, Func<Task> run)
        {
            try { await run(); }
            catch (Exception ex)
            {
                // Errors are appended, so the file gathers entries from every failing step.
                await File.AppendAllTextAsync(
                    Path.Combine(dir, "snapshot-errors.txt"),
                    $"examdocs {what}: {ex}{Environment.NewLine}");
            }
        }

        await Try("result cards", async () =>
        {
            var batch = await api.ResultCardsAsync(published.Id);
            if (batch.Documents.Count == 0)
            {
                return;
            }

            var single = await ExamDocsPrintWindow.OpenDocumentAsync(window, printer, batch.Documents[0]);
            PlaceOffScreen(single, width: 1100, height: 1250);
            await Render(single, dir, DocShots, "03-result-card.png");
            single.Close();

            var whole = ExamDocsPrintWindow.Open(window, api, batch.Documents, L.Instance.Get("Result cards") + " · " + batch.Title);
            PlaceOffScreen(whole, width: 1100, height: 1000);
            await Render(whole, dir, ExamShots, "42-result-cards-whole-class.png");
            whole.Close();
        });

        await Try("gazette", async () =>
        {
            var page = _services.GetRequiredService<GazetteViewModel>();
            page.ExamId = published.Id;
            await shell.ShowAsync(page);
            await Render(window, dir, ExamShots, "40-result-gazette.png", captureProcess: true);

            var gazette = await page.PrintAsync();
            if (gazette is not null)
            {
                PlaceOffScreen(gazette, width: 1280, height: 940);
                // The same window is rendered twice, once into each folder.
                await Render(gazette, dir, DocShots, "04-result-gazette.png");
                await Render(gazette, dir, ExamShots, "41-result-gazette-print.png");
                gazette.Close();
            }

            shell.ToggleLanguageCommand.Execute(null);
            // A fresh view model is resolved for the Urdu shot instead of reusing the one shown
            // above.
            var urdu = _services.GetRequiredService<GazetteViewModel>();
            urdu.ExamId = published.Id;
            await shell.ShowAsync(urdu);
            await Render(window, dir, ExamShots, "46-result-gazette-urdu.png", captureProcess: true);

            shell.ToggleLanguageCommand.Execute(null); // back to English for the rest
        });

        // The date sheet and slips use the single exam with the most candidates.
        await Try("date sheet and slips", async () =>
        {
            DateSheetPage? candidate = null;
            foreach (var exam in exams.Where(e => e.Kind != "combined"))
            {
                DateSheetPage sheet;
                try
                {
                    // Exams whose date sheet request fails with an ApiException are skipped rather
                    // than failing the whole step.
                    sheet = await api.DateSheetAsync(exam.Id);
                }
                catch (DraraRix.Client.Http.ApiException)
                {
                    continue; // no date sheet for this exam
                }

                // Most candidates wins; fewer missing breaks ties.
                if (candidate is not null && (sheet.Candidates.Count, -sheet.Missing)
                        .CompareTo((candidate.Candidates.Count, -candidate.Missing)) <= 0)
                {
                    continue;
                }

                candidate = sheet;
            }

            if (candidate is null)
            {
                return;
            }

            var dates = _services.GetRequiredService<DateSheetViewModel>();
            dates.ExamId = candidate.Exam.Id;
            await shell.ShowAsync(dates);

            // When no paper has a date yet and the exam starts in the future,
            // plan one paper a day from the start date, skipping Sundays.
            if (dates.Classes.Count > 0
                && dates.Classes.All(c => c.Lines.All(l => l.NoDate))
                && dates.CanEdit
                && DateOnly.TryParse(candidate.Exam.StartsOn, out var from)
                && from > DateOnly.FromDateTime(DateTime.Today))
            {
                // Planning runs only when the page is editable, has at least one class, no paper
                // has a date, and the start date parses and is later than today.
                foreach (var block in dates.Classes)
                {
                    // Each class block starts again from the start date, so every class gets its
                    // own run of days from the same first day.
                    var day = from.ToDateTime(TimeOnly.MinValue);
                    foreach (var line in block.Lines)
                    {
                        // This skips any Sunday before a paper is placed. If the start is a
                        // Saturday, the first paper sits on Saturday and the second moves from
                        // Sunday to Monday.
                        while (day.DayOfWeek == DayOfWeek.Sunday)
                        {
                            day = day.AddDays(1);
                        }
                        line.SitsOn = day;
                        line.StartsAt = "09:00";
                        line.EndsAt = "12:00";
                        line.Room = "Exam hall";
                        // The day moves on only after a paper has taken it, so each paper in a
                        // block gets a different day.
                        day = day.AddDays(1);
                    }
                }
                // The plan is saved before the shot, so the page and the later print show the
                // stored dates.
                await dates.SaveAsync();
            }
            await Render(window, dir, ExamShots, "43-date-sheet.png", captureProcess: true);

            // The sheet prints only when at least one paper has a date.
            if (dates.Classes.Any(c => c.Lines.Any(l => !l.NoDate)))
            {
                var sheet = await dates.PrintDateSheetAsync();
                if (sheet is not null)
                {
                    PlaceOffScreen(sheet, width: 1100, height: 1250);
                    await Render(sheet, dir, DocShots, "05-date-sheet.png");
                    await Render(sheet, dir, ExamShots, "44-date-sheet-print.png");
                    sheet.Close();
                }
            }

            if (dates.HasCandidates)
            {
                // The second section when there is one, else the current choice.
                dates.SlipSection = dates.SlipSections.Skip(1).FirstOrDefault() ?? dates.SlipSection;
                var slips = await dates.PrintSlipsAsync();
                if (slips is not null)
                {
                    PlaceOffScreen(slips, width: 1100, height: 1250);
                    await Render(slips, dir, DocShots, "06-roll-number-slips.png");
                    await Render(slips, dir, ExamShots, "45-roll-number-slips.png");
                    slips.Close();
                }
            }

            shell.ToggleLanguageCommand.Execute(null);
            var urdu = _services.GetRequiredService<DateSheetViewModel>();
            urdu.ExamId = candidate.Exam.Id;
            await shell.ShowAsync(urdu);
            await Render(window, dir, ExamShots, "47-date-sheet-urdu.png", captureProcess: true);
            shell.ToggleLanguageCommand.Execute(null);
        });
    }
}
