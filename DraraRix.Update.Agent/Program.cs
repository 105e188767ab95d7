using DraraRix.Update.Agent;

// The update agent: the update engine's service loop and the desktop's pipe. Installed, it runs as a
// Windows service; started by hand it is a console process. Settings come from appsettings.json
// beside the program and the command line (--root <dir> sets Agent:Root, where the updater keeps
// its state).
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
builder.Configuration.AddCommandLine(args, new Dictionary<string, string> { ["--root"] = "Agent:Root" });
builder.Services.AddWindowsService(o => o.ServiceName = "DraraRixUpdate");
builder.Services.AddHostedService<AgentWorker>();
builder.Build().Run();
