/*
 * Stand-in for the Windows API functions that the Worker calls, for running it on Linux.
 * Windows itself is not rebuilt: each function prints one line to standard error naming
 * the call and its arguments, and answers as a plain Windows desktop would. Two do real work:
 * CreateProcessAsUserW starts the command line with /bin/sh -c (detached) and returns its pid,
 * and GetSystemPowerStatus reports what this machine has: no battery.
 * build.sh builds this file once and links it under each DLL's name (user32.dll.so, ...),
 * which .NET finds on LD_LIBRARY_PATH for DllImport("user32.dll").
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;

typedef struct {
    HANDLE hProcess;
    HANDLE hThread;
    uint32_t dwProcessId;
    uint32_t dwThreadId;
} PROCESS_INFORMATION;

typedef struct {
    uint8_t ACLineStatus;
    uint8_t BatteryFlag;
    uint8_t BatteryLifePercent;
    uint8_t SystemStatusFlag;
    uint32_t BatteryLifeTime;
    uint32_t BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

extern char **environ;

static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* kernel32 */

uint32_t WTSGetActiveConsoleSessionId(void)
{
    fprintf(stderr, "[stub] WTSGetActiveConsoleSessionId() -> 1\n");
    return 1;
}

BOOL CloseHandle(HANDLE handle)
{
    fprintf(stderr, "[stub] CloseHandle(%p)\n", handle);
    return 1;
}

BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    status->ACLineStatus = 1;         /* online */
    status->BatteryFlag = 128;        /* no system battery */
    status->BatteryLifePercent = 255; /* unknown */
    status->SystemStatusFlag = 0;
    status->BatteryLifeTime = 0xFFFFFFFF;
    status->BatteryFullLifeTime = 0xFFFFFFFF;
    fprintf(stderr, "[stub] GetSystemPowerStatus() -> no battery, AC online\n");
    return 1;
}

uint32_t SetThreadExecutionState(uint32_t flags)
{
    fprintf(stderr, "[stub] SetThreadExecutionState(0x%08X) pid=%d\n", flags, (int)getpid());
    return 0x80000000; /* the previous state: ES_CONTINUOUS */
}

/* wtsapi32 */

BOOL WTSQueryUserToken(uint32_t sessionId, HANDLE *token)
{
    *token = (HANDLE)(uintptr_t)(0x1000 + sessionId);
    fprintf(stderr, "[stub] WTSQueryUserToken(%u) -> %p\n", sessionId, *token);
    return 1;
}

/* userenv: the block is this process's own environment, which the child inherits. */

BOOL CreateEnvironmentBlock(void **environment, HANDLE token, BOOL inherit)
{
    *environment = environ;
    fprintf(stderr, "[stub] CreateEnvironmentBlock(token=%p, inherit=%d)\n", token, inherit);
    return 1;
}

BOOL DestroyEnvironmentBlock(void *environment)
{
    fprintf(stderr, "[stub] DestroyEnvironmentBlock(%p)\n", environment);
    return 1;
}

/* advapi32 */

BOOL CreateProcessAsUserW(HANDLE token, const uint16_t *applicationName, uint16_t *commandLine,
                          void *processAttributes, void *threadAttributes, BOOL inheritHandles,
                          uint32_t creationFlags, void *environment, const uint16_t *currentDirectory,
                          void *startupInfo, PROCESS_INFORMATION *processInformation)
{
    (void)applicationName; (void)processAttributes; (void)threadAttributes; (void)inheritHandles;
    (void)environment; (void)currentDirectory; (void)startupInfo;
    char *command = utf16_to_utf8(commandLine);
    int fds[2];
    pid_t pid = -1;

    /* Fork twice, so that the command is nobody's child here and leaves no zombie. */
    if (pipe2(fds, O_CLOEXEC) == 0) {
        pid_t middle = fork();
        if (middle == 0) {
            setsid();
            pid_t child = fork();
            if (child == 0) {
                execl("/bin/sh", "sh", "-c", command, (char *)NULL);
                _exit(127);
            }
            (void)!write(fds[1], &child, sizeof child);
            _exit(0);
        }
        close(fds[1]);
        if (middle < 0 || read(fds[0], &pid, sizeof pid) != sizeof pid) pid = -1;
        close(fds[0]);
        if (middle > 0) waitpid(middle, NULL, 0);
    }

    fprintf(stderr, "[stub] CreateProcessAsUserW(token=%p, flags=0x%08X, \"%s\") -> pid %d\n",
            token, creationFlags, command, (int)pid);
    free(command);
    if (pid <= 0) return 0;
    processInformation->hProcess = (HANDLE)(uintptr_t)pid;
    processInformation->hThread = (HANDLE)(uintptr_t)pid;
    processInformation->dwProcessId = (uint32_t)pid;
    processInformation->dwThreadId = (uint32_t)pid;
    return 1;
}

/* powrprof */

uint8_t SetSuspendState(uint8_t hibernate, uint8_t forceCritical, uint8_t disableWakeEvent)
{
    fprintf(stderr, "[stub] SetSuspendState(hibernate=%d, force=%d, disableWakeEvent=%d)\n",
            hibernate, forceCritical, disableWakeEvent);
    return 1;
}

/* user32 */

BOOL LockWorkStation(void)
{
    fprintf(stderr, "[stub] LockWorkStation()\n");
    return 1;
}

void keybd_event(uint8_t virtualKey, uint8_t scanCode, uint32_t flags, uintptr_t extraInfo)
{
    fprintf(stderr, "[stub] keybd_event(vk=0x%02X, scan=%d, flags=0x%X, extra=%lu)\n",
            virtualKey, scanCode, flags, (unsigned long)extraInfo);
}
