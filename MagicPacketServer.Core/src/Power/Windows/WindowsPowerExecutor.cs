using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace MagicPacketServer.Core.Power.Windows;

/// <summary>
/// Shutdown and reboot through <c>shutdown.exe</c>, sleep and hibernate through <c>SetSuspendState</c>,
/// and lock through the Worker's <c>lock</c> helper in the signed-in user's session.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPowerExecutor : IPowerExecutor
{
    private readonly ILogger<WindowsPowerExecutor> _logger;

    public WindowsPowerExecutor(ILogger<WindowsPowerExecutor> logger)
    {
        _logger = logger;
    }

    public Task ShutdownAsync(CancellationToken cancellationToken = default)
        => RunShutdownExeAsync("/s", cancellationToken);

    public Task RebootAsync(CancellationToken cancellationToken = default)
        => RunShutdownExeAsync("/r", cancellationToken);

    public Task SleepAsync(CancellationToken cancellationToken = default)
        => SuspendAsync(hibernate: false);

    public Task HibernateAsync(CancellationToken cancellationToken = default)
        => SuspendAsync(hibernate: true);

    public Task LockAsync(CancellationToken cancellationToken = default)
    {
        UserSessionProcessLauncher.LaunchDetached(_logger, UserSessionProcessLauncher.WorkerCommandLine("lock"));
        return Task.CompletedTask;
    }

    private async Task RunShutdownExeAsync(string mode, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add(mode);
        startInfo.ArgumentList.Add("/t");
        startInfo.ArgumentList.Add("0");

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Win32Exception ex)
        {
            throw new PowerOperationException("Failed to start shutdown.exe", ex);
        }

        using (process ?? throw new PowerOperationException("Failed to start shutdown.exe"))
        {
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode != 0)
            {
                throw new PowerOperationException($"shutdown.exe {mode} exited with code {process.ExitCode}");
            }
        }

        _logger.LogInformation("shutdown.exe {Mode} accepted", mode);
    }

    private Task SuspendAsync(bool hibernate)
    {
        if (!SetSuspendState(hibernate, false, false))
        {
            throw new PowerOperationException(
                hibernate ? "Hibernate failed" : "Sleep failed",
                new Win32Exception(Marshal.GetLastWin32Error()));
        }

        _logger.LogInformation("Resumed from {Mode}", hibernate ? "hibernate" : "sleep");
        return Task.CompletedTask;
    }

    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SetSuspendState(
        [MarshalAs(UnmanagedType.U1)] bool hibernate,
        [MarshalAs(UnmanagedType.U1)] bool forceCritical,
        [MarshalAs(UnmanagedType.U1)] bool disableWakeEvent);
}
