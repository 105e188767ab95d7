namespace DraraRix.Client;

/// <summary>Slim <c>{Id, Name}</c> mirror of server's ClassOption projection.</summary>
public sealed record ClassOption(string Id, string Name);
