/*
 * Tests staff leave, payroll rules and crash reports through the owner's client against the shared
 * server. The licence refuses adding staff, so the leave test first confirms that refusal, then
 * inserts a staff member directly and applies for and approves leave for that member. The other
 * two tests save and read back payroll shares, and send a caught exception as a crash report.
 */
using Dapper;
using DraraRix.Tests.Server;
using Npgsql;

namespace DraraRix.Client.Tests;

/// <summary>The staff leave, payroll rules and crash report calls send the names the server reads.</summary>
[Collection(ServerCollection.Name)]
public class StaffNamesTests(ServerFixture server)
{
    [Fact]
    public async Task Staff_leave_applied_for_a_member_is_approved()
    {
        var api = await server.OwnerApiAsync();
        // Adding staff is payroll's, which the licence guard refuses here; the member is put in as it would.
        var refused = await Assert.ThrowsAsync<ForbiddenException>(() => api.SaveStaffAsync(new StaffForm("Nadia", "Teacher", 30000m, "")));
        Assert.Equal("licence.restricted", refused.Code);
        await using var pg = new NpgsqlConnection(ServerFixture.Connection("eb_owner", ServerFixture.Database));
        // The insert puts an active staff member with a unique name in the main campus and returns
        // the new id for the leave request.
        var staff = await pg.ExecuteScalarAsync<Guid>("""
            INSERT INTO staff (tenant_id, campus_id, status, full_name, designation, joined_on)
            SELECT tenant_id, id, 'active', 'Nadia ' || gen_random_uuid(), 'Teacher', current_date FROM campuses WHERE name = 'Main Campus' RETURNING id
            """);

        await api.SetModuleAsync("staff_leave", true);
        var from = DateOnly.FromDateTime(DateTime.Today).AddDays(10);
        // Leave is for three days from ten days ahead, applied on behalf of the inserted member.
        var applied = await api.ApplyStaffLeaveAsync(from, from.AddDays(2), "leave", "Family wedding", staff.ToString());
        var decided = await api.DecideStaffLeaveAsync(applied.Request.Id, true, "Enjoy");
        Assert.Equal("approved", decided.Status);
        // Approval returns a count of marked entries, and it must be above zero for the approved
        // days.
        Assert.True(decided.Marked > 0);
    }

    [Fact]
    public async Task The_provident_fund_shares_read_back_as_saved()
    {
        var api = await server.OwnerApiAsync();
        await api.SetModuleAsync("payroll", true);
        await api.SavePayrollRulesAsync(5.5m, 7m);
        Assert.Equal(new PayrollRules(5.5m, 7m), (await api.PayrollAsync()).Rules);
    }

    [Fact]
    public async Task A_crash_report_is_received()
    {
        var api = await server.OwnerApiAsync();
        Exception caught;
        // The exception is thrown and caught so it carries a real stack trace, as one caught in
        // the app would.
        try { throw new InvalidOperationException("The grid lost its row"); } catch (Exception e) { caught = e; }
        Assert.True((await api.ReportErrorAsync(caught, "1.0.0", "fees")).Received);
    }
}
