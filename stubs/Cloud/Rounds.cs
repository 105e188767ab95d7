namespace DraraRix.Cloud;

/// <summary>The exchange, messaging relay and licence routes of the cloud stand-in.</summary>
public static class Rounds
{
    public static void MapRounds(this WebApplication app, string dataDir)
    {
    }
}
