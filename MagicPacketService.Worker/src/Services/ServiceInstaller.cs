/*
 * Installs, starts and removes this program as an auto-start Windows service. Install checks for
 * administrator rights and a real executable path, then opens the Service Control Manager through
 * advapi32. It either creates the service or rewrites the existing one's configuration, sets the
 * description through sc.exe, and finally starts it. Uninstall stops the service silently and then
 * deletes it with sc.exe. Start and stop go through ServiceController and wait up to a shared
 * 30-second limit. Every public entry point reports problems on the console and returns false
 * rather than throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;

namespace MagicPacketService.Worker.Services;

/// <summary>
/// Native Windows service create and configure through the Service Control Manager; start and stop through <see cref="ServiceController"/>.
/// Delete uses <c>sc.exe</c>, and so does the description because .NET exposes no API for <c>SERVICE_DESCRIPTIONW</c>.
/// </summary>
public static class ServiceInstaller
{
  public const string ServiceName = "MagicPacketService";
  public const string DisplayName = "Magic Packet Server";
  public const string Description =
      "HTTP API for remote PC power control (shutdown, reboot, sleep, hibernate, lock)";

  /// <summary>
  /// Limit for every WaitForStatus call; when it runs out, System.ServiceProcess.TimeoutException
  /// is thrown and caught in the start and stop helpers.
  /// </summary>
  private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(30);

  // Service Control Manager access (advapi32.dll)
  private const uint ScManagerConnect = 0x0001;
  private const uint ScManagerCreateService = 0x0002;
  private const uint ServiceWin32OwnProcess = 0x00000010;
  private const uint ServiceAutoStart = 0x00000002;
  private const uint ServiceErrorNormal = 0x00000001;
  /// <summary>
  /// Full access is requested on the created handle, while an existing service is opened with only
  /// the narrower ServiceChangeConfig right below, which is all ChangeServiceConfig needs.
  /// </summary>
  private const uint ServiceAllAccess = 0xF01FF;
  private const uint ServiceChangeConfig = 0x0002;

  [SupportedOSPlatform("windows")]
  public static bool Install()
  {
    // Checked before any SCM call so that a non-elevated run fails with a clear message and leaves
    // the service untouched.
    if (!IsElevated())
    {
      Console.Error.WriteLine("Install requires administrator privileges. Run as Administrator.");
      return false;
    }

    var exePath = GetExecutablePath();
    // Assembly.Location can be empty, so an empty path is rejected along with a path that does not
    // exist on disk.
    if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
    {
      Console.Error.WriteLine("Cannot locate service executable: " + (exePath ?? "(null)"));
      return false;
    }

    var binaryPath = FormatBinaryPath(exePath);

    try
    {
      // One manager handle carries both connect and create rights so it can serve either branch
      // below; the using declaration closes it when the try block ends.
      using var scm = ServiceManagerHandle.Open(ScManagerConnect | ScManagerCreateService);

      // Running Install again on an installed service updates its path and start type instead of
      // failing because the service already exists.
      if (!ServiceExists())
      {
        using var created = scm.CreateService(ServiceName, DisplayName, binaryPath, ServiceAutoStart);
        // A failure to set the description only prints a warning and does not fail the install.
        SetDescription(created);
        Console.WriteLine($"Service '{ServiceName}' installed successfully.");
      }
      else
      {
        using var existing = scm.OpenService(ServiceName, ServiceChangeConfig);
        existing.SetBinaryPath(binaryPath);
        SetDescription(existing);
        Console.WriteLine($"Service '{ServiceName}' configuration updated.");
      }
    }
    catch (Win32Exception ex)
    {
      // Any failure to open, create or reconfigure is reported here, and Install returns before
      // trying to start the service.
      Console.Error.WriteLine("Failed to configure service: " + ex.Message);
      return false;
    }

    // The install succeeds overall only if the service ends up Running.
    return StartServiceInternal(silent: false);
  }

  [SupportedOSPlatform("windows")]
  public static bool Uninstall()
  {
    if (!IsElevated())
    {
      Console.Error.WriteLine("Uninstall requires administrator privileges. Run as Administrator.");
      return false;
    }

    if (!ServiceExists())
    {
      Console.Error.WriteLine($"Service '{ServiceName}' is not installed.");
      return false;
    }

    // The stop result is ignored, so deletion is still attempted even if stopping failed or timed
    // out.
    StopServiceInternal(silent: true);

    // A non-zero sc.exe exit code counts as failure, and the combined stdout/stderr text is shown.
    var (exitCode, output) = RunSc("delete", ServiceName);

    if (exitCode != 0)
    {
      Console.Error.WriteLine("Failed to delete service: " + output.Trim());
      return false;
    }

    Console.WriteLine($"Service '{ServiceName}' uninstalled successfully.");
    return true;
  }

  [SupportedOSPlatform("windows")]
  private static bool StartServiceInternal(bool silent)
  {
    // The existence check comes first so that a missing service returns false quietly when silent
    // is true.
    if (!ServiceExists())
    {
      if (!silent)
      {
        Console.Error.WriteLine("Service '" + ServiceName + "' is not installed.");
      }

      return false;
    }

    try
    {
      using var controller = new ServiceController(ServiceName);
      // An already Running service counts as success, and a StartPending one is waited on without
      // being started a second time.
      if (controller.Status == ServiceControllerStatus.Running)
      {
        if (!silent)
        {
          Console.WriteLine($"Service '{ServiceName}' is already running.");
        }

        return true;
      }

      if (controller.Status == ServiceControllerStatus.StartPending)
      {
        controller.WaitForStatus(ServiceControllerStatus.Running, OperationTimeout);
        if (!silent)
        {
          Console.WriteLine($"Service '{ServiceName}' started.");
        }

        // True only if the status reads Running after the wait.
        return controller.Status == ServiceControllerStatus.Running;
      }

      controller.Start();
      controller.WaitForStatus(ServiceControllerStatus.Running, OperationTimeout);

      if (!silent)
      {
        Console.WriteLine($"Service '{ServiceName}' started.");
      }

      return controller.Status == ServiceControllerStatus.Running;
    }
    catch (InvalidOperationException ex)
    {
      // Raised when the service cannot be opened or the start request fails.
      Console.Error.WriteLine($"Service '{ServiceName}' not found: " + ex.Message);
      return false;
    }
    catch (Win32Exception ex)
    {
      Console.Error.WriteLine(
          $"Access denied starting service '{ServiceName}'. Run as Administrator. ({ex.Message})");
      return false;
    }
    catch (System.ServiceProcess.TimeoutException)
    {
      Console.Error.WriteLine("Timed out waiting for service '" + ServiceName + "' to start.");
      return false;
    }
  }

  [SupportedOSPlatform("windows")]
  private static bool StopServiceInternal(bool silent)
  {
    try
    {
      using var controller = new ServiceController(ServiceName);
      // A Stopped service counts as success, and a StopPending one is only waited on.
      if (controller.Status == ServiceControllerStatus.Stopped)
      {
        if (!silent)
        {
          Console.WriteLine($"Service '{ServiceName}' is already stopped.");
        }

        return true;
      }

      if (controller.Status == ServiceControllerStatus.StopPending)
      {
        controller.WaitForStatus(ServiceControllerStatus.Stopped, OperationTimeout);
        if (!silent)
        {
          Console.WriteLine($"Service '{ServiceName}' stopped.");
        }

        return true;
      }

      controller.Stop();
      controller.WaitForStatus(ServiceControllerStatus.Stopped, OperationTimeout);

      if (!silent)
      {
        Console.WriteLine($"Service '{ServiceName}' stopped.");
      }

      // Reaching this line means the wait finished without a timeout, so the service reached
      // Stopped.
      return true;
    }
    catch (InvalidOperationException ex)
    {
      Console.Error.WriteLine($"Service '{ServiceName}' not found: " + ex.Message);
      return false;
    }
    catch (Win32Exception ex)
    {
      Console.Error.WriteLine(
          $"Access denied stopping service '{ServiceName}'. Run as Administrator. ({ex.Message})");
      return false;
    }
    catch (System.ServiceProcess.TimeoutException)
    {
      Console.Error.WriteLine("Timed out waiting for service '" + ServiceName + "' to stop.");
      return false;
    }
  }

  [SupportedOSPlatform("windows")]
  private static bool ServiceExists()
  {
    try
    {
      using var controller = new ServiceController(ServiceName);
      // Reading Status makes the controller query the service; a missing service shows up as
      // InvalidOperationException, which maps to false. Other exceptions propagate to the caller.
      _ = controller.Status;
      return true;
    }
    catch (InvalidOperationException)
    {
      return false;
    }
  }

  [SupportedOSPlatform("windows")]
  private static bool IsElevated()
  {
    using var identity = WindowsIdentity.GetCurrent();
    var principal = new WindowsPrincipal(identity);
    // Under UAC, a non-elevated token for an administrator account does not count as being in the
    // Administrator role.
    return principal.IsInRole(WindowsBuiltInRole.Administrator);
  }

  private static string GetExecutablePath()
  {
    // ProcessPath is preferred; the assembly location is only a fallback.
    if (!string.IsNullOrEmpty(Environment.ProcessPath))
    {
      return Environment.ProcessPath!;
    }

    return Assembly.GetExecutingAssembly().Location;
  }

  private static string FormatBinaryPath(string exePath)
  {
    // Quotes are added only when the path contains a space. For example, C:\Program
    // Files\App\svc.exe becomes "C:\Program Files\App\svc.exe", so the SCM does not split the path
    // at the space.
    if (!exePath.Contains(' '))
    {
      return exePath;
    }

    return $"\"{exePath}\"";
  }

  private static void SetDescription(ServiceHandle service)
  {
    // Runs "sc.exe description MagicPacketService <text>"; a non-zero exit code is only logged.
    var (exitCode, output) = RunSc("description", ServiceName, Description);
    if (exitCode != 0)
    {
      Console.Error.WriteLine("Service description failed: " + output.Trim());
    }
  }

  private static (int ExitCode, string Output) RunSc(params string[] arguments)
  {
    // Both streams are redirected, and the shell is not used so that redirection works and no
    // console window appears.
    var startInfo = new ProcessStartInfo
    {
      FileName = "sc.exe",
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      UseShellExecute = false,
      CreateNoWindow = true,
    };

    foreach (var argument in arguments)
    {
      // ArgumentList quotes each entry separately, so the multi-word description reaches sc.exe as
      // a single argument.
      startInfo.ArgumentList.Add(argument);
    }

    using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start sc.exe");
    var stdout = process.StandardOutput.ReadToEnd();
    var stderr = process.StandardError.ReadToEnd();
    process.WaitForExit();

    // Stderr is appended on a new line only when it has visible text; otherwise only stdout is
    // returned.
    var output = string.IsNullOrWhiteSpace(stderr) ? stdout : stdout + Environment.NewLine + stderr;
    return (process.ExitCode, output);
  }

  /// <summary>
  /// Owns one SCM handle. Dispose closes it once and zeroes it, so calling Dispose again does
  /// nothing.
  /// </summary>
  private sealed class ServiceManagerHandle : IDisposable
  {
    private nint _handle;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
    private static extern nint OpenSCManager(string? machineName, string? databaseName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateServiceW")]
    private static extern nint CreateService(
        nint hSCManager,
        string lpServiceName,
        string lpDisplayName,
        uint dwDesiredAccess,
        uint dwServiceType,
        uint dwStartType,
        uint dwErrorControl,
        string lpBinaryPathName,
        string? lpLoadOrderGroup,
        nint lpdwTagId,
        string? lpDependencies,
        string? lpServiceStartName,
        string? lpPassword);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
    private static extern nint OpenService(nint hSCManager, string lpServiceName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint hSCObject);

    private ServiceManagerHandle(nint handle)
    {
      _handle = handle;
    }

    internal static ServiceManagerHandle Open(uint access)
    {
      // Null machine and database names select the local machine's active services database.
      var handle = OpenSCManager(null, null, access);
      if (handle == IntPtr.Zero)
      {
        // SetLastError = true on the import is what makes GetLastWin32Error return this call's
        // error code.
        throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenSCManager failed.");
      }

      return new ServiceManagerHandle(handle);
    }

    internal ServiceHandle CreateService(string serviceName, string displayName, string binaryPath, uint startType)
    {
      // Creates an own-process service with normal error control and no group, tag or
      // dependencies; the null account and password make it run as LocalSystem.
      var handle = CreateService(
          _handle,
          serviceName,
          displayName,
          ServiceAllAccess,
          ServiceWin32OwnProcess,
          startType,
          ServiceErrorNormal,
          binaryPath,
          null,
          IntPtr.Zero,
          null,
          null,
          null);

      if (handle == IntPtr.Zero)
      {
        throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateService failed.");
      }

      return new ServiceHandle(handle);
    }

    /// <summary>
    /// The returned ServiceHandle owns the new native handle and must be disposed by the caller.
    /// </summary>
    internal ServiceHandle OpenService(string serviceName, uint access)
    {
      var handle = OpenService(_handle, serviceName, access);
      if (handle == IntPtr.Zero)
      {
        throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenService failed.");
      }

      return new ServiceHandle(handle);
    }

    public void Dispose()
    {
      if (_handle != IntPtr.Zero)
      {
        CloseServiceHandle(_handle);
        _handle = IntPtr.Zero;
      }
    }
  }

  /// <summary>
  /// Owns one service handle and closes it in Dispose, with the same zeroing as the manager handle.
  /// </summary>
  private sealed class ServiceHandle : IDisposable
  {
    private nint _handle;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfigW")]
    private static extern bool ChangeServiceConfig(
        nint hService,
        uint dwServiceType,
        uint dwStartType,
        uint dwErrorControl,
        string? lpBinaryPathName,
        string? lpLoadOrderGroup,
        nint lpdwTagId,
        string? lpDependencies,
        string? lpServiceStartName,
        string? lpPassword,
        string? lpDisplayName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint hSCObject);

    internal ServiceHandle(nint handle)
    {
      _handle = handle;
    }

    /// <summary>
    /// Rewrites the service type, the auto-start setting, the error control, the binary path and
    /// the display name together; the null arguments leave the group, dependencies, account and
    /// password unchanged.
    /// </summary>
    internal void SetBinaryPath(string binaryPath)
    {
      if (!ChangeServiceConfig(
              _handle,
              ServiceWin32OwnProcess,
              ServiceAutoStart,
              ServiceErrorNormal,
              binaryPath,
              null,
              IntPtr.Zero,
              null,
              null,
              null,
              DisplayName))
      {
        throw new Win32Exception(Marshal.GetLastWin32Error(), "ChangeServiceConfig failed.");
      }
    }

    public void Dispose()
    {
      if (_handle != IntPtr.Zero)
      {
        CloseServiceHandle(_handle);
        _handle = IntPtr.Zero;
      }
    }
  }
}
