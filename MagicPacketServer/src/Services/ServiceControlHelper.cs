using System.ServiceProcess;
using MagicPacketServer.Resources;

namespace MagicPacketServer.Services;

public enum ServiceStatusKind
{
    NotInstalled,
    Stopped,
    Starting,
    Running,
    Stopping,
    Unknown
}

public static class ServiceControlHelper
{
    public const string ServiceName = "MagicPacketService";

    public static ServiceStatusKind GetStatus()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            return controller.Status switch
            {
                ServiceControllerStatus.Running => ServiceStatusKind.Running,
                ServiceControllerStatus.Stopped => ServiceStatusKind.Stopped,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => ServiceStatusKind.Starting,
                ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending => ServiceStatusKind.Stopping,
                _ => ServiceStatusKind.Unknown
            };
        }
        catch (InvalidOperationException)
        {
            return ServiceStatusKind.NotInstalled;
        }
    }
}

/// <summary>What the main window shows and allows for each service state; the brush keys are SystemThemeHelper's.</summary>
public static class ServiceStatusKindExtensions
{
    extension(ServiceStatusKind status)
    {
        public string DisplayLabel => status switch
        {
            ServiceStatusKind.NotInstalled => Strings.Service_NotInstalled,
            ServiceStatusKind.Stopped => Strings.Service_Stopped,
            ServiceStatusKind.Starting => Strings.Service_Starting,
            ServiceStatusKind.Running => Strings.Service_Running,
            ServiceStatusKind.Stopping => Strings.Service_Stopping,
            _ => Strings.Service_Unknown
        };

        public string IndicatorBrushKey => status switch
        {
            ServiceStatusKind.Running => "IndicatorOkBrush",
            ServiceStatusKind.Starting or ServiceStatusKind.Stopping => "IndicatorWarningBrush",
            ServiceStatusKind.Stopped => "IndicatorErrorBrush",
            _ => "IndicatorOffBrush"
        };

        /// <summary>Install creates the service, or repairs and starts a stopped one; it needs the Worker's exe.</summary>
        public bool CanInstall(bool workerFound)
            => workerFound && status is ServiceStatusKind.NotInstalled or ServiceStatusKind.Stopped;

        public bool CanUninstall => status is not ServiceStatusKind.NotInstalled;
    }

    /// <param name="apiStatus">Whether the Worker answered <c>GET /info/status</c>.</param>
    public static string ApiDisplayLabel(ServiceStatusKind serviceStatus, bool apiStatus)
        => apiStatus ? Strings.Api_Responding
            : serviceStatus == ServiceStatusKind.Running ? Strings.Api_NotResponding
            : Strings.Api_Offline;

    public static string ApiIndicatorBrushKey(ServiceStatusKind serviceStatus, bool apiStatus)
        => apiStatus ? "IndicatorOkBrush"
            : serviceStatus == ServiceStatusKind.Running ? "IndicatorErrorBrush"
            : "IndicatorOffBrush";
}
