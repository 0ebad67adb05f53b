using System.ComponentModel;
using System.Diagnostics;
using MagicPacketServer.Resources;

namespace MagicPacketServer.Services;

public static class WorkerLauncher
{
    private const int ErrorCancelled = 1223;

    /// <summary>Runs the Worker with <paramref name="verb"/> (install, uninstall) as administrator.</summary>
    /// <param name="error">Why it did not run; null when the user cancelled the elevation prompt.</param>
    public static bool TryLaunch(string verb, out string? error)
    {
        error = null;
        var worker = WorkerPathResolver.Resolve();
        if (worker is null)
        {
            error = string.Format(Strings.MainHint_WorkerNotFoundFormat, WorkerPathResolver.WorkerFileName);
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(worker, verb) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return false;
        }
        catch (Win32Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
