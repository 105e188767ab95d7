/*
 * Checks support attachments and attendance decisions through the owner's client. One test opens a
 * ticket with a file, replies with another file, and downloads both back byte for byte. The other
 * writes a pending attendance correction and a pending student leave straight into the database,
 * then rejects each with a note through the API and finds the note in the lists.
 */
using DraraRix.Tests.Server;
using Npgsql;

namespace DraraRix.Client.Tests;

/// <summary>Support attachments and attendance decisions send the names the campus server reads.</summary>
[Collection(ServerCollection.Name)]
public class SupportAndAttendanceNamesTests(ServerFixture server)
{
    [Fact]
    public async Task A_tickets_attachments_download_back_identical()
    {
        var api = await server.OwnerApiAsync();
        byte[] first = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3], second = [0x25, 0x50, 0x44, 0x46, 4, 5];
        // The ticket opens with the first file attached, and the reply carries the second, so
        // messages 0 and 1 below hold them in that order.
        var opened = await api.OpenTicketAsync("Printer stops", "technical", false, "The challan printer stops halfway.",
            new SupportFile(first, "screen.png"));
        await api.ReplyTicketAsync(opened.Id, "Here is the log.", new SupportFile(second, "log.pdf"));

        var messages = (await api.TicketAsync(opened.Id)).Messages;
        Assert.Equal(first, await api.SupportAttachmentAsync(messages[0].Id));
        Assert.Equal(second, await api.SupportAttachmentAsync(messages[1].Id));
    }

    [Fact]
    public async Task A_correction_and_a_leave_are_rejected_with_their_note()
    {
        var api = await server.OwnerApiAsync();
        await api.SetModuleAsync("leave", true);
        // Students come only through admission, which the licence refuses here: a section, the
        // pending correction and the leave are written straight into the server's database (the
        // child off the active rolls, so the other tests' lists stay empty).
        await using var db = new NpgsqlConnection(ServerFixture.Connection("eb_owner", ServerFixture.Database));
        // The raw NpgsqlCommand below needs an open connection, unlike the Dapper calls elsewhere,
        // which open it themselves.
        await db.OpenAsync();
        // The chain builds a section, a submitted register for date @d, a pending correction with
        // no changes, a student with status 'left', and that student's pending leave for the same
        // day. It returns the correction and leave ids as text.
        await using var seed = new NpgsqlCommand("""
            WITH sec AS (INSERT INTO sections (tenant_id, campus_id, class_id, name)
                         SELECT k.tenant_id, k.campus_id, k.id, 'LV' || @d FROM school_classes k JOIN campuses c ON c.id = k.campus_id
                         WHERE c.name = 'Main Campus' LIMIT 1 RETURNING id, tenant_id, campus_id),
            reg AS (INSERT INTO attendance_registers (tenant_id, campus_id, section_id, date, status)
                    SELECT tenant_id, campus_id, id, @d, 'submitted' FROM sec RETURNING id, tenant_id, campus_id),
            cor AS (INSERT INTO attendance_corrections (tenant_id, campus_id, register_id, reason, changes, status)
                    SELECT tenant_id, campus_id, id, 'Taken in the wrong row', '[]', 'pending' FROM reg RETURNING id),
            stu AS (INSERT INTO students (tenant_id, campus_id, full_name, admission_no, status)
                    SELECT tenant_id, campus_id, 'Leave Child', 'LV-' || @d, 'left' FROM sec RETURNING id, tenant_id, campus_id),
            lv AS (INSERT INTO leave_requests (tenant_id, campus_id, student_id, from_date, to_date, reason, status)
                   SELECT tenant_id, campus_id, id, @d, @d, 'Family wedding', 'pending' FROM stu RETURNING id)
            SELECT (SELECT id FROM cor)::text, (SELECT id FROM lv)::text
            """, db);
        // A random day within about eight years gives the section name, admission number and
        // register date a value unlikely to repeat between runs.
        seed.Parameters.AddWithValue("d", new DateOnly(2030, 1, 1).AddDays(Random.Shared.Next(0, 3000)));
        await using var r = await seed.ExecuteReaderAsync();
        await r.ReadAsync();
        var (correction, leave) = (r.GetString(0), r.GetString(1));

        Assert.Equal("rejected", (await api.DecideCorrectionAsync(correction, false, "Ask the class teacher")).Status);
        // A rejected student leave reads "declined", not "rejected" as for corrections.
        Assert.Equal("declined", (await api.DecideStudentLeaveAsync(leave, false, "Exams that week")).Status);
        Assert.Contains((await api.CorrectionsAsync()).Rows, c => c.Id == correction && c.DecisionNote == "Ask the class teacher");
        Assert.Contains((await api.StudentLeaveAsync()).Rows, l => l.Id == leave && l.DecisionNote == "Exams that week");
    }
}
