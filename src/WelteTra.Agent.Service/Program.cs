using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WelteTra.Agent.Service.Hosting;

// A Windows service there, a console program elsewhere; settings come from appsettings.json beside
// the program and from the command line (e.g. --Agent:ApiBaseUrl=...).
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
builder.Services.AddWindowsService(o => o.ServiceName = "WelteTraAgent");
builder.Services.AddAgent(builder.Configuration);
builder.Build().Run();
