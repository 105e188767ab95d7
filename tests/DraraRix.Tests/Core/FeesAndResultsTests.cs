/*
 * Checks two behaviours against a newly provisioned school database. First, ending a fee
 * concession stops it reducing charges due after the end date. Second, result metrics cut marks to
 * two decimals. The concession test seeds a fee head, a student and two charges by SQL, then
 * grants and ends the concession through Concessions before reading the stored amounts.
 */
using DraraRix.Core;
using DraraRix.Core.Exams;
using DraraRix.Core.Fees;
using Xunit;

namespace DraraRix.Tests.Core;

/// <summary>Concessions on PostgreSQL, in a new school made by the provisioner, and the result sheet's metrics.</summary>
public sealed class FeesAndResultsTests
{
    [Fact]
    public async Task An_ended_concession_no_longer_reduces_open_charges_due_after_its_end()
    {
        var (db, _) = await TestSchools.NewAsync("Concessions");
        await using var session = db;
        Guid head = Guid.NewGuid(), student = Guid.NewGuid();
        var today = Clock.Today();
        // The two 3000 charges fall due 10 and 40 days out, on either side of the end date set
        // below.
        await db.ExecuteAsync("""
            INSERT INTO fee_heads (id, tenant_id, name, code, kind, sort_order) VALUES (@head, @t, 'Tuition', @code, 'income', 1);
            INSERT INTO students (id, tenant_id, campus_id, full_name, admission_no) VALUES (@student, @t, @c, 'Ayesha Khan', 'A-1');
            INSERT INTO fee_charges (tenant_id, campus_id, student_id, fee_head_id, due_on, amount, status)
            VALUES (@t, @c, @student, @head, @soon::date, 3000, 'active'), (@t, @c, @student, @head, @later::date, 3000, 'active');
            """, new { head, student, t = db.Tenant, c = db.Campus, code = "T" + head.ToString("N")[..6],
                soon = today.AddDays(10).ToDateTime(TimeOnly.MinValue), later = today.AddDays(40).ToDateTime(TimeOnly.MinValue) });
        var concessions = new Concessions(db);

        var granted = await concessions.GrantAsync(student, head, "scholarship", "50", null, "Merit award", today, true);
        // Day 20 lies between the due dates, so only the later charge loses its 1500 concession.
        await concessions.EndAsync(granted.Id, today.AddDays(20));

        // Applied counts both charges reduced at grant time, before the end.
        Assert.Equal(2, granted.Applied);
        Assert.Equal(new[] { 1500m, 0m }, await db.QueryAsync<decimal>(
            "SELECT concession_amount FROM fee_charges WHERE student_id = @student ORDER BY due_on", new { student }));
    }

    [Fact]
    public void A_mark_with_more_than_two_decimals_counts_truncated_to_two_as_the_server_does()
    {
        var stats = ResultMetrics.Summarise([new ResultMetrics.Input("entered", "26.999", "30")]);
        // 26.999 is cut to 26.99, and 26.99 of 30 is 89.966…, giving 89.97. Without the cut it
        // would give 90.
        Assert.Equal(89.97, stats.mean_student_percentage);
        // With a single entry, the combined percentage equals the highest.
        Assert.Equal(stats.combined_percentage, stats.highest);
    }
}
