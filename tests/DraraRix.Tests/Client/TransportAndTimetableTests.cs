/*
 * Tests transport stops, timetable substitutions and bank deposits through the real client and
 * server. Rows the product only writes behind the licence, or not at all, are inserted as the
 * database owner: students, a challan, and a bell schedule. Every name carries a per-test random
 * tag so runs against the shared database don't collide. The substitution test also signs in as a
 * second user to see that user's day.
 */
using Dapper;
using DraraRix.Tests.Server;
using Npgsql;

namespace DraraRix.Client.Tests;

/// <summary>Route stops, substitutions and bank deposits, through the real client and handlers.</summary>
[Collection(ServerCollection.Name)]
public class TransportAndTimetableTests(ServerFixture server)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own tag.
    /// </summary>
    private readonly string tag = Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Readies the fixture's school, then returns a client holding the token for the given login.
    /// </summary>
    private async Task<DraraRixApi> SignInAsync(string email, string password)
    {
        await server.SchoolAsync();
        var api = server.Api();
        api.Http.Token = (await api.SignInAsync(email, password, "Office PC")).Token;
        return api;
    }

    /// <summary>SQL as the owner: rows the product writes only behind the licence (admissions, challans) or not at all (bells).</summary>
    private static async Task<T> SqlAsync<T>(string sql, object? args = null)
    {
        await using var db = new NpgsqlConnection(ServerFixture.Connection("eb_owner", ServerFixture.Database));
        // QuerySingleAsync throws unless the statement returns exactly one row, so each insert
        // here must produce one.
        return await db.QuerySingleAsync<T>(sql, args);
    }

    /// <summary>
    /// Inserts a bare student with only a name in the main campus and returns the id.
    /// </summary>
    private static Task<Guid> StudentAsync(string name) => SqlAsync<Guid>(
        "INSERT INTO students (tenant_id, campus_id, full_name) SELECT tenant_id, id, @name FROM campuses WHERE name = 'Main Campus' RETURNING id",
        new { name });

    [Fact]
    public async Task Saved_stops_read_back_and_a_student_rides_from_one()
    {
        var api = await SignInAsync(ServerFixture.OwnerEmail, ServerFixture.OwnerPassword);
        await api.SetModuleAsync("transport", true);
        var route = await api.SaveRouteAsync(null, new TransportRouteInput("Route " + tag, 20, "1500"));

        // Null ids mark both stops as new, and the second stop is sent without times.
        await api.SaveStopsAsync(route.Id, [new(null!, "Gate " + tag, "07:10", "13:40"), new(null!, "Mall " + tag)]);
        var stops = (await api.TransportRouteAsync(route.Id)).Stops;
        // The stops read back in the order they were saved.
        Assert.Equal(["Gate " + tag, "Mall " + tag], stops.Select(s => s.Name));

        var student = (await StudentAsync("Rider " + tag)).ToString();
        // The student is placed on the route at the second stop, so the refusal below hinges on
        // leaving that stop out.
        await api.AssignTransportAsync(route.Id, student, stops[1].Id);
        Assert.Equal("Mall " + tag, (await api.StudentTransportAsync(student)).Stop);

        // The stop the student rides from is not removed under them.
        var refused = await Assert.ThrowsAsync<DraraRix.Client.Http.ApiException>(() => api.SaveStopsAsync(route.Id, [new(stops[0].Id, stops[0].Name)]));
        Assert.Equal("invalid", refused.Code);
    }

    [Fact]
    public async Task A_substitute_assigned_shows_in_the_substitutes_day()
    {
        var api = await SignInAsync(ServerFixture.OwnerEmail, ServerFixture.OwnerPassword);
        await api.SetModuleAsync("timetable", true);
        var users = await api.SettingsUsersAsync();
        var email = $"cover{tag}@school.test";
        // The new user gets the subject teacher role and becomes the substitute below.
        var cover = await api.CreateUserAsync("Cover " + tag, email, null, "secret-" + tag,
            [new RoleGrant(users.Roles.First(r => r.Key == "subject_teacher").Id)]);
        var subject = await api.SaveSubjectAsync(null, "S" + tag, "Subject " + tag, null);
        var section = (await api.SaveSectionAsync(null, (await api.SaveClassAsync(null, "Class " + tag, null, 90)).Id, "A")).Id;

        // A Monday of its own, with one bell period.
        var monday = new DateOnly(2031, 3, 3).AddDays(7 * Random.Shared.Next(500));
        // Adds a bell schedule for weekday 1 from the chosen date, with one period from 08:00 to
        // 08:40, for the timetable to use.
        await SqlAsync<int>("""
            WITH s AS (INSERT INTO bell_schedules (tenant_id, campus_id, name, shift, weekdays, effective_from, priority)
                       SELECT tenant_id, id, @name, 'morning', '[1]', @monday, 0 FROM campuses WHERE name = 'Main Campus' RETURNING id, tenant_id)
            INSERT INTO bell_slots (tenant_id, schedule_id, ordinal, period_no, kind, label, starts_at, ends_at)
            SELECT tenant_id, id, 1, 1, 'period', 'Period 1', '08:00', '08:40' FROM s RETURNING 1
            """, new { name = "Bells " + tag, monday = monday.ToDateTime(TimeOnly.MinValue) });
        var draft = await api.CreateTimetableDraftAsync(monday);
        // The owner teaches the new subject in one cell, and the returned grid keys that cell as
        // "1:1".
        var grid = await api.SetTimetableCellAsync(draft.Id!, section, 1, 1, subject.Id, users.Me!);
        await api.PublishTimetableAsync(draft.Id!, monday);

        // The cover user is assigned to that cell's lesson on the given date.
        await api.SaveSubstitutionAsync(grid.Cells["1:1"][0].Id, monday, "assign", cover.Id);
        // The cover user signs in and asks for the day at 08:10, inside the bell period.
        var day = await (await SignInAsync(email, "secret-" + tag)).TeacherTodayAsync(monday.ToDateTime(new TimeOnly(8, 10)));
        Assert.Contains(day.Day.Items, i => i.Subject == "Subject " + tag && i.Covering);
    }

    [Fact]
    public async Task A_bank_deposit_confirms_into_a_receipt_of_the_deposit_date()
    {
        var api = await SignInAsync(ServerFixture.OwnerEmail, ServerFixture.OwnerPassword);
        await api.SetModuleAsync("bank", true);
        var student = await StudentAsync("Depositor " + tag);
        // Challans are issued behind the licence, so this one is put in as issued.
        var no = $"ZZ-C-{Random.Shared.Next(100_000, 999_999)}";
        await SqlAsync<Guid>("""
            INSERT INTO challans (tenant_id, campus_id, challan_no, student_id, issued_on, due_on, amount_due)
            SELECT tenant_id, campus_id, @no, id, current_date, current_date + 10, 2500 FROM students WHERE id = @student RETURNING id
            """, new { no, student });

        // The date is taken at UTC+5 and moved two days back, so it differs from the day the
        // statement is uploaded.
        var deposited = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(5)).AddDays(-2);
        // One credit of 2500.00, matching the challan amount, with the challan number in the
        // narration and the date written day first.
        var csv = $"Date,Narration,Reference,Debit,Credit,Balance\n{deposited:dd/MM/yyyy},CASH DEPOSIT FEE {no},TRX{tag},,2500.00,9000.00\n";
        var review = await api.UploadBankStatementAsync($"statement-{tag}.csv", System.Text.Encoding.UTF8.GetBytes(csv));
        // Every line of the review is confirmed, and this statement has one.
        var done = await api.ConfirmBankLinesAsync(review.Statement.Id, review.Lines.Select(l => l.Id));

        Assert.Equal(1, done.Confirmed);
        var line = done.Review.Lines.Single();
        // The payment's posting date must be the deposit date from the statement, not the day it
        // was confirmed.
        Assert.Equal($"{deposited:yyyy-MM-dd}", await SqlAsync<string>("SELECT posting_date::text FROM payments WHERE id = @id::uuid", new { id = line.PaymentId }));
    }
}
