/*
 * Drives the app through scripted screenshot scenes for the accounts, timetable and update
 * screens, and handles dispatcher errors that occur during those runs. Each scene class works from
 * a main window, a shell and an output folder: it opens a page through the shell, sets or changes
 * view-model state, then passes a window to Render to write a named PNG. TimetableScenes carries
 * state from one scene to the next. Overview stores the page that Editor reads, and Editor sets
 * draftId, editor and startedHere, which later scenes check before touching the draft. SnapshotRun
 * forwards each area to an App method, passing its own window, shell and folder.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using DraraRix.Client;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Services.AutoUpdate;
using DraraRix.Desktop.Views;
using DraraRix.Update.Pipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using QRCoder;
using MessageBox = System.Windows.MessageBox;

namespace DraraRix.Desktop;
public partial class App
{
    private sealed partial class AccountsScenes
    {
        internal async Task Statement()
        {
            await shell.OpenAsync("accounts-statement");
            // If the shell did not land on the statement view model, every later shot is skipped,
            // including the printed statement.
            if (shell.Page is not AccountsStatementViewModel st) return;
            await Render(window, dir, AccountsShots, "10-income-expenditure.png", highlight: true);
            var statement = await st.PrintStatementAsync();
            // The printed statement comes back from the view model rather than from the window, so
            // it is shot separately into the documents set.
            await ShootAsync(statement, DocShots, "12-income-expenditure.png", 1280);
            // Comparing with == true treats a null Data the same as false, so the all-campuses
            // shot is taken only when the data says Multi.
            if (st.Data?.Multi == true)
            {
                await st.AllCampusesAsync();
                await Render(window, dir, AccountsShots, "11-all-campuses.png", highlight: true);
            }
        }

        internal async Task Budget()
        {
            await shell.OpenAsync("budget");
            await Render(window, dir, AccountsShots, "12-budget.png", highlight: true);
            // The plain budget shot is taken first. The editing shot needs a budget page whose
            // data allows editing.
            if (shell.Page is BudgetViewModel budget && budget.Data?.CanEdit == true)
            {
                budget.EditCommand.Execute(null);
                budget.FillFromLastYearCommand.Execute(null);
                await Render(window, dir, AccountsShots, "13-budget-editing.png");
                // Cancel runs after the editing shot, so the page leaves edit mode before the next
                // scene opens a page.
                budget.CancelCommand.Execute(null);
            }
        }

        internal async Task FixedAssets()
        {
            await shell.OpenAsync("assets");
            if (shell.Page is FixedAssetsViewModel fa)
            {
                // A sample asset is added only when the register is empty and recording is
                // allowed, so an existing register is shot as it stands. If List is null, Total ==
                // 0 is false and nothing is added.
                if (fa.Data?.CanRecord == true && fa.Data.List?.Total == 0)
                {
                    // The purchase date is three months before today, so the sample row has a
                    // recent past date whenever the run happens.
                    DateTime? boughtOn = DateTime.Today.AddMonths(-3);
                    fa.NewName = "Staff room water dispenser";
                    fa.NewCategory = "electrical";
                    fa.NewLocation = "Staff room";
                    fa.BoughtOn = boughtOn;
                    fa.Cost = "38000";
                    fa.Supplier = "Al-Fatah Electronics";
                    fa.Pay = "none";
                    await fa.AddAssetAsync();
                }
                await Render(window, dir, AccountsShots, "14-fixed-assets.png", highlight: true);
                // Only an asset whose CanManage is true is used for the manage shot; if none
                // qualifies, that shot is skipped.
                var asset = fa.Assets.FirstOrDefault(a => a.CanManage);
                if (asset is not null)
                {
                    fa.ToggleManageCommand.Execute(asset);
                    await Render(window, dir, AccountsShots, "15-asset-manage.png");
                    // The second toggle on the same asset closes the manage panel it opened, which
                    // leaves the list as it was for the register print.
                    fa.ToggleManageCommand.Execute(asset);
                }
                var register = await fa.PrintRegisterAsync();
                await ShootAsync(register, DocShots, "13-fixed-assets.png", 1440);
            }
        }

        internal async Task InUrdu()
        {
            // The toggle is executed once before the Urdu shots and once in finally, so the
            // language flips back even when one of the pages throws.
            shell.ToggleLanguageCommand.Execute(null);
            try
            {
                // Each pair is a shell page key and the PNG name for that page. They are rendered
                // in order, one page after another.
                foreach (var (page, name) in new (string page, string name)[]
                {
                    ("accounts", "16-income-expenses-urdu.png"),
                    ("accounts-book", "17-cash-book-urdu.png"),
                    ("accounts-statement", "18-income-expenditure-urdu.png"),
                    ("budget", "19-budget-urdu.png"),
                    ("assets", "20-fixed-assets-urdu.png"),
                })
                {
                    await shell.OpenAsync(page);
                    await Render(window, dir, AccountsShots, name, highlight: true);
                }
            }
            finally
            {
                shell.ToggleLanguageCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// Holds the timetable scenes and the state they share. The scenes depend on running in order:
    /// Overview, then Editor, then the scenes that edit the draft.
    /// </summary>
    private sealed class TimetableScenes
    {
        public string dir = null!;
        public App app = null!;
        public ShellViewModel shell = null!;
        public TimetableViewModel? overview;
        public MainWindow window = null!;
        /// <summary>
        /// Set by Editor to the draft that was opened or started. AlreadyPublished, Rtl and Discard
        /// return early while it is null.
        /// </summary>
        public string? draftId;
        /// <summary>
        /// True only when Editor started a new draft and landed in the editor. Clash, DragAndUndo,
        /// AutofillPanel and Discard require it, so a draft that already existed is only viewed,
        /// never changed or discarded.
        /// </summary>
        public bool startedHere;
        public TimetableEditorViewModel? editor;
        public DraraRixApi api = null!;

        /// <summary>
        /// Each scene is best effort: a failure is logged and skips that shot
        /// rather than aborting the batch.
        /// </summary>
        internal async Task Try(string name, Func<Task> run)
        {
            try { await run(); }
            catch (Exception ex)
            {
                // Failures from every timetable scene go into one snapshot-errors.txt in the
                // output folder. Each entry is tagged with the scene name and followed by the full
                // exception text.
                File.AppendAllText(Path.Combine(dir, "snapshot-errors.txt"),
                    $"[timetable: {name}] {ex}{Environment.NewLine}");
            }
        }

        internal async Task<TimetableViewModel> Check(string id)
        {
            // A new TimetableViewModel is taken from the service container, not the current page.
            // Setting CheckId before ShowAsync makes the shown page check that one timetable.
            var page = app._services!.GetRequiredService<TimetableViewModel>();
            page.CheckId = id;
            await shell.ShowAsync(page);
            return page;
        }

        internal async Task Overview()
        {
            await shell.OpenAsync("timetable");
            // If the page is not a TimetableViewModel, overview stays null and Editor returns
            // without doing anything.
            overview = shell.Page as TimetableViewModel;
            await Render(window, dir, TimetableShots, "01-versions.png");
        }

        internal async Task Editor()
        {
            var ov = overview?.Overview;
            if (ov is null) return;
            // An existing draft is opened as it is, and startedHere stays false.
            if (ov.Draft is { } draft)
            {
                // Someone is already working on one: take us to it.
                draftId = draft.Id;
                await overview!.OpenEditorAsync(draft.Id);
            }
            else if (ov.CanEdit)
            {
                // No draft yet: start one.
                overview!.Notes = "Winter timing";
                await overview.StartDraftCommand.ExecuteAsync(null);
                // startedHere comes from where the shell actually ended up after
                // StartDraftCommand, not from the command itself; if the draft was not opened,
                // draftId is null too.
                startedHere = shell.Page is TimetableEditorViewModel;
                draftId = (shell.Page as TimetableEditorViewModel)?.TimetableId;
            }
            editor = shell.Page as TimetableEditorViewModel;
            if (editor is null) return;
            await Render(window, dir, TimetableShots, "02-draft-grid.png");

            // Cell (0, 0) is the sample cell for the cell editor shot; that shot is skipped when
            // SlotAt returns null.
            var slot = editor.SlotAt(0, 0);
            if (slot is not null)
            {
                editor.Open(slot);
                await Render(window, dir, TimetableShots, "03-cell-editor.png");
            }
        }

        internal async Task Clash()
        {
            // The scene needs a draft started by this run, at least two sections, and an occupied
            // cell at (0, 0); otherwise no clash can be staged.
            if (!startedHere || editor?.Page is not { } page ||
                page.Sections.Count < 2 || editor.SlotAt(0, 0) is not { IsFree: false } slot) return;

            // Find a teacher who teaches a different section in the same slot:
            // moving them into this cell makes a clash.
            var original = slot.Cells[0];
            // Each other section's grid is fetched from the API in turn. The first cell in the
            // same SlotKey with a non-empty teacher different from the original becomes the source
            // of the clashing teacher.
            GridCell? other = null;
            foreach (var candidate in page.Sections.Where(s => s.Id != page.Section.Id))
            {
                var otherGrid = await api.TimetableGridAsync(editor!.TimetableId, candidate.Id);
                other = otherGrid.Cells.TryGetValue(slot.SlotKey, out var c)
                    ? c.FirstOrDefault(x => x.TeacherId != original.TeacherId && !string.IsNullOrEmpty(x.TeacherId))
                    : null;
                if (other is not null) break;
            }
            // If no other section has a different teacher in that slot, nothing is saved and no
            // clash shots are taken.
            if (other is null) return;

            editor.Open(slot);
            editor.TeacherId = other.TeacherId;
            await editor.SaveAsync();
            await Render(window, dir, TimetableShots, "04-clash-marker.png");

            // The check page is opened for this draft's id so it lists the clash that was just
            // saved.
            await Check(editor!.TimetableId);
            await Render(window, dir, TimetableShots, "05-check-clashes.png");

            // The scene returns to the same editor instance so that the restore below saves
            // through it.
            await shell.ShowAsync(editor);

            // Put it back, so the disposable fixture is unchanged.
            var back = editor.SlotAt(0, 0);
            if (back is not null)
            {
                editor.Open(back);
                editor.TeacherId = original.TeacherId;
                // A null original room is written as an empty string.
                editor.RoomId = original.RoomId ?? "";
                editor.SubjectId = original.SubjectId;
                await editor.SaveAsync();
            }
        }

        internal async Task AlreadyPublished()
        {
            if (draftId is null) return;
            await Check(draftId);
            await Render(window, dir, TimetableShots, "06-check-and-publish.png");
        }

        internal async Task DragAndUndo()
        {
            if (!startedHere || editor is null) return;
            await shell.ShowAsync(editor);
            var from = editor.SlotAt(0, 0);
            var to = editor.SlotAt(1, 0);
            // The move needs an occupied source cell and an existing target, for example the
            // period in row 0 moved into row 1.
            if (from is { IsFree: false } && to is not null)
            {
                await editor.MoveAsync(from, to);
                var moved = editor.SlotAt(1, 0);
                if (moved is not null) editor.Open(moved);
                // The moved cell, now at (1, 0), is opened so the shot shows its editor after the
                // move.
                await Render(window, dir, TimetableShots, "07-dragged-and-swapped.png");
                var back = editor.SlotAt(1, 0);
                // The cell is moved back from (1, 0) to (0, 0) only if (1, 0) still holds a lesson
                // after the shot.
                if (back is { IsFree: false } && editor.SlotAt(0, 0) is { } first)
                    await editor.MoveAsync(back, first);
            }
        }

        internal async Task AutofillPanel()
        {
            // The property pattern requires at least one subject and one teacher, so the [0]
            // lookups below always have an entry.
            if (!startedHere || editor?.Page is not { Subjects.Count: > 0, Teachers.Count: > 0 } page) return;
            await shell.ShowAsync(editor);
            editor.AddNeed();
            // The first entry in Needs gets the first subject and the first teacher at two periods
            // per week, and then AutoFillAsync runs.
            editor.Needs[0].SubjectId = page.Subjects[0].Id;
            editor.Needs[0].TeacherId = page.Teachers[0].Id;
            editor.Needs[0].PerWeek = "2";
            await editor.AutoFillAsync();
            await Render(window, dir, TimetableShots, "08-fill-free-periods.png");
        }

        internal async Task Published()
        {
            await shell.OpenAsync("timetable");
            if (shell.Page is not TimetableViewModel page ||
                page.Overview?.Published is not { } pub) return;
            await page.OpenEditorAsync(pub.Id);
            await Render(window, dir, TimetableShots, "09-published-read-only.png");
        }

        internal async Task Substitutions()
        {
            await shell.OpenAsync("substitutions");
            await Render(window, dir, TimetableShots, "10-substitutions-today.png", highlight: true);

            if (shell.Page is SubstitutionsViewModel subs &&
                subs.Page?.Teachers.FirstOrDefault() is { } subject)
            {
                subs.TeacherId = subject.Id;
                await subs.ShowCommand.ExecuteAsync(null);
                var row = subs.Rows.FirstOrDefault();
                if (row is not null)
                {
                    // Free[1], the second free teacher, is picked as the substitute only when more
                    // than one is free. Otherwise the row keeps its substitute and only gets a
                    // reason.
                    if (row.Free.Count > 1) row.SubstituteId = row.Free[1].Id;
                    row.Reason = "On leave";
                }
                await Render(window, dir, TimetableShots, "11-substitutions-teacher.png");
            }
        }

        internal async Task Rtl()
        {
            shell.ToggleLanguageCommand.Execute(null);
            try
            {
                await shell.OpenAsync("timetable");
                await Render(window, dir, TimetableShots, "12-versions-urdu.png");
                // The draft shots in Urdu need a draftId from Editor and need the shell to be on
                // the timetable page. The substitutions shot is taken either way.
                if (draftId is not null && shell.Page is TimetableViewModel ov)
                {
                    await ov.OpenEditorAsync(draftId);
                    if (shell.Page is TimetableEditorViewModel urEditor && urEditor.SlotAt(0, 0) is { } s)
                        urEditor.Open(s);
                    await Render(window, dir, TimetableShots, "13-draft-grid-urdu.png");
                    await Check(draftId);
                    await Render(window, dir, TimetableShots, "14-check-and-publish-urdu.png");
                }
                await shell.OpenAsync("substitutions");
                await Render(window, dir, TimetableShots, "15-substitutions-urdu.png", highlight: true);
            }
            finally { shell.ToggleLanguageCommand.Execute(null); }
        }

        internal async Task Discard()
        {
            if (!startedHere || draftId is null) return;
            // Confirmed before it happens — and only ever this one's own draft.
            var check = await Check(draftId);
            // AskDiscardCommand runs first so the confirmation state is shot before DiscardCommand
            // actually discards the draft.
            check.AskDiscardCommand.Execute(null);
            await Render(window, dir, TimetableShots, "16-discard-asks-first.png");
            await check.DiscardCommand.ExecuteAsync(null);
            await Render(window, dir, TimetableShots, "17-draft-discarded.png");
        }
    }

    private sealed class UpdateScenes
    {
        public string dir = null!;
        /// <summary>
        /// Reference time for the sample statuses. Both check times are placed 12 minutes before
        /// it.
        /// </summary>
        public DateTimeOffset now;
        public UpdateMonitor monitor = null!;
        public ShellViewModel shell = null!;
        public MainWindow window = null!;

        internal async Task Try(string what, Func<Task> run)
        {
            try { await run(); }
            catch (Exception ex)
            {
                await File.AppendAllTextAsync(Path.Combine(dir, "snapshot-errors.txt"),
                    $"updates {what}: {ex}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// Builds a status for an installation that is up to date. A caller adds the offered update
        /// and role, and uses a with-expression for fields such as WaitingFor or Problem.
        /// </summary>
        internal UpdateStatus Status(AvailableUpdate? available = null, string role = "host") => new()
        {
            ServiceVersion = "2.0.0",
            InstalledVersion = "2.0.0",
            Role = role,
            Channel = "stable",
            InstallDir = @"C:\Program Files\DraraRix",
            LastCheck = now.AddMinutes(-12),
            LastCheckOk = now.AddMinutes(-12),
            Available = available,
        };

        internal async Task ShowStatus(UpdateStatus? status, string name, bool running = true)
        {
            // The monitor is given the status before the updates page opens. In the not-running
            // shot, status is null and running is false.
            monitor.Preview(status, running);
            await shell.OpenAsync("updates");
            await Render(window, dir, "37-updates", name, highlight: true);
        }

        internal async Task StatusPage()
        {
            await ShowStatus(Status(), "01-up-to-date.png");
            // 64L * 1024 * 1024 gives 67,108,864 bytes, and the 100 MiB samples give 104,857,600.
            // The L suffix makes the multiplication run in long.
            await ShowStatus(Status(SampleUpdate("downloading", false, 64L * 1024 * 1024, "closed-or-tonight")), "02-downloading.png");
            await ShowStatus(Status(SampleUpdate("ready", false, 100L * 1024 * 1024, "closed-or-tonight"))
                with { WaitingFor = "DraraRix is in use on a counter computer" }, "03-ready-install-now.png");
            await ShowStatus(Status(SampleUpdate("ready", true, 100L * 1024 * 1024, "soon")), "04-required.png");
            // A problem message on an otherwise up-to-date status produces the rolled-back shot.
            await ShowStatus(Status() with
            {
                Problem = "DraraRix 2.1.0 did not start on this computer, so DraraRix 2.0.0 runs again. Fenrelia has been told; nothing was lost."
            }, "05-rolled-back.png");
            await ShowStatus(null, "06-service-not-running.png", running: false);
            await ShowStatus(Status(SampleUpdate("ready", false, 100L * 1024 * 1024, "when-idle"), "counter"), "07-counter-ready.png");

            // The two Urdu status shots are taken between these two executions of
            // ToggleLanguageCommand.
            shell.ToggleLanguageCommand.Execute(null);
            await ShowStatus(Status(SampleUpdate("ready", false, 100L * 1024 * 1024, "closed-or-tonight")), "08-ready-urdu.png");
            await ShowStatus(Status(SampleUpdate("downloading", false, 64L * 1024 * 1024, "closed-or-tonight")), "09-downloading-urdu.png");
            shell.ToggleLanguageCommand.Execute(null);
        }

        /// <summary>
        /// Shows a window 4000 pixels left of the main screen origin, without activating it and
        /// without a taskbar entry. It waits 300 ms, renders the window to a PNG and then closes
        /// it.
        /// </summary>
        internal async Task Snap(Window w, string name)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = -4000;
            w.Top = 0;
            w.ShowActivated = false;
            w.ShowInTaskbar = false;
            w.Show();
            // The outer margin of the content is set to zero so the PNG holds only the window's
            // content area.
            if (w.Content is FrameworkElement content)
                content.Margin = new Thickness(0);
            await Task.Delay(300);
            await Render(w, dir, "37-updates", name);
            w.Close();
        }

        internal async Task Notes()
        {
            await Snap(UpdateNoteWindow.ShowReady(window, "2.1.0", "host", () => { }, false), "10-note-ready.png");
            await Snap(UpdateNoteWindow.ShowUpdated(window, "2.1.0",
                "Faster student search at the fee counter.\nReceipts print on 80 mm thermal printers.\nMonthly challans show the late fee on the bank copy.",
                false), "11-note-updated.png");
            // The shot after this call is saved under an Urdu name, and the paired call with "en"
            // follows it.
            L.Instance.Use("ur");
            await Snap(UpdateNoteWindow.ShowReady(window, "2.1.0", "host", () => { }, false), "12-note-ready-urdu.png");
            L.Instance.Use("en");
        }

        internal async Task RequiredScreen()
        {
            // The third argument is the only one that differs between the first two shots, and
            // their file names tie it to the admin and not-admin variants.
            await Snap(UpdateRequiredWindow.Open(window, null, SampleUpdate("ready", true, 100L * 1024 * 1024, "closed-or-tonight"), true, false),
                "13-required-screen.png");
            await Snap(UpdateRequiredWindow.Open(window, null, SampleUpdate("ready", true, 100L * 1024 * 1024, "closed-or-tonight"), false, false),
                "14-required-screen-not-admin.png");
            L.Instance.Use("ur");
            await Snap(UpdateRequiredWindow.Open(window, null, SampleUpdate("ready", true, 100L * 1024 * 1024, "closed-or-tonight"), true, false),
                "15-required-screen-urdu.png");
            L.Instance.Use("en");
        }

        internal async Task Progress(UpdateProgressWindow.Look look, string phase, string role, string name)
        {
            var w = new UpdateProgressWindow();
            // This Show overload takes the look, the phase, both version strings and the role. The
            // placement properties are set after it and before the parameterless Show.
            w.Show(look, phase, "2.0.0", "2.1.0", role);
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = -4000;
            w.Top = 0;
            w.ShowActivated = false;
            w.ShowInTaskbar = false;
            w.Show();
            await Task.Delay(300);
            // Hold runs after the 300 ms wait and before Render.
            w.Hold();
            await Render(w, dir, "37-updates", name);
            w.Close();
        }

        internal async Task ProgressScreens()
        {
            // The shots go through the phase strings in order, then the ready and went-back looks,
            // then a counter role, and finish with two Urdu variants.
            await Progress(UpdateProgressWindow.Look.Working, "backing_up", "host", "16-updating-backup.png");
            await Progress(UpdateProgressWindow.Look.Working, "installing", "host", "17-updating-install.png");
            await Progress(UpdateProgressWindow.Look.Working, "starting", "host", "18-updating-starting.png");
            await Progress(UpdateProgressWindow.Look.Ready, "starting", "host", "19-updated-ready.png");
            await Progress(UpdateProgressWindow.Look.WentBack, "rolling_back", "host", "20-went-back.png");
            await Progress(UpdateProgressWindow.Look.Working, "installing", "counter", "21-counter-updating.png");
            L.Instance.Use("ur");
            await Progress(UpdateProgressWindow.Look.Working, "installing", "host", "22-updating-urdu.png");
            await Progress(UpdateProgressWindow.Look.Ready, "starting", "host", "23-updated-ready-urdu.png");
            L.Instance.Use("en");
        }
    }

    private sealed class CrashHandler
    {
        public string? snapshotDir;
        public App app = null!;

        internal void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps WPF from shutting the app down after an
            // unhandled dispatcher exception.
            e.Handled = true;
            // StartFailed is called only outside a snapshot run. During a snapshot run, the
            // exception text is appended to the errors file and the method returns before any
            // dialog.
            if (snapshotDir is null)
                UpdateStartup.StartFailed(e.Exception);
            if (snapshotDir is not null)
            {
                File.AppendAllText(Path.Combine(snapshotDir, "snapshot-errors.txt"),
                    e.Exception?.ToString() + Environment.NewLine);
                return;
            }
            // Outside snapshot runs, the error goes to the shell if the service container and
            // shell resolve, and the user then sees the message in a warning box.
            app._services?.GetService<ShellViewModel>()?.ReportError(e.Exception);
            MessageBox.Show(e.Exception.Message, "DraraRix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private sealed partial class SnapshotRun
    {
        public App app = null!;
        public MainWindow window = null!;
        public ShellViewModel shell = null!;
        public string dir = null!;
        public string? password;

        /// <summary>
        /// Each method passes the same window, shell and output folder to App's method for that
        /// area.
        /// </summary>
        internal Task Admission() => app.AdmissionsShotsAsync(window, shell, dir);
        internal Task Documents() => app.DocumentShotsAsync(window, shell, dir);
        internal Task Monthly() => app.MonthlyShotsAsync(window, shell, dir);
        internal Task Bank() => app.BankShotsAsync(window, shell, dir);
        internal Task Attendance() => app.AttendanceShotsAsync(window, shell, dir);
        internal Task Timetable() => app.TimetableShotsAsync(window, shell, dir);
        internal Task Academics() => app.AcademicsShotsAsync(window, shell, dir);
        internal Task Exams() => app.ExamsShotsAsync(window, shell, dir);
        internal Task ExamDocs() => app.ExamDocsShotsAsync(window, shell, dir);
        internal Task Staff() => app.StaffShotsAsync(window, shell, dir);
        internal Task Payroll() => app.PayrollShotsAsync(window, shell, dir);
        internal Task Accounts() => app.AccountsShotsAsync(window, shell, dir);
        internal Task Services() => app.ServicesShotsAsync(window, shell, dir);
        internal Task Home() => app.HomeShotsAsync(window, shell, dir);
        internal Task Reports() => app.ReportsShotsAsync(window, shell, dir);
        internal Task Ops() => app.OpsShotsAsync(window, shell, dir);
    }
}
