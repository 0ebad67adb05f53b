using System.Windows.Threading;

namespace MagicPacketServer.Services;

/// <summary>One tray app per user session: a second start asks the first to show its main window.</summary>
public static class SingleInstanceCoordinator
{
    private const string MutexName = @"Local\MagicPacketServer.SingleInstance";
    private const string ShowEventName = @"Local\MagicPacketServer.ShowMainWindow";

    private static Mutex? _mutex;
    private static EventWaitHandle? _showEvent;
    private static RegisteredWaitHandle? _registration;

    /// <summary>True for the first instance, which then holds the instance until <see cref="Release"/>.</summary>
    public static bool TryAcquire()
    {
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return false;
        }

        _mutex = mutex;
        return true;
    }

    public static void TryNotifyShowMainWindow()
    {
        if (EventWaitHandle.TryOpenExisting(ShowEventName, out var showEvent))
        {
            using (showEvent)
                showEvent.Set();
        }
    }

    /// <summary>Runs <paramref name="showMainWindow"/> on this (the UI) thread each time a second start asks.</summary>
    public static void StartListening(Action showMainWindow)
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        _registration = ThreadPool.RegisterWaitForSingleObject(
            _showEvent, (_, _) => dispatcher.BeginInvoke(showMainWindow), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public static void Release()
    {
        _registration?.Unregister(null);
        _showEvent?.Dispose();
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        _mutex = null;
    }
}
