/*
 * Drives the app through scripted screenshot sweeps: the list screens, the sidebar menu, the
 * monthly fee screens and the diary, notices and promotion screens, each also captured in Urdu.
 * Every sweep creates its output folder and wraps each step group in a local Case helper that
 * appends any exception to snapshot-errors.txt in that folder and moves on. Case groups run in
 * order and share the shell's state: the signed-in account, the current page, the language and the
 * saved menu layout all carry from one group into the next. For that reason, groups that switch to
 * Urdu switch back before they finish.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop;

public partial class App
{
    /// <summary>
    /// Captures the students list through paging, English, numeric and Urdu searches, then opens,
    /// searches and captures every other list screen. Each list gets its own Case, so a screen that
    /// fails to open or cast does not stop the screens after it.
    /// </summary>
    private static async Task ShootLists(MainWindow window, ViewModels.ShellViewModel shell, string dir)
    {
        // CreateDirectory does nothing if the folder already exists, so repeated runs write into
        // the same folder and keep adding to the same error file.
        Directory.CreateDirectory(dir);

        // Any exception from run is appended to the error file with the case name in front, and
        // the sweep continues. An exception thrown while writing that file is not caught here.
        async Task Case(string name, Func<Task> run)
        {
            try { await run(); }
            catch (Exception ex)
            {
                File.AppendAllText(Path.Combine(dir, "snapshot-errors.txt"),
                    $"[lists: {name}] {ex}{Environment.NewLine}");
            }
        }
        // Fixes the capture category to ListShotsDir, so each call only supplies a file name and
        // whether to capture the full page.
        Task Snap(string name, bool full = false) => Render(window, dir, ListShotsDir, name, full);

        await Case("students", async () =>
        {
            await shell.OpenAsync("students");
            // The cast assumes that opening "students" leaves a StudentsViewModel as the page. Any
            // other page type throws, and Case records it.
            var page = (ViewModels.StudentsViewModel)shell.Page;
            await Snap("01-students-page-1.png", full: true);
            // The pager is asked for page 3 directly, so the second capture shows a page other
            // than the first.
            await page.Pager.GoCommand.ExecuteAsync(3);
            await Snap("02-students-page-3.png", full: true);
            await SearchAndWaitAsync(page, "ali");
            await Snap("03-students-search-ali.png", full: true);
            await SearchAndWaitAsync(page, "39");
            await Snap("04-students-search-number-39.png", full: true);
            // Clearing the search before going to page 2 means the Urdu search below does not run
            // on top of the numeric filter.
            await SearchAndWaitAsync(page, "");
            await page.Pager.GoCommand.ExecuteAsync(2);

            // Urdu search returns Urdu names, not just the romanized ones.
            shell.ToggleLanguageCommand.Execute(null);
            await SearchAndWaitAsync(page, "علي");
            await Snap("05-students-search-urdu-ur.png", full: true);
            // Toggling back and clearing the search leaves English and an unfiltered students list
            // for the Visit cases that follow.
            shell.ToggleLanguageCommand.Execute(null);
            await SearchAndWaitAsync(page, "");
        });

        // Every other list, opened, searched and captured.
        async Task Visit(string key, string query, string file)
        {
            await shell.OpenAsync(key);
            // An empty query skips the search and captures the screen as it opens. Every call
            // below passes a non-empty query.
            if (query.Length > 0) await SearchAndWaitAsync(shell.Page, query);
            await Snap(file, full: true);
        }
        await Case("challans", () => Visit("challans", "مارچ", "02-as-you-wish-urdu.png"));
        await Case("finance", () => Visit("finance", "فری", "03-as-you-wish-urdu.png"));
        await Case("fee report", () => Visit("feereport", "حاضری", "04-as-you-wish-urdu.png"));
        // The case name and the screen key differ here: the "learning" case opens the
        // "diagnostics" key.
        await Case("learning", () => Visit("diagnostics", "حاضری", "05-as-you-wish-urdu.png"));
        await Case("timetable", () => Visit("timetable", "سائنس", "06-as-you-wish-urdu.png"));
        await Case("week", () => Visit("week", "حاضری", "07-as-you-wish-urdu.png"));
        await Case("staff", () => Visit("staff", "استاد", "08-as-you-wish-urdu.png"));
        await Case("families", () => Visit("families", "321", "09-as-you-wish-urdu.png"));
        await Case("notifications", () => Visit("notifications", "حاضری", "10-as-you-wish-urdu.png"));
        await Case("subjects", () => Visit("subjects", "انگریزی", "11-as-you-wish-urdu.png"));
        await Case("staff settings", () => Visit("staffsettings", "استاد", "12-as-you-wish-urdu.png"));
        await Case("classes", () => Visit("classes", "انگریزی", "13-as-you-wish-urdu.png"));
        await Case("period timings", () => Visit("bellschedules", "پہلا", "14-as-you-wish-urdu.png"));
        await Case("time grid", () => Visit("structure", "وقفہ", "15-as-you-wish-urdu.png"));
        await Case("grading", () => Visit("grading", "فیصد", "16-as-you-wish-urdu.png"));
        await Case("classroom exams", () => Visit("classroomexams", "حاضری", "17-as-you-wish-urdu.png"));
        await Case("formal exams", () => Visit("formalexams", "6", "18-as-you-wish-urdu.png"));
        await Case("sections", () => Visit("sections", "6", "19-as-you-wish-urdu.png"));
    }

    /// <summary>The menu sweep: the sidebar as three accounts see it, searching
    /// it, customising it (favourites, hidden screens, a collapsed group, moved
    /// groups), the same in Urdu, and a reset at the end.</summary>
    private static async Task ShootMenu(MainWindow window, ViewModels.ShellViewModel shell, string dir)
    {
        Directory.CreateDirectory(dir);

        // The sign-in password comes from the EB_OWNER_PW environment variable, with a fixed
        // literal used when the variable is unset. All three accounts below sign in with this same
        // value.
        var password = Environment.GetEnvironmentVariable("EB_OWNER_PW") ?? "YOUR_DEMO_PASSWORD";

        // Like the other sweeps' helpers, except the error line is prefixed with "menu" and the
        // file is written asynchronously.
        async Task Case(string what, Func<Task> run)
        {
            try { await run(); }
            catch (Exception ex)
            {
                await File.AppendAllTextAsync(Path.Combine(dir, "snapshot-errors.txt"),
                    $"menu {what}: {ex}{Environment.NewLine}");
            }
        }

        // Each account starts from the same point: signed out, then signed in, language forced
        // back from Urdu, menu reset, and the first visible menu item opened.
        async Task SignInAs(string user)
        {
            if (shell.Connected) shell.SignOut();
            // The cast expects the page to be the sign-in screen after sign-out, or right away if
            // not connected. Any other page throws inside the calling Case.
            var sign = (ViewModels.SignInViewModel)shell.Page;
            sign.Login = user;
            // The password is handed over as the command parameter rather than set as a property.
            await sign.SignInCommand.ExecuteAsync(password);
            if (L.Instance.IsUrdu) shell.ToggleLanguageCommand.Execute(null);
            // Resetting here discards any favourites, hidden screens or group moves left by an
            // earlier case. The customise case depends on this because its toggles flip state.
            await shell.ResetMenuAsync();
            // Flattens every nav section's items and opens the first one not marked Hidden, so the
            // sidebar capture has a page selected.
            await shell.GoAsync(shell.Nav.SelectMany(s => s.Items).FirstOrDefault(i => !i.Hidden));
        }
        async Task Search(string q)
        {
            // Setting MenuFilter then waiting a fixed 150 ms gives the filtered sidebar time to
            // settle before the capture. Nothing here awaits an actual completion signal.
            shell.MenuFilter = q;
            await Task.Delay(150);
        }

        await Case("owner", async () =>
        {
            await SignInAs("owner@sunrise.demo");
            await Render(window, dir, "40-menu", "01-owner-default.png");
            await RenderMenu(window, dir, "40-menu", "01-owner-default-full-menu.png");
        });
        await Case("teacher", async () =>
        {
            await SignInAs("teacher.demo");
            await Render(window, dir, "40-menu", "02-teacher-default.png");
            await RenderMenu(window, dir, "40-menu", "02-teacher-default-full-menu.png");
        });
        await Case("cashier", async () =>
        {
            // The cashier signs in with this login string. Like the other two, it only changes
            // which account's menu the captures show.
            await SignInAs("0333-1112233");
            await Render(window, dir, "40-menu", "03-cashier-default.png");
            await RenderMenu(window, dir, "40-menu", "03-cashier-default-full-menu.png");
            await Search("fee");
            await Render(window, dir, "40-menu", "04-search-fee.png");
            // Clearing the filter and resetting the menu leaves the sidebar unfiltered and at its
            // defaults for the customise case.
            shell.MenuFilter = "";
            await shell.ResetMenuAsync();
        });

        await Case("customise", async () =>
        {
            await SignInAs("owner@sunrise.demo");
            // Opening the editor makes CustomiseMenuViewModel the current page, which the cast on
            // the next lines relies on.
            await shell.CustomiseMenuCommand.ExecuteAsync(null);
            await Render(window, dir, "40-menu", "05-customise-default.png", full: true);

            var page = (ViewModels.CustomiseMenuViewModel)shell.Page;
            // The toggles act on the editor's own entries, and because they flip state, the reset
            // in SignInAs is what makes the result predictable.
            foreach (var key in new[] { "app.counter", "app.students", "app.reports" })
                page.ToggleFavouriteCommand.Execute(FindMenuItem(key, page.Groups));
            foreach (var key in new[] { "app.accounts.budget", "app.accounts.assets" })
                page.ToggleHiddenCommand.Execute(FindMenuItem(key, page.Groups));
            // Collapses the staff group in the editor, one of the customisations the sidebar case
            // later shows.
            page.ToggleCollapsedCommand.Execute(FindMenuGroup("staff", page.Groups));
            // Moves the fees group in relation to the reports group, and the exams group in
            // relation to the academics group. These calls go straight to DropGroup on the view
            // model rather than through a command.
            page.DropGroup("fees", "reports", false);
            page.DropGroup("exams", "academics", false);
            // Saving right away, before the captures, means the cases that follow start from the
            // saved layout rather than unsaved editor state.
            await shell.SaveMenuNowAsync();

            await Render(window, dir, "40-menu", "06-customise-pinned-hidden.png", full: true);
            await Render(window, dir, "40-menu", "06-customise-pinned-hidden-screen.png");
        });

        // Relies on the customise case before it: still signed in as the owner, with favourites,
        // hidden screens, the collapsed group and the moved groups in place. If that case failed,
        // this one captures whatever menu state remains.
        await Case("sidebar", async () =>
        {
            await shell.OpenAsync("home");
            await Render(window, dir, "40-menu", "07-sidebar-favourites-hidden-collapsed.png");
            await RenderMenu(window, dir, "40-menu", "07-sidebar-favourites-full-menu.png");

            // Searches for a screen hidden in the customise case, to capture whether hidden
            // screens still turn up in a menu search.
            await Search("budget");
            await Render(window, dir, "40-menu", "08-search-finds-hidden-screen.png");
            // A query expected to match nothing, to capture the sidebar's empty-search state.
            await Search("zzz");
            await Render(window, dir, "40-menu", "09-search-no-match.png");
            shell.MenuFilter = "";
        });

        await Case("urdu", async () =>
        {
            // Switches to Urdu for the sidebar, search and editor captures. The toggle at the end
            // of the case switches back to English.
            shell.ToggleLanguageCommand.Execute(null);
            await Render(window, dir, "40-menu", "10-sidebar-urdu.png");
            await Search("حاضری");
            await Render(window, dir, "40-menu", "11-search-urdu.png");
            shell.MenuFilter = "";

            await shell.CustomiseMenuCommand.ExecuteAsync(null);
            await Render(window, dir, "40-menu", "12-customise-urdu.png", full: true);
            shell.ToggleLanguageCommand.Execute(null);
        });

        await Case("restore", async () =>
        {
            // Resets the menu for the signed-in account so the sweep leaves no customisations
            // behind.
            await shell.ResetMenuAsync();
            (shell.Page as ViewModels.CustomiseMenuViewModel)?.Refresh();
            // The `as` cast with `?.` means Refresh runs only when the editor is still the current
            // page. It redraws the editor so the capture shows the reset layout rather than stale
            // entries.
            await Render(window, dir, "40-menu", "13-customise-after-reset.png");
        });
    }

    /// <summary>The monthly fee sweep, in both languages: this month, issuing
    /// and printing a section's challans, the next month before and after
    /// raising, the challans report, and the concessions screen with a
    /// sibling concession saved and an end asked for.</summary>
    private async Task ShootMonthly(MainWindow window, ViewModels.ShellViewModel shell, string dir)
    {
        Directory.CreateDirectory(dir);
        // The API client comes from the DI container; the `!` asserts that _services is already
        // set when this sweep runs. It is used to fetch challan batches for printing.
        var api = _services!.GetRequiredService<DraraRix.Client.DraraRixApi>();

        // A failure in one case is recorded and the sweep carries on — the
        // same discipline as the other shoot paths.
        async Task Case(string name, Func<Task> run)
        {
            try { await run(); }
            catch (Exception ex)
            {
                File.AppendAllText(Path.Combine(dir, "snapshot-errors.txt"),
                    $"[monthly: {name}] {ex}{Environment.NewLine}");
            }
        }

        // Each print sheet is placed far off-screen at a fixed 1280 by 1000 size, captured, then
        // closed. Closing it keeps print windows from piling up across cases.
        async Task PrintPreview(Window sheet, string category, string name)
        {
            // Off-screen before it is shown: the page content must measure and
            // paginate for the capture, but nobody should see a print sheet
            // flash up over the shell.
            sheet.WindowStartupLocation = WindowStartupLocation.Manual;
            sheet.Left = -4000;
            sheet.Top = 0;
            sheet.Width = 1280;
            sheet.Height = 1000;
            await Render(sheet, dir, category, name);
            sheet.Close();
        }

        await Case("this month", async () =>
        {
            await shell.OpenAsync("monthly");
            await Render(window, dir, MonthlyShots, "01-this-month.png", full: true);
        });

        await Case("issue and print", async () =>
        {
            var monthly = shell.Page as ViewModels.MonthlyFeesViewModel;
            if (monthly == null) return;

            // A section that can still be issued, preferring one with nothing
            // on a challan yet and the fewest children to issue.
            var row = monthly.Rows.Where(r => r.CanIssue)
                .OrderBy(r => r.R.OnChallan != 0 ? 1 : 0).ThenBy(r => r.R.ToIssue).FirstOrDefault();
            if (row != null)
            {
                await monthly.IssueCommand.ExecuteAsync(row);
                await Render(window, dir, MonthlyShots, "02-challans-issued.png");
                // The pattern `{ Count: > 0 }` rejects both a null batch and an empty one, so the
                // batch path runs only when issuing produced serial numbers to print.
                var snos = monthly.PrintBatch;
                if (snos is { Count: > 0 })
                {
                    var owner = window;
                    // Fetches the documents for the whole batch, then opens the print window with
                    // the shell window as its owner.
                    var docs = await api.ChallanBatchAsync(snos);
                    await PrintPreview(Views.ChallanPrintWindow.Open(owner, api, docs),
                        MonthlyShots, "03-class-challans-print.png");
                    // Returning here skips the fallback below. Both paths write the same file
                    // name, so one print capture is produced either way.
                    return;
                }
            }
            // Reached when no row could be issued or issuing produced no batch. Prints the first
            // section that allows printing. PrintSectionAsync may return null, in which case
            // nothing is captured.
            if (monthly.Rows.FirstOrDefault(r => r.CanPrint) is { } printable)
            {
                var fallback = await monthly.PrintSectionAsync(printable);
                if (fallback is not null)
                    await PrintPreview(fallback, MonthlyShots, "03-class-challans-print.png");
            }
        });

        await Case("next month", async () =>
        {
            // Guards against the page not being the monthly screen, since "issue and print" may
            // have failed before opening it, and against missing or empty month data. Months[^1]
            // below needs at least one entry.
            if (shell.Page is not ViewModels.MonthlyFeesViewModel monthly || monthly.Data is null
                || monthly.Data.Months.Count == 0) return;

            // The last month the server lists.
            await monthly.PickMonthCommand.ExecuteAsync(monthly.Data.Months[^1]);
            // The file name follows RaisedAll: an already raised month goes straight to the 05
            // file. A month not yet raised is captured as 04 and, if CanRaise allows, raised and
            // captured again as 05. If it cannot be raised, only 04 is written.
            await Render(window, dir, MonthlyShots,
                monthly.RaisedAll ? "05-next-month-raised.png" : "04-next-month-not-raised.png", full: true);
            if (!monthly.RaisedAll && monthly.CanRaise)
            {
                await monthly.RaiseCommand.ExecuteAsync(null);
                await Render(window, dir, MonthlyShots, "05-next-month-raised.png", full: true);
            }
        });

        await Case("challans report", async () =>
        {
            // The report view model is resolved from the container and shown directly, rather than
            // opened by a menu key like the other screens.
            await shell.ShowAsync(Microsoft.Extensions.DependencyInjection
                .ServiceProviderServiceExtensions.GetRequiredService<ViewModels.ChallansReportViewModel>(_services));
            await Render(window, dir, MonthlyShots, "06-challans-report.png");
        });

        await Case("concessions", async () =>
        {
            await shell.OpenAsync("concessions");
            await Render(window, dir, ConcessionShots, "01-concessions.png", full: true);

            if (shell.Page is not ViewModels.ConcessionsViewModel page
                || page.Siblings.FirstOrDefault() is not { } sibling) return;
            page.PickSibling(sibling);
            // Percent is set as a string, as the view model takes it. The form is captured filled
            // in before SaveAsync runs, then again after.
            page.Percent = "25";
            await Render(window, dir, ConcessionShots, "02-give-sibling-concession.png", full: true);
            await page.SaveAsync();
            await Render(window, dir, ConcessionShots, "03-concession-saved.png", full: true);

            if (page.Rows.FirstOrDefault(r => r.CanEnd) is { } item)
            {
                page.AskEndCommand.Execute(item);
                await Render(window, dir, ConcessionShots, "05-end-asks-first.png");
                // Clearing Confirming on the row after the capture leaves the concession in place,
                // and the screen does not stay in its asking state.
                item.Confirming = false;
            }
        });

        // The same screens in Urdu, last, switching back to English afterwards.
        await Case("urdu", async () =>
        {
            // The try/finally switches back to English even when an Urdu step throws, so later
            // sweeps do not start in Urdu. Case still records the exception after the finally
            // runs.
            shell.ToggleLanguageCommand.Execute(null);
            try
            {
                await shell.OpenAsync("monthly");
                await Render(window, dir, MonthlyShots, "07-this-month-urdu.png", full: true);
                await shell.ShowAsync(Microsoft.Extensions.DependencyInjection
                    .ServiceProviderServiceExtensions.GetRequiredService<ViewModels.ChallansReportViewModel>(_services));
                await Render(window, dir, MonthlyShots, "08-challans-report-urdu.png");
                await shell.OpenAsync("concessions");
                await Render(window, dir, ConcessionShots, "04-concessions-urdu.png", full: true);
            }
            finally
            {
                shell.ToggleLanguageCommand.Execute(null);
            }
        });
    }

    /// <summary>The diary, notices, and promotion proof: a homework entry
    /// written and posted, an announcement to two sections composed and
    /// published, a notice that asked for confirmation opened, and the
    /// year-end plan saved when it can be — then the same screens in
    /// Urdu.</summary>
    private static async Task ShootDiary(MainWindow window, ViewModels.ShellViewModel shell, string dir)
    {
        Directory.CreateDirectory(dir);

        async Task Case(string name, Func<Task> run)
        {
            try { await run(); }
            catch (Exception ex)
            {
                File.AppendAllText(Path.Combine(dir, "snapshot-errors.txt"),
                    $"[academics: {name}] {ex}{Environment.NewLine}");
            }
        }

        await Case("diary", async () =>
        {
            await shell.OpenAsync("diary");
            await Render(window, dir, DiaryShots, "01-class-diary.png", full: true);

            // Needs a loaded day with at least one section, because Sections[0] is the fallback
            // below.
            if (shell.Page is not ViewModels.DiaryViewModel diary || diary.Day is not { Sections.Count: > 0 })
                return;
            // Prefers the first section listed in Without, falling back to the first section when
            // Without is empty.
            diary.SectionId = (diary.Day.Without.FirstOrDefault() ?? diary.Day.Sections[0]).Id;
            // Selects the subject named "Mathematics", or an empty id when the day has no subject
            // by that name.
            diary.SubjectId = diary.Day.Subjects.FirstOrDefault(s => s.Name == "Mathematics")?.Id ?? "";
            diary.Kind = "homework";
            diary.Body = "Exercise 4.1, questions 1–6 in the fair notebook.";
            await Render(window, dir, DiaryShots, "02-diary-writing.png");

            // Running the sweep twice on the same day would otherwise post the same homework
            // twice. When the entry already exists, the draft is cleared instead of posted, and
            // the 03 capture shows the existing entry either way.
            if (diary.Day.Entries.Any(e => e.Body == "Exercise 4.1, questions 1–6 in the fair notebook."))
                diary.Body = ""; // already posted by an earlier run — the proof is on the list
            else
                await diary.PostAsync();
            await Render(window, dir, DiaryShots, "03-diary-posted.png", full: true);
        });

        await Case("notices", async () =>
        {
            await shell.OpenAsync("notices");
            await Render(window, dir, DiaryShots, "04-notices.png");

            if (shell.Page is not ViewModels.NoticesViewModel notices) return;
            notices.NoticeTitle = "Science fair on Friday";
            notices.Body = "The science fair for Classes 9 and 10 is on Friday from 10:00 AM. "
                + "Students bring their projects by 9:30 AM; parents are welcome from 11:00 AM.";
            // Turning off WholeCampus and picking the two sections by label targets the notice at
            // those sections only. Labels that don't match any section pick nothing.
            notices.WholeCampus = false;
            foreach (var section in notices.Sections.Where(s =>
                         s.Label == "Class 9 A" || s.Label == "Class 10 A"))
                section.Picked = true;
            notices.NeedsAck = true;
            await Render(window, dir, DiaryShots, "05-notice-writing.png");

            // Publishing only when nothing identical sits in the list already —
            // a clean proof run must not pile up copies of itself.
            var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (notices.Rows.Any(r => r.N.Title == "Science fair on Friday"
                                      && r.N.PublishOn == today && r.N.Status == "published"))
            {
                // When the notice already exists, the form is reset to its defaults (empty title
                // and body, no confirmation, whole campus) instead of publishing a copy.
                notices.NoticeTitle = notices.Body = "";
                notices.NeedsAck = false;
                notices.WholeCampus = true;
            }
            else await notices.PublishCommand.ExecuteAsync(null);
            await Render(window, dir, DiaryShots, "06-notice-published.png");
        });

        // Open one that asked for confirmation: the register with who has
        // confirmed and who has not.
        await Case("confirmations", async () =>
        {
            // Reopens the notices screen only when another page is current, for instance if the
            // notices case failed part way.
            if (!(shell.Page is ViewModels.NoticesViewModel))
                await shell.OpenAsync("notices");
            if (shell.Page is not ViewModels.NoticesViewModel list) return;
            // Picks the published notice that asked for confirmation and has the most
            // confirmations. If none qualifies, it takes the first notice of any kind, and it
            // returns only when the list is empty.
            var pick = list.Rows.Where(r => r.N.NeedsAck && r.N.Status == "published")
                           .OrderByDescending(r => r.R.Acks).FirstOrDefault()
                      ?? list.Rows.FirstOrDefault();
            if (pick == null) return;
            await list.OpenCommand.ExecuteAsync(pick);
            await Render(window, dir, DiaryShots, "07-notice-confirmations.png");
        });

        await Case("promotion", async () =>
        {
            await shell.OpenAsync("promotion");
            await Render(window, dir, PromotionShots, "01-promotion-plan.png", full: true);

            // Saves the plan only when the page allows planning and has rows. Otherwise only the
            // plan capture is kept.
            if (shell.Page is not ViewModels.PromotionViewModel promo
                || !promo.CanPlan || promo.Rows.Count == 0) return;
            await promo.SaveAsync();
            await Render(window, dir, PromotionShots, "02-promotion-saved.png", full: true);
        });

        // Urdu last, switching back to English afterwards.
        await Case("urdu", async () =>
        {
            shell.ToggleLanguageCommand.Execute(null);
            try
            {
                await shell.OpenAsync("diary");
                await Render(window, dir, DiaryShots, "08-class-diary-urdu.png");
                await shell.OpenAsync("notices");
                await Render(window, dir, DiaryShots, "09-notices-urdu.png");
                // Unlike the confirmations case, this picks among all notices that asked for
                // confirmation, whatever their status, and captures nothing if none did.
                if (shell.Page is ViewModels.NoticesViewModel urdu
                    && urdu.Rows.Where(r => r.N.NeedsAck)
                           .OrderByDescending(r => r.R.Acks).FirstOrDefault() is { } shown)
                {
                    await urdu.OpenCommand.ExecuteAsync(shown);
                    await Render(window, dir, DiaryShots, "10-notice-confirmations-urdu.png");
                }
                await shell.OpenAsync("promotion");
                await Render(window, dir, PromotionShots, "03-promotion-plan-urdu.png");
                await shell.OpenAsync("classes");
                await Render(window, dir, ClassesShots, "05-classes-sections-urdu.png", full: true);
            }
            finally
            {
                // Always restores English, even when an Urdu step threw, so the language is left
                // as it was before the sweep.
                shell.ToggleLanguageCommand.Execute(null);
            }
        });
    }
}
