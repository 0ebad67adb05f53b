/*
 * Launches a helper process from the current executable with "keepawake on" arguments, and ends
 * that process to turn the feature off. All mutable state is guarded by one lock: the helper pid,
 * the active flag, the expiry and a one-shot timer; methods suffixed Locked or Internal expect the
 * caller to hold it. A positive duration sets an expiry and a timer whose callback cancels on
 * expiry; null or a negative duration runs until cancelled. As a hosted service it cancels on both
 * start and stop, and after Dispose cancels once, Activate throws.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using MagicPacketServer.Core.Power.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MagicPacketServer.Core.KeepAwake.Windows;

[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsKeepAwakeService : IKeepAwakeService, IHostedService, IDisposable
{
    private readonly ILogger<WindowsKeepAwakeService> _logger;
    /// <summary>
    /// Held around every read and write of the fields below, including in the timer callback.
    /// </summary>
    private readonly object _sync = new();

    private Timer? _timer;
    /// <summary>
    /// Pid of the tracked helper, or 0 when none.
    /// </summary>
    private int _helperProcessId;
    private bool _active;
    /// <summary>
    /// UTC expiry for timed activations; null when indefinite or inactive.
    /// </summary>
    private DateTimeOffset? _expiresAt;
    private bool _disposed;

    public WindowsKeepAwakeService(ILogger<WindowsKeepAwakeService> logger)
    {
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The log line is written whether or not anything was active.
        Cancel();
        _logger.LogInformation("Keep awake reset on service start");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Cancel();
        return Task.CompletedTask;
    }

    public void Activate(int? durationSeconds)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // Zero turns keep-awake off, like Cancel, but logs "disabled" even when nothing was
            // active.
            if (durationSeconds == 0)
            {
                CancelInternal();
                return;
            }

            // Re-activation replaces the previous helper and timer, so at most one helper is
            // tracked.
            KillHelperLocked();
            _timer?.Dispose();
            _timer = null;

            _helperProcessId = LaunchHelperLocked(durationSeconds);
            _active = true;
            // For example, 300 seconds requested at 12:00:00 UTC gives an expiry of 12:05:00.
            _expiresAt = durationSeconds is > 0
                ? DateTimeOffset.UtcNow.AddSeconds(durationSeconds.Value)
                : null;

            ResetTimerLocked();
            _logger.LogInformation(
                "Keep awake enabled (durationSeconds={Duration}, expiresAt={ExpiresAt}, helperPid={HelperPid})",
                durationSeconds,
                _expiresAt,
                _helperProcessId);
        }
    }

    public void Cancel()
    {
        lock (_sync)
        {
            // Returning early keeps repeated cancels from logging.
            if (!_active)
            {
                return;
            }

            CancelInternal();
        }
    }

    public KeepAwakeStatus GetStatus()
    {
        lock (_sync)
        {
            if (!_active)
            {
                return new KeepAwakeStatus(false, null);
            }

            // Reports inactive once the expiry has passed, even before the timer callback has run.
            if (_expiresAt is { } exp && exp <= DateTimeOffset.UtcNow)
            {
                return new KeepAwakeStatus(false, null);
            }

            return new KeepAwakeStatus(true, _expiresAt);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            CancelInternal();
            _disposed = true;
        }
    }

    private int LaunchHelperLocked(int? durationSeconds)
    {
        // Falls back to the named worker executable in the app base directory when the process
        // path is unavailable.
        var exe = Environment.ProcessPath
                  ?? System.IO.Path.Combine(AppContext.BaseDirectory, "MagicPacketService.Worker.exe");

        // The quoted exe path is the first token, so this is a full command line; a duration of 60
        // appends " 60", null or non-positive adds no count.
        var arguments = durationSeconds is > 0
            ? $"\"{exe}\" keepawake on {durationSeconds.Value}"
            : $"\"{exe}\" keepawake on";

        // The result becomes the tracked pid; zero or negative makes KillHelperLocked skip the
        // kill.
        return UserSessionProcessLauncher.LaunchDetached(_logger, arguments);
    }

    private void CancelInternal()
    {
        _timer?.Dispose();
        _timer = null;
        KillHelperLocked();
        _active = false;
        _expiresAt = null;
        _logger.LogInformation("Keep awake disabled");
    }

    private void KillHelperLocked()
    {
        if (_helperProcessId <= 0)
        {
            return;
        }

        var pid = _helperProcessId;
        // Cleared before the kill attempt so a failed kill leaves no stale pid.
        _helperProcessId = 0;

        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            if (!process.HasExited)
            {
                // Kills the whole tree so processes started by the helper end with it.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            // Lookup or kill fails when the process is already gone; this is logged and ignored.
            _logger.LogDebug(ex, "Keep awake helper pid={ProcessId} already exited", pid);
        }
    }

    private void ResetTimerLocked()
    {
        _timer?.Dispose();
        _timer = null;

        if (_expiresAt is not { } expiresAt)
        {
            return;
        }

        var wait = expiresAt - DateTimeOffset.UtcNow;
        // An expiry already in the past cancels immediately instead of scheduling.
        if (wait <= TimeSpan.Zero)
        {
            CancelInternal();
            return;
        }

        // Infinite period makes this fire once, after the remaining wait.
        _timer = new Timer(
            _ => OnTimerElapsed(),
            null,
            wait,
            Timeout.InfiniteTimeSpan);
    }

    private void OnTimerElapsed()
    {
        lock (_sync)
        {
            // Both checks make a late callback a no-op after a cancel or a re-activation has
            // changed the state.
            if (!_active)
            {
                return;
            }

            if (_expiresAt is { } exp && exp <= DateTimeOffset.UtcNow)
            {
                CancelInternal();
            }
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(WindowsKeepAwakeService));
        }
    }
}
