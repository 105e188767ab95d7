/*
 * Checks the family portal end to end. The office sets up a guardian for a child, gives that
 * guardian a login, turns the portal on and publishes a notice needing acknowledgement. A separate
 * client then signs in with that login and reads the child back and acknowledges the notice. The
 * child is written straight into the database with a section and enrolment, and the guardian id is
 * looked up there too, since the office API returns only the link.
 */
using Dapper;
using DraraRix.Tests.Server;
using Npgsql;

namespace DraraRix.Client.Tests;

/// <summary>The family portal reads the names the server writes, through a family login made by the office.</summary>
[Collection(ServerCollection.Name)]
public class FamilyNamesTests(ServerFixture server)
{
    [Fact]
    public async Task A_family_sees_its_child_and_acknowledges_a_notice()
    {
        var office = await server.OwnerApiAsync();
        // Admissions are refused without a licence, so the child is put in as an admission would, in a class.
        await using var pg = new NpgsqlConnection(ServerFixture.Connection("eb_owner", ServerFixture.Database));
        // The chained inserts create a section with a random name in one class under a current
        // session, then a student, then that student's enrolment. They return the student id and
        // the class name joined to the section name with a space, which is the text the family
        // sees as the child's class.
        var (student, classSection) = await pg.QuerySingleAsync<(Guid, string)>("""
            WITH sec AS (INSERT INTO sections (tenant_id, campus_id, session_id, class_id, name, shift)
                SELECT c.tenant_id, c.campus_id, a.id, c.id, upper(left(gen_random_uuid()::text, 6)), 'morning' FROM school_classes c
                JOIN academic_sessions a ON a.campus_id = c.campus_id AND a.is_current LIMIT 1
                RETURNING id, tenant_id, campus_id, session_id, (SELECT name FROM school_classes WHERE id = class_id) || ' ' || name AS shown),
            st AS (INSERT INTO students (tenant_id, campus_id, full_name, full_name_ur, admission_no)
                SELECT tenant_id, campus_id, 'Ali Raza', 'علی رضا', 'A-' || gen_random_uuid() FROM sec RETURNING id),
            en AS (INSERT INTO enrollments (tenant_id, campus_id, student_id, section_id, session_id, roll_no)
                SELECT sec.tenant_id, sec.campus_id, st.id, sec.id, sec.session_id, '7' FROM sec, st)
            SELECT st.id, sec.shown FROM st, sec
            """);
        // The guardian gets only two rights, and the portal's five flags are checked against them
        // at 205.
        var link = await office.AddGuardianAsync(student.ToString(), new NewGuardian(null, "Raza Khan", null, null, "father", true,
            ["can_view_attendance", "can_pay"]));
        // AddGuardianAsync returns the link's id, and the guardian's own id, which the login
        // needs, is read from the guardian_student row.
        var guardian = await pg.ExecuteScalarAsync<Guid>("SELECT guardian_id FROM guardian_student WHERE id = @id::uuid", new { id = link.LinkId });
        var email = $"raza-{Guid.NewGuid():N}@family.test";
        await office.CreateFamilyLoginAsync(guardian.ToString(), email, "", "family-pass-1");
        await office.SetModuleAsync("portal", true);
        var notice = await office.PublishNoticeAsync(new NewNotice("Fee week", "Fees are due by Friday", NeedsAck: true));

        // This is a separate client with no token, so the calls below run as the family rather
        // than the office.
        var family = server.Api();
        family.Http.Token = (await family.SignInAsync(email, "family-pass-1", "Home phone")).Token;
        var child = Assert.Single(await family.FamilyChildrenAsync());
        Assert.Equal(("Ali Raza", "علی رضا", classSection), (child.Name, child.NameUr, child.Class));
        // Exactly two flags are true, matching the two rights granted at 193.
        Assert.Equal(new FamilyChildRights(true, false, false, true, false), child.Rights);
        Assert.True(child.Freshness.Live);

        var first = await family.AcknowledgeNoticeAsync(notice.Id, student.ToString());
        Assert.Equal((notice.Id, student.ToString(), true, true), (first.NoticeId, first.StudentId, first.Acknowledged, first.FirstTime));
        // A second acknowledgement is accepted but reported as not the first time.
        Assert.False((await family.AcknowledgeNoticeAsync(notice.Id, student.ToString())).FirstTime);
    }
}
