/*
 * Scripts the desktop app through its inquiries, transport, library, store, hostel, board and
 * settings pages, saving a PNG of each state with App.Render under a numbered folder in dir. Most
 * steps open a page through the shell, check that the page is the expected view model, fill fields
 * or run commands with sample data, render, and then undo temporary UI state. A step returns early
 * when a page, row or record it needs is missing. TransportAsync stores routeId, and
 * DriversListAsync does nothing unless that has already run. SettingsShots.StepAsync filters steps
 * by name prefix and writes failures to a log file rather than letting them propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop;

public partial class App : Application {

    private sealed partial class ServiceShots {

        /// <summary>
        /// Renders the pipeline, then fills the new-inquiry form and renders it before saving.
        /// Saving must leave the page in detail mode for the follow-up, stage and admit shots to
        /// run.
        /// </summary>
        internal async Task InquiriesAsync() {
            await shell.OpenAsync("inquiries");
            await App.Render(window, dir, "24-inquiries", "01-pipeline.png", true);
            if (shell.Page is not InquiriesViewModel list) return;
            list.NewCommand.Execute(null);
            list.NewChild = "Hina Farooq";
            list.NewParent = "Farooq Anwar";
            list.NewPhone = "0300-0000001";
            list.NewArea = "Johar Town";
            list.NewSource = "walk_in";
            list.NewGender = "F";
            list.NewNotes = "Asked about van service and sibling discount.";
            await App.Render(window, dir, "24-inquiries", "02-new-inquiry.png", false);
            await list.SaveNewCommand.ExecuteAsync(null);

            // After SaveNewCommand the shell's page is read again; unless it is an
            // InquiriesViewModel in "detail" mode, the rest of the step is skipped.
            if (shell.Page is not InquiriesViewModel { Mode: "detail" } one) return;
            await App.Render(window, dir, "24-inquiries", "03-inquiry.png", true);
            one.Kind = "call";
            one.Body = "Spoke to the mother; they will visit the campus with Hina on Saturday.";
            one.Stage = "contacted";
            // The follow-up date is three days after SvcText.Today; for example, a Monday gives a
            // Thursday follow-up.
            one.FollowUp = SvcText.Today.AddDays(3);
            await one.SaveFollowUpCommand.ExecuteAsync(null);
            await App.Render(window, dir, "24-inquiries", "04-follow-up-logged.png", true);
            // Stage is set to "lost" only to render the lost-reasons panel. It is put back to
            // "contacted" before CanAdmit is checked.
            one.Stage = "lost";
            await App.Render(window, dir, "24-inquiries", "05-stage-lost-reasons.png", false);
            one.Stage = "contacted";
            // Admission runs only when Detail is non-null and reports CanAdmit; a null Detail
            // skips it.
            if (one.Detail?.CanAdmit == true) {
                await one.AdmitCommand.ExecuteAsync(null);
                await App.Render(window, dir, "24-inquiries", "06-admit-from-inquiry.png", true);
            }
        }

        /// <summary>
        /// Renders two filtered pipeline views: the "lost" view, then the "offered" stage.
        /// </summary>
        internal async Task InquiryViewsAsync() {
            await shell.OpenAsync("inquiries");
            if (shell.Page is not InquiriesViewModel list) return;
            await list.ShowViewCommand.ExecuteAsync("lost");
            await App.Render(window, dir, "24-inquiries", "07-lost.png", false);
            await list.ShowStageCommand.ExecuteAsync("offered");
            await App.Render(window, dir, "24-inquiries", "08-stage-seat-offered.png", false);
        }

        internal Task InquiriesUrduAsync() {
            // The Urdu page run is cached in a field, so the same delegate is passed to inUrdu every
            // time.
            return inUrdu(inquiriesUrduPage ??= new Func<Task>(InquiriesUrduPageAsync));
        }

        /// <summary>
        /// Runs in whatever language inUrdu has set. It renders the pipeline, then opens the first
        /// row only if the list has one.
        /// </summary>
        internal async Task InquiriesUrduPageAsync() {
            await shell.OpenAsync("inquiries");
            await App.Render(window, dir, "24-inquiries", "09-pipeline-urdu.png", true);
            if (shell.Page is InquiriesViewModel list && list.Rows.FirstOrDefault() is { } row) {
                await list.OpenInquiryCommand.ExecuteAsync(row.Id);
                await App.Render(window, dir, "24-inquiries", "10-inquiry-urdu.png", true);
            }
        }

        /// <summary>
        /// Opens the first route card, then renders the rider search, the stop-transport prompt and
        /// the edit-route drawer on that route.
        /// </summary>
        internal async Task TransportAsync() {
            await shell.OpenAsync("transport");
            await App.Render(window, dir, "25-transport", "01-routes.png", true);
            if (shell.Page is not TransportViewModel routes || routes.Cards.FirstOrDefault() is not { } card) return;
            // routeId is stored before the route is opened, so DriversListAsync can print for this
            // route even if a later part of this step returns early.
            routeId = card.Id;
            await routes.OpenRouteCommand.ExecuteAsync(card.Id);

            if (shell.Page is not TransportViewModel route) return;
            await App.Render(window, dir, "25-transport", "02-route.png", true);
            // The fixed 1200 ms delay gives the "a" search time to fill Walkers before the first
            // match is expanded.
            route.Query = "a";
            await Task.Delay(1200);
            if (route.Walkers.FirstOrDefault() is { } walker) walker.Open = true;
            await App.Render(window, dir, "25-transport", "03-add-rider.png", false);
            // Clearing the query, with a shorter wait, comes before Blocks is read for riders.
            route.Query = "";
            await Task.Delay(600);

            // Takes the first rider across all blocks in order. AskEnd shows the confirmation, and
            // setting Confirming back to false dismisses it without ending transport.
            TransportRiderItem? rider = route.Blocks.SelectMany(block => block.Riders).FirstOrDefault();
            if (rider is not null) {
                route.AskEndCommand.Execute(rider);
                await App.Render(window, dir, "25-transport", "04-stop-transport-asks.png", false);
                rider.Confirming = false;
            }
            route.EditRouteCommand.Execute(null);
            await App.Render(window, dir, "25-transport", "05-edit-route.png", false);
            // The edit-route drawer is closed so the next page opens without it.
            shell.CloseDrawer();
        }

        internal async Task DriversListAsync() {
            if (routeId == null) return;
            // Prints the driver list for the stored route through the API. The returned document
            // id is rendered with the DocumentPrinter from the app's service provider, straight
            // into dir rather than a subfolder.
            DriverListPrinted printed = await api.PrintDriverListAsync(routeId, default(CancellationToken));
            await App.RenderDocument(window, app._services!.GetRequiredService<DocumentPrinter>(),
                printed.Document.Id, dir, "14-drivers-list.png");
        }

        internal Task TransportUrduAsync() {
            return inUrdu(transportUrduPage ??= new Func<Task>(TransportUrduPageAsync));
        }

        internal async Task TransportUrduPageAsync() {
            await shell.OpenAsync("transport");
            await App.Render(window, dir, "25-transport", "06-routes-urdu.png", false);
            if (shell.Page is TransportViewModel routes && routes.Cards.FirstOrDefault() is { } card) {
                await routes.OpenRouteCommand.ExecuteAsync(card.Id);
                await App.Render(window, dir, "25-transport", "07-route-urdu.png", true);
            }
        }

        internal async Task LibraryDeskAsync() {
            await shell.OpenAsync("library");
            await App.Render(window, dir, "26-library", "01-desk.png", true);
            // Stops when the page is not the library desk, the desk has no data, or the desk shows
            // zero copies.
            if (shell.Page is not LibraryViewModel desk || desk.Desk is not { } opened || opened.Counts.Copies == 0) return;

            StudentList students = await api.StudentsAsync(
                new StudentFilters(null, null, null, "active", false, "name", 1, 20), default(CancellationToken));
            StudentListRow? someone = students.Rows.FirstOrDefault();
            LibraryCatalogue catalogue = await api.LibraryCatalogueAsync(null, null, default(CancellationToken), null);
            // The catalogue is already fetched at this point, but without an active student there
            // is no borrower, so the step ends.
            if (someone is null) return;

            // Builds the accession numbers to try from books with copies available and a
            // two-element Range, treated as inclusive. For example, Range [101, 104] yields 101,
            // 102, 103 and 104. At most 40 numbers are taken across all books.
            IEnumerable<int> tries = catalogue.Books
                .Where(book => book.Available > 0 && book.Range is { Count: 2 })
                .SelectMany(book => Enumerable.Range(book.Range[0], book.Range[1] - book.Range[0] + 1))
                .Take(40);

            int? issued = null;
            foreach (int no in tries) {
                desk.Tab = "issue";
                desk.IssueAccession = no.ToString(SvcText.En);
                desk.Borrower = someone.AdmissionNo;
                // issued stays null until the loop breaks, so this renders the issue form only for
                // the first number tried.
                if (issued is null && no == tries.First()) {
                    await App.Render(window, dir, "26-library", "02-issue.png", false);
                }
                await desk.IssueCommand.ExecuteAsync(null);
                // A non-null Status after IssueCommand counts as a successful issue. Otherwise the
                // next accession number is tried.
                if (desk.Status != null) {
                    issued = no;
                    break;
                }
            }
            // If no number could be issued, the return and lost shots are skipped.
            if (issued is not int accession) return;

            await App.Render(window, dir, "26-library", "03-issued.png", false);
            desk.Tab = "return";
            desk.ReturnAccession = accession.ToString(SvcText.En);
            await App.Render(window, dir, "26-library", "04-return.png", false);
            await desk.ReturnCommand.ExecuteAsync(null);
            await App.Render(window, dir, "26-library", "05-returned.png", true);

            // ConfirmLost is set only to render the confirmation prompt. It is then cleared along
            // with the accession, and the tab goes back to "issue", so nothing is marked lost.
            desk.Tab = "lost";
            desk.LostAccession = accession.ToString(SvcText.En);
            desk.ConfirmLost = true;
            await App.Render(window, dir, "26-library", "06-lost-asks-first.png", false);
            desk.ConfirmLost = false;
            desk.LostAccession = "";
            desk.Tab = "issue";
        }

        internal async Task LibraryCatalogueAsync() {
            await shell.OpenAsync("library");
            if (shell.Page is not LibraryViewModel desk) return;
            await desk.CatalogueCommand.ExecuteAsync(null);

            // The page is read again after CatalogueCommand because the shell's page may have
            // changed.
            if (shell.Page is not LibraryViewModel catalogue) return;
            await App.Render(window, dir, "26-library", "07-catalogue.png", true);
            catalogue.AddBookCommand.Execute(null);
            // The add-book form is filled only for the screenshot. The drawer is closed without
            // saving.
            catalogue.BookTitle = "Ainak Wala Jin ki Kahaniyan";
            catalogue.Author = "A. Hameed";
            catalogue.Price = "800";
            catalogue.Copies = "3";
            await App.Render(window, dir, "26-library", "08-add-books.png", false);
            shell.CloseDrawer();

            // The add-copies panel is opened on the first catalogue book, if there is one.
            if (catalogue.Books.FirstOrDefault() is { } book) {
                catalogue.AddCopiesCommand.Execute(book);
                await App.Render(window, dir, "26-library", "09-more-copies-withdraw.png", false);
            }
        }

        internal Task LibraryUrduAsync() {
            return inUrdu(libraryUrduPage ??= new Func<Task>(LibraryUrduPageAsync));
        }

        internal async Task LibraryUrduPageAsync() {
            await shell.OpenAsync("library");
            await App.Render(window, dir, "26-library", "10-desk-urdu.png", true);
            if (shell.Page is LibraryViewModel desk) {
                await desk.CatalogueCommand.ExecuteAsync(null);
                await App.Render(window, dir, "26-library", "11-catalogue-urdu.png", false);
            }
        }

        internal async Task StoreAsync() {
            await shell.OpenAsync("store");
            await App.Render(window, dir, "27-store", "01-stock.png", true);
            if (shell.Page is not StoreViewModel store) return;

            StudentListRow? first = (await api.StudentsAsync(
                new StudentFilters(null, null, null, "active", false, "name", 1, 20), default(CancellationToken)))
                .Rows.FirstOrDefault();
            // Uses the first active student's admission number, or a fixed fallback when the list
            // is empty.
            store.AdmissionNo = first?.AdmissionNo ?? "A-00025";

            // Flattens all sell groups into one list. The first line gets quantity 1 and the last
            // gets 2; with a single line, only the 1 is set.
            List<StoreSellLine> lines = store.SellGroups.SelectMany(group => group.Lines).ToList();
            if (lines.Count > 0) lines[0].Qty = "1";
            if (lines.Count > 1) lines[lines.Count - 1].Qty = "2";
            await App.Render(window, dir, "27-store", "02-sell.png", false);
            // A sale is recorded only when Moves is empty and there are lines. Otherwise every
            // quantity is cleared, so the sell form is not left filled.
            if (store.Moves.Count == 0 && lines.Count > 0) {
                await store.SellCommand.ExecuteAsync(null);
            } else {
                foreach (StoreSellLine line in lines) line.Qty = "";
            }

            // On the first item, the stock panel is toggled open, rendered and closed by setting
            // Open to false. The edit drawer is then rendered and closed.
            if (store.Items.FirstOrDefault() is { } item) {
                store.ToggleStockCommand.Execute(item);
                await App.Render(window, dir, "27-store", "03-receive-or-correct.png", false);
                item.Open = false;
                store.EditItemCommand.Execute(item);
                await App.Render(window, dir, "27-store", "04-edit-item.png", false);
                shell.CloseDrawer();
            }
            // The movements view is loaded last, so it includes any sale made above.
            await store.MovesCommand.ExecuteAsync(null);
            await App.Render(window, dir, "27-store", "05-movements.png", true);
        }

        internal async Task HostelAsync() {
            await shell.OpenAsync("hostel");
            await App.Render(window, dir, "28-hostel", "01-rooms.png", true);
            if (shell.Page is not HostelViewModel hostel) return;

            // Picks the first bed, across rooms in order, that allows an outpass. Setting OutFor
            // to null afterwards closes the outpass form.
            HostelBedItem? bed = hostel.Rooms.SelectMany(room => room.Beds).FirstOrDefault(b => b.CanPass);
            if (bed is not null) {
                await hostel.OutpassForCommand.ExecuteAsync(bed);
                hostel.Reason = "Weekend at home";
                await App.Render(window, dir, "28-hostel", "02-outpass.png", false);
                hostel.OutFor = null;
            }

            // Same search-then-wait pattern as the transport rider search; the first candidate is
            // expanded for the give-bed shot.
            hostel.Query = "a";
            await Task.Delay(1200);
            if (hostel.Candidates.FirstOrDefault() is { } candidate) candidate.Open = true;
            await App.Render(window, dir, "28-hostel", "03-give-bed.png", false);

            if (hostel.Rooms.FirstOrDefault() is { } first) {
                hostel.EditRoomCommand.Execute(first);
                await App.Render(window, dir, "28-hostel", "04-edit-room.png", false);
            }
        }

        internal async Task BoardAsync() {
            await shell.OpenAsync("board");
            await App.Render(window, dir, "29-board", "01-readiness.png", true);
        }
    }

    private sealed partial class SettingsShots {
        /// <summary>
        /// These fields are declared null! and must be assigned by the caller before any step runs.
        /// pick holds step-name prefixes, and dir is the output folder.
        /// </summary>
        public string[] pick = null!;
        public string dir = null!;
        public ShellViewModel shell = null!;
        public MainWindow window = null!;
        public App app = null!;

        /// <summary>
        /// An empty pick runs every step; otherwise a step runs only if its name starts with one of
        /// the prefixes, compared ordinally. For example, pick ["user"] runs "users" but not
        /// "fees-settings". Any exception is appended to snapshot-errors.txt with a "settings"
        /// prefix, and the next step can still run.
        /// </summary>
        internal async Task StepAsync(string what, Func<Task> run) {
            if (pick.Length != 0 && !pick.Any(p => what.StartsWith(p, StringComparison.Ordinal))) return;
            try {
                await run();
            } catch (Exception error) {
                await File.AppendAllTextAsync(Path.Combine(dir, "snapshot-errors.txt"),
                    "settings " + what + ": " + error + Environment.NewLine, default(CancellationToken));
            }
        }

        /// <summary>
        /// Renders the page in the current language, toggles the language and renders again. The
        /// toggle back sits in finally so a failed render does not leave the app in the other
        /// language.
        /// </summary>
        internal async Task ModulesAsync() {
            await shell.OpenAsync("modules");
            await App.Render(window, dir, "34-settings", "40-modules.png", true);
            shell.ToggleLanguageCommand.Execute(null);
            try {
                await shell.OpenAsync("modules");
                await App.Render(window, dir, "34-settings", "41-modules-urdu.png", true);
            } finally {
                shell.ToggleLanguageCommand.Execute(null);
            }
        }

        /// <summary>
        /// Uses the same toggle-render-restore pattern as ModulesAsync, for the attendance settings
        /// page.
        /// </summary>
        internal async Task AttendanceSettingsAsync() {
            await shell.OpenAsync("attendance-settings");
            await App.Render(window, dir, "34-settings", "60-attendance-and-apps.png", true);
            shell.ToggleLanguageCommand.Execute(null);
            try {
                await shell.OpenAsync("attendance-settings");
                await App.Render(window, dir, "34-settings", "61-attendance-and-apps-urdu.png", true);
            } finally {
                shell.ToggleLanguageCommand.Execute(null);
            }
        }

        /// <summary>
        /// Switches the settings hub through subjects, calendar and campuses modes. The subject
        /// edit form is opened only if a subject exists, and the new campus form is filled but not
        /// saved.
        /// </summary>
        internal async Task SettingsHubAsync() {
            await shell.OpenAsync("settings");
            await App.Render(window, dir, "34-settings", "01-settings-hub.png", true);
            if (shell.Page is not AllSettingsViewModel hub) return;

            await hub.ShowModeAsync("subjects");
            await App.Render(window, dir, "34-settings", "02-subjects-rooms.png", true);
            if (hub.Subjects.FirstOrDefault() is { } subject) {
                hub.EditSubject(subject);
                await App.Render(window, dir, "34-settings", "03-subject-edit.png", false);
            }
            await hub.ShowModeAsync("calendar");
            await App.Render(window, dir, "34-settings", "04-sessions-holidays.png", true);
            await hub.ShowModeAsync("campuses");
            await App.Render(window, dir, "34-settings", "05-campuses.png", false);
            hub.AddCampus();
            hub.CampusName = "Bahria Town campus";
            hub.CampusCode = "BTC";
            hub.CampusPrefix = "BT";
            hub.CampusCity = "Lahore";
            await App.Render(window, dir, "34-settings", "06-campus-add.png", true);
        }

        internal async Task UsersAsync() {
            await shell.OpenAsync("users");
            await App.Render(window, dir, "34-settings", "07-users-list.png", true);
            if (shell.Page is not UsersRolesViewModel users) return;

            // Fills the add-person form. The role of the first grant row is set to the "Fee
            // cashier" role only when that role exists.
            users.AddPerson();
            users.FullName = "Amna Saleem";
            users.Email = "amna.saleem@school.example";
            users.Phone = "0300-0000002";
            if (users.RoleChoices.FirstOrDefault(r => r.Name == "Fee cashier") is { } cashierChoice) {
                users.Grants[0].RoleId = cashierChoice.Id;
            }
            await App.Render(window, dir, "34-settings", "08-users-add-person.png", false);

            // Setting UserQuery alone does not refresh Users; the pager is reloaded before the
            // list is searched.
            users.UserQuery = "Bilal Ahmed";
            await users.Pager.ReloadAsync();
            // The cashier is found by username or display name. Their edit form is closed before
            // the password panel is opened, and that panel is closed again afterwards.
            UserRow? cashier = users.Users.FirstOrDefault(u => u.U.Username == "cashier.demo" || u.U.Name == "Bilal Ahmed");
            if (cashier is not null) {
                users.EditUser(cashier);
                await App.Render(window, dir, "34-settings", "09-users-edit-roles.png", false);
                users.CloseFormCommand.Execute(null);
                cashier.PasswordOpen = true;
                await App.Render(window, dir, "34-settings", "10-users-reset-password.png", false);
                cashier.PasswordOpen = false;
            }

            users.UserQuery = "";
            await users.Pager.ReloadAsync();
            // For the first legacy user, the language is switched through L.Instance rather than
            // the shell command. The pager is reloaded after each switch so the rows pick up the
            // language.
            if (users.Users.FirstOrDefault(u => u.Legacy) is { } legacy) {
                users.EditUser(legacy);
                await App.Render(window, dir, "34-settings", "37-users-legacy-add-email-or-mobile.png", true);
                users.CloseFormCommand.Execute(null);
                L.Instance.Use("ur");
                await users.Pager.ReloadAsync();
                await App.Render(window, dir, "34-settings", "38-users-list-urdu.png", true);
                L.Instance.Use("en");
                await users.Pager.ReloadAsync();
            }

            await users.ShowRolesAsync();
            // Selects the cashier role, matched by key or name, then the owner role; each
            // selection is rendered even when no match is found.
            if (users.Roles.FirstOrDefault(r => r.R.Key == "cashier" || r.R.Name == "Fee cashier") is { } cashierRole) {
                users.PickRole(cashierRole);
            }
            await App.Render(window, dir, "34-settings", "11-roles-cashier.png", true);
            if (users.Roles.FirstOrDefault(r => r.Owner) is { } owner) {
                users.PickRole(owner);
            }
            await App.Render(window, dir, "34-settings", "12-roles-owner.png", true);
        }

        internal async Task FeesSettingsAsync() {
            await shell.OpenAsync("fees-settings");
            await App.Render(window, dir, "34-settings", "13-fees-structure-banks.png", true);
            if (shell.Page is not FeesBanksViewModel fees) return;

            // ToggleAll is run twice, so the heads view is back in its starting state before the
            // first bank and the LAB head are put in edit for one shot.
            fees.ToggleAllCommand.Execute(null);
            await App.Render(window, dir, "34-settings", "14-fees-all-heads.png", false);
            fees.ToggleAllCommand.Execute(null);
            if (fees.Banks.FirstOrDefault() is { } bank) fees.EditBank(bank);
            if (fees.Heads.FirstOrDefault(h => h.H.Code == "LAB") is { } lab) fees.EditHead(lab);
            await App.Render(window, dir, "34-settings", "15-fees-edit-head-and-bank.png", true);
        }
    }
}
