using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using Npgsql;
using Xunit;

namespace DraraRix.Tests.Core;

/// <summary>The schema scripts through the real Migrator, and the roles and functions they set up.</summary>
public sealed class SchemaTests
{
    [Fact]
    public async Task A_fresh_database_takes_every_script_once()
    {
        var name = "drararix_schema_" + Guid.NewGuid().ToString("N")[..8];
        await using (var owner = new NpgsqlConnection(TestSchools.Connection("eb_owner", "postgres")))
            await owner.ExecuteAsync($"CREATE DATABASE {name}");
        try
        {
            var applied = await new Migrator(TestSchools.Connection("eb_owner", name)).MigrateAsync();
            Assert.Equal(Migrator.Scripts().Count, applied.Count);
            Assert.Empty(await new Migrator(TestSchools.Connection("eb_owner", name)).MigrateAsync());
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var owner = new NpgsqlConnection(TestSchools.Connection("eb_owner", "postgres"));
            await owner.ExecuteAsync($"DROP DATABASE IF EXISTS {name} WITH (FORCE)");
        }
    }

    [Fact]
    public async Task The_app_role_sees_its_own_school_only_and_a_token_resolves_to_it()
    {
        var (a, schoolA) = await TestSchools.NewAsync("Schema");
        var (b, schoolB) = await TestSchools.NewAsync("Schema");
        await using (a) await using (b)
        {
            await a.SetContextAsync(schoolA.TenantId, schoolA.CampusId, schoolA.OwnerId);
            var seen = (await a.QueryAsync<Guid>("SELECT id FROM campuses")).ToList();
            Assert.Contains(schoolA.CampusId, seen);
            Assert.DoesNotContain(schoolB.CampusId, seen);

            var issued = await new SignIn(a).IssueAsync("staff_device", "Front desk", schoolA.OwnerId, schoolA.CampusId);
            var resolved = await new SignIn(b).ResolveAsync(issued.Token);
            Assert.Equal((schoolA.TenantId, schoolA.CampusId, schoolA.OwnerId),
                (resolved!.tenant_id, resolved.campus_id, resolved.user_id));
            Assert.Null(await new SignIn(b).ResolveAsync(issued.Token + "x"));
        }
    }
}
