/*
 * Carries out session-side actions through Win32 calls: keeping the machine awake, locking the
 * workstation, or tapping a media key. Run matches the arguments and returns an exit code: 0 on
 * success, 1 when the call fails, and 2 with a usage line for anything it does not match.
 */
using System.Runtime.InteropServices;
using MagicPacketServer.Core.Media;

namespace MagicPacketService.Worker.Services;

/// <summary>
/// The verbs the service launches in the signed-in user's session (UserSessionProcessLauncher):
/// <c>keepawake on [seconds]</c>, <c>lock</c> and <c>media KEY</c>.
/// </summary>
public static class SessionHelper
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;

    public static int Run(string[] args)
    {
        switch (args)
        {
            case ["keepawake", "on"]:
                return KeepAwake(Timeout.Infinite);
            // Seconds must parse as a positive int, so 0 or text falls through to the usage case.
            // A value of 30 becomes 30000 ms.
            case ["keepawake", "on", var seconds] when int.TryParse(seconds, out var s) && s > 0:
                return KeepAwake(s * 1000);
            case ["lock"]:
                return LockWorkStation() ? 0 : 1;
            case ["media", var name] when Enum.TryParse<MediaKey>(name, ignoreCase: true, out var key):
                var virtualKey = VirtualKeyFor(key);
                // A key-down followed by a key-up, both flagged as extended, make one press, so
                // the key is not left held down.
                keybd_event(virtualKey, 0, KeyEventExtendedKey, 0);
                keybd_event(virtualKey, 0, KeyEventExtendedKey | KeyEventKeyUp, 0);
                return 0;
            default:
                Console.Error.WriteLine("Usage: keepawake on [seconds] | lock | media " + string.Join('|', Enum.GetNames<MediaKey>()));
                return 2;
        }
    }

    /// <summary>Keeps the system and the display awake until the time is up or the process is ended.</summary>
    private static int KeepAwake(int milliseconds)
    {
        // A return of zero means the call failed. With EsContinuous set, the requirement holds for
        // this thread until it is changed.
        if (SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired) == 0)
        {
            return 1;
        }

        // Sleeping keeps the thread, and with it the requirement, alive. With Timeout.Infinite,
        // this lasts until the process is ended.
        Thread.Sleep(milliseconds);
        // Passing EsContinuous alone clears the system and display requirements set above.
        SetThreadExecutionState(EsContinuous);
        return 0;
    }

    private static byte VirtualKeyFor(MediaKey key) => key switch
    {
        MediaKey.Play => 0xB3, // VK_MEDIA_PLAY_PAUSE
        MediaKey.Next => 0xB0, // VK_MEDIA_NEXT_TRACK
        MediaKey.Previous => 0xB1, // VK_MEDIA_PREV_TRACK
        MediaKey.VolumeUp => 0xAF,
        MediaKey.VolumeDown => 0xAE,
        MediaKey.Mute => 0xAD,
        _ => throw new ArgumentOutOfRangeException(nameof(key)),
    };

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, nuint extraInfo);
}
