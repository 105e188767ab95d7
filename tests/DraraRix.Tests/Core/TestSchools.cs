using DraraRix.Core.Data;
using DraraRix.Core.Onboarding;
using Npgsql;

namespace DraraRix.Tests.Core;

/// <summary>The test database (DRARARIX_TEST_DB), migrated, and new schools made in it by the provisioner.</summary>
internal static class TestSchools
{
    public static string Connection(string user, string? database = null) =>
        $"Host=127.0.0.1;Username={user};Password=drararix;Database={database ?? Environment.GetEnvironmentVariable("DRARARIX_TEST_DB") ?? "drararix_test"}";

    /// <summary>A new school named <paramref name="name"/> and a tag, its session on the app role.</summary>
    public static async Task<(CampusSession Db, SchoolProvisioner.School School)> NewAsync(string name)
    {
        await new Migrator(Connection("eb_owner")).MigrateAsync();
        var db = await CampusSession.OpenAsync(NpgsqlDataSource.Create(Connection("eb_app")));
        var tag = Guid.NewGuid().ToString("N")[..6];
        var school = await new SchoolProvisioner(db).ProvisionAsync(new SchoolProvisioner.Input(
            name + " School " + tag, "Main", "M" + tag, "S" + tag, "primary", "Owner", name.ToLowerInvariant() + tag, "secret-" + tag));
        return (db, school);
    }
}
