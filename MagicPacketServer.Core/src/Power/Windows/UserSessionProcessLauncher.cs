using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Extensions.Logging;

namespace MagicPacketServer.Core.Power.Windows;

/// <summary>
/// Starts a command line in the active console user's session from the service (session 0),
/// for work that only the signed-in user's desktop can do.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UserSessionProcessLauncher
{
    private const uint NoActiveSession = 0xFFFFFFFF;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNoWindow = 0x08000000;

    /// <summary>Starts <paramref name="commandLine"/> in the user's session without waiting for it.</summary>
    /// <returns>The process id.</returns>
    /// <exception cref="PowerOperationException">No user is signed in, or the process could not be started.</exception>
    public static int LaunchDetached(ILogger logger, string commandLine)
    {
        var sessionId = WTSGetActiveConsoleSessionId();
        if (sessionId == NoActiveSession)
        {
            throw new PowerOperationException("No active console session");
        }

        if (!WTSQueryUserToken(sessionId, out var userToken))
        {
            throw new PowerOperationException(
                "No signed-in user in session " + sessionId, new Win32Exception(Marshal.GetLastWin32Error()));
        }

        var environment = IntPtr.Zero;
        try
        {
            if (!CreateEnvironmentBlock(out environment, userToken, false))
            {
                environment = IntPtr.Zero;
            }

            var startupInfo = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                lpDesktop = @"winsta0\default",
            };

            if (!CreateProcessAsUser(
                    userToken,
                    null,
                    new StringBuilder(commandLine),
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    CreateUnicodeEnvironment | CreateNoWindow,
                    environment,
                    null,
                    ref startupInfo,
                    out var processInfo))
            {
                throw new PowerOperationException(
                    "Failed to start in the user's session: " + commandLine,
                    new Win32Exception(Marshal.GetLastWin32Error()));
            }

            CloseHandle(processInfo.hThread);
            CloseHandle(processInfo.hProcess);
            logger.LogInformation(
                "Started pid={ProcessId} in session {SessionId}: {CommandLine}",
                processInfo.dwProcessId,
                sessionId,
                commandLine);
            return processInfo.dwProcessId;
        }
        finally
        {
            if (environment != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }

            CloseHandle(userToken);
        }
    }

    /// <summary>The Worker's own executable with a helper verb, as the keep-awake service builds it.</summary>
    internal static string WorkerCommandLine(string arguments)
    {
        var exe = Environment.ProcessPath
                  ?? System.IO.Path.Combine(AppContext.BaseDirectory, "MagicPacketService.Worker.exe");
        return $"\"{exe}\" {arguments}";
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(
        IntPtr token,
        string? applicationName,
        StringBuilder commandLine,
        IntPtr processAttributes,
        IntPtr threadAttributes,
        bool inheritHandles,
        uint creationFlags,
        IntPtr environment,
        string? currentDirectory,
        ref StartupInfo startupInfo,
        out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
