/*
 * Runs the built server, exiting 0 normally, or 2 after printing an invalid-settings error.
 */
using DraraRix.Server;

try
{
    var app = ServerApp.Build(args, null);
    await app.RunAsync();
    return 0;
}
catch (InvalidOperationException ex) when (ex.Message.StartsWith("The campus server's settings are not valid", StringComparison.Ordinal))
{
    Console.Error.WriteLine(ex.Message);
    return 2;
}
