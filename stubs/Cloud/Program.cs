// Stand-in for the cloud platform, which is another program and not here: it answers the routes the
// campus code calls (sync, join, the exchange and messaging rounds, licence) and the first-run
// screen's online account (sign-in, keys, sign-up), keeping what it receives under its data folder.
// Billing, the helpdesk, the SMS gateway, the licence server and the account service are not
// rebuilt: nothing is paid or decided, no new school is admitted, and the licence server always
// refuses.
using DraraRix.Cloud;

CloudApp.Build(args).Run();

namespace DraraRix.Cloud
{
    /// <summary>The stand-in's app, built here so a test can start it in its own process.</summary>
    public static class CloudApp
    {
        public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            configure?.Invoke(builder);
            var app = builder.Build();
            var dataDir = Path.GetFullPath(app.Configuration["DataDir"] ?? "run/cloud");
            Directory.CreateDirectory(dataDir);

            app.MapSync(dataDir);
            app.MapRounds(dataDir);
            app.MapComputer(dataDir);
            return app;
        }
    }
}
