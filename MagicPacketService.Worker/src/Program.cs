/*
 * Starts the Worker. The verbs install and uninstall, and the session-helper verbs, run and exit
 * with their own code. With no such verb, the Worker hosts a web API as a Windows service, with
 * daily shared log files, platform services, and an authentication middleware placed before the
 * info and control endpoints.
 */
using MagicPacketServer.Core.KeepAwake;
using MagicPacketServer.Core.KeepAwake.Windows;
using MagicPacketServer.Core.Media;
using MagicPacketServer.Core.Media.Windows;
using MagicPacketServer.Core.Power;
using MagicPacketServer.Core.Power.Windows;
using MagicPacketServer.Core.Security;
using MagicPacketServer.Core.Stats;
using MagicPacketServer.Core.Stats.Windows;
using MagicPacketService.Worker.Api;
using MagicPacketService.Worker.Middleware;
using MagicPacketService.Worker.Services;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;

switch (args)
{
    // This case must stay first. On other systems it catches install and uninstall before the
    // cases below can reach the service installer.
    case ["install"] or ["uninstall"] when !OperatingSystem.IsWindows():
        Console.Error.WriteLine("install and uninstall need the Windows Service Control Manager.");
        return 1;
    case ["install"]:
        return ServiceInstaller.Install() ? 0 : 1;
    case ["uninstall"]:
        return ServiceInstaller.Uninstall() ? 0 : 1;
    // Helper verbs return before the web host is built, so a session-helper process never starts a
    // server.
    case ["keepawake", ..] or ["lock", ..] or ["media", ..]:
        return SessionHelper.Run(args);
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : default,
});
builder.Host.UseWindowsService(options => options.ServiceName = ServiceInstaller.ServiceName);
// One file a day, shared so that the GUI's log viewer can read it while the service writes.
builder.Logging.AddSerilog(
    new LoggerConfiguration()
        .WriteTo.File(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MagicPacketServer",
                "logs",
                "worker-.log"),
            rollingInterval: RollingInterval.Day,
            shared: true,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
        .CreateLogger(),
    dispose: true);

builder.Services.AddSingleton<WindowsKeepAwakeService>();
// The interface and the hosted service both resolve the one singleton, so the endpoints see the
// state that the background service keeps.
builder.Services.AddSingleton<IKeepAwakeService>(sp => sp.GetRequiredService<WindowsKeepAwakeService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<WindowsKeepAwakeService>());
builder.Services.AddSingleton<IPowerExecutor, WindowsPowerExecutor>();
builder.Services.AddSingleton<IMediaController, WindowsMediaController>();
builder.Services.AddSingleton<ISystemStatsProvider, WindowsSystemStatsProvider>();
builder.Services.AddSingleton<ApiAuthConfigProvider>();

var app = builder.Build();
app.UseMiddleware<ControlAuthMiddleware>();
app.MapInfoEndpoints();
app.MapControlEndpoints();
app.Run();
return 0;
