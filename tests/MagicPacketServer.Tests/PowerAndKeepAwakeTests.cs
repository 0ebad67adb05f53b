/*
 * Tests the delayed power dispatcher's timing, clamping and failure logging, and the keep-awake
 * service's expiry. The tests use a logger that records each entry's level, structured state and
 * exception.
 */
using MagicPacketServer.Core.KeepAwake.Windows;
using MagicPacketService.Worker.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MagicPacketServer.Tests;

public sealed class PowerAndKeepAwakeTests
{
    [Fact]
    public async Task Dispatcher_runs_the_action_after_the_timeout_and_logs_its_failure()
    {
        var logger = new RecordingLogger();
        var ran = new TaskCompletionSource();

        // The action ignores its executor, so none is passed.
        DelayedPowerDispatcher.Dispatch(1, _ =>
        {
            ran.SetResult();
            throw new InvalidOperationException("refused");
        }, null!, logger);

        // Halfway through the one-second delay, the action must not have run yet. The later 200 ms
        // wait gives the background task time to log the failure after the throw.
        await Task.Delay(500);
        Assert.False(ran.Task.IsCompleted);
        await ran.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(200);
        Assert.Contains(logger.Entries, e => e.Level == LogLevel.Error && e.Exception?.Message == "refused");
    }

    [Theory]
    [InlineData(-5, 0)]
    [InlineData(100000, 86400)]
    public void Dispatcher_keeps_the_timeout_between_now_and_a_day(int timeout, int expectedDelay)
    {
        var logger = new RecordingLogger();

        DelayedPowerDispatcher.Dispatch(timeout, _ => Task.CompletedTask, null!, logger);

        // The scheduling message is logged synchronously before Task.Run, so it is Entries[0]. A
        // timeout of -5 clamps to 0, and 100000 clamps to 86400.
        Assert.Equal(expectedDelay, logger.Entries[0].State["DelaySeconds"]);
    }

    [Fact]
    public async Task Keep_awake_expires_by_itself()
    {
        using var keepAwake = new WindowsKeepAwakeService(NullLogger<WindowsKeepAwakeService>.Instance);

        keepAwake.Activate(1);
        Assert.True(keepAwake.GetStatus().Active);
        await Task.Delay(1500);

        Assert.Equal(new(false, null), keepAwake.GetStatus());
    }

    private sealed class RecordingLogger : ILogger
    {
        public List<(LogLevel Level, Dictionary<string, object?> State, Exception? Exception)> Entries { get; } = new();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Dispatch logs from a thread-pool thread, so additions are locked. The state of a
            // templated log call enumerates its named values, which makes DelaySeconds a
            // dictionary key.
            lock (Entries)
            {
                Entries.Add((logLevel, ((IEnumerable<KeyValuePair<string, object?>>)state!).ToDictionary(), exception));
            }
        }
    }
}
