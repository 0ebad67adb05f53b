namespace MagicPacketServer.Services;

public static class WorkerPathResolver
{
    public const string WorkerFileName = "MagicPacketService.Worker.exe";

    /// <summary>The Worker shipped beside this app, or null when it isn't there.</summary>
    public static string? Resolve()
    {
        var path = Path.Combine(AppContext.BaseDirectory, WorkerFileName);
        return File.Exists(path) ? path : null;
    }
}
