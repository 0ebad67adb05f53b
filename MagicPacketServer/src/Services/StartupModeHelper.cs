namespace MagicPacketServer.Services;

public static class StartupModeHelper
{
    /// <summary>The argument of the sign-in start (AutostartManager): the app starts hidden in the tray.</summary>
    public const string AutostartArgument = "--autostart";

    public static bool IsAutostartLaunch(string[] args)
        => args.Contains(AutostartArgument, StringComparer.OrdinalIgnoreCase);
}
