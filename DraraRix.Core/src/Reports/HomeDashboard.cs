/*
 * Builds the home screen's figures in a single pass. An Authorizer is asked about each permission,
 * and the matching report or count runs only when it is granted; otherwise that field comes back
 * as null, false or zero. Sync status and today's attendance are fetched once and passed to the
 * owner briefing so it reuses them.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Reports;

/// <summary>The home screen's numbers, each behind its permission.</summary>
public sealed class HomeDashboard
{
    readonly CampusSession db;
    public HomeDashboard(CampusSession db) { this.db = db; }

    /// <summary>
    /// Nullable members are null when the viewer lacks the permission behind them, and Finance
    /// tells the screen whether the three money figures were fetched at all.
    /// </summary>
    public sealed record Home(bool Finance, CollectionReport.Totals? Today, CollectionReport.Totals? Month,
        decimal? Outstanding, int Students, int Sections, Sync.SyncStatus.Summary? Sync,
        // Quick actions and steps the staff may themselves take.
        bool CanCollect, int SetupLeft,
        IReadOnlyDictionary<string, int>? Attendance,
        bool CanAdmit, bool CanTeach,
        // The plain-language day summary.
        OwnerBriefing.Briefing? Briefing);

    public async Task<Home> BuildAsync()
    {
        var auth = new Authorizer(db);
        var finance = await auth.CanAsync("reports.finance");
        var report = new CollectionReport(db);
        // Anonymous object that supplies the @c parameter to both count queries below.
        var campus = new { c = db.Campus };
        // Used only for the outstanding figure, while attendance reads the current Karachi time
        // instead.
        var today = Clock.Today();

        // Computed before the record so the same value fills both the Sync field and the briefing,
        // avoiding a second status query.
        Sync.SyncStatus.Summary? sync = await auth.CanAsync("sync.manage")
            ? await new Sync.SyncStatus(db).SummaryAsync() : null;

        // Today's attendance, when the viewer may see registers.
        IReadOnlyDictionary<string, int>? attendance = await auth.CanAsync("reports.attendance")
            ? (await new Academics.AttendanceReport(db).DayAsync(Clock.KarachiNow().DateTime)).totals
            : null;

        // Arguments are awaited one after another from left to right, so every query waits for the
        // previous one. Money queries never run when finance is false. The section count includes
        // only sections in the current academic session.
        return new Home(
            finance,
            finance ? await report.TotalsAsync(Period.Resolve("today")) : null,
            finance ? await report.TotalsAsync(Period.Resolve("this_month")) : null,
            finance ? await report.OutstandingAtAsync(today) : null,
            await db.ScalarAsync<int>(
                "SELECT count(*)::int FROM students WHERE campus_id = @c AND status = 'active'", campus),
            await db.ScalarAsync<int>(
                "SELECT count(*)::int FROM sections s JOIN academic_sessions a ON a.id = s.session_id "
                + "WHERE a.is_current AND s.campus_id = @c", campus),
            sync,
            CanCollect: await auth.CanAsync("fees.collect"),
            SetupLeft: await auth.CanAsync("settings.manage")
                ? (await new Onboarding.SetupChecklist(db).ChecklistAsync()).Count(s => !s.Done) : 0,
            Attendance: attendance,
            CanAdmit: await auth.CanAsync("students.admit"),
            CanTeach: await auth.CanAsync("attendance.mark"),
            Briefing: await new OwnerBriefing(db) { AttendanceToday = attendance, Sync = sync }.BuildAsync());
    }
}
