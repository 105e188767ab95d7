// Stand-in for the cloud platform, which is another program and not here: it answers the routes the
// campus code calls (sync, join, the exchange and messaging rounds, licence), keeping what it
// receives under its data folder. Billing, the helpdesk, the SMS gateway and the licence server
// are not rebuilt: nothing is paid or decided, and the licence server always refuses.
using DraraRix.Cloud;

var app = WebApplication.CreateBuilder(args).Build();
var dataDir = Path.GetFullPath(app.Configuration["DataDir"] ?? "run/cloud");
Directory.CreateDirectory(dataDir);

app.MapRounds(dataDir);

app.Run();
