using MagicPacketServer.Core.Power;

namespace MagicPacketService.Worker.Services;

/// <summary>
/// Runs a power action in the background after the request's timeout, so that the caller
/// gets its answer before the machine goes down.
/// </summary>
public static class DelayedPowerDispatcher
{
    /// <summary>The longest timeout, in seconds.</summary>
    public const int MaxTimeoutSeconds = 86400;

    /// <summary>
    /// Starts <paramref name="action"/> after <paramref name="timeout"/> seconds (0 is now, at most
    /// <see cref="MaxTimeoutSeconds"/>) and returns at once; a failure is logged.
    /// </summary>
    public static void Dispatch(int timeout, Func<IPowerExecutor, Task> action, IPowerExecutor executor, ILogger logger)
    {
        // Negative timeouts run at once and anything above a day is cut to a day; e.g. -5 becomes
        // 0 and 100000 becomes 86400. Tests read DelaySeconds from this first, synchronous log
        // entry.
        var delaySeconds = Math.Clamp(timeout, 0, MaxTimeoutSeconds);
        logger.LogInformation("Power action scheduled in {DelaySeconds} s", delaySeconds);

        // The task is dropped, so the catch below is the only place a failure of the action
        // becomes visible.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                await action(executor);
                logger.LogInformation("Power action done after {DelaySeconds} s", delaySeconds);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Power action failed after {DelaySeconds} s", delaySeconds);
            }
        });
    }
}
