/*
 * Runs the app from the notification area: startup sets the UI culture and theme, then either
 * hands off to an instance that already holds the single-instance coordinator or builds the main
 * window, turns autostart on, creates the tray icon and listens for requests to show the window.
 * Closing the main window only hides it, so the process ends through Shutdown, which the tray Exit
 * item calls. The logs window is built on demand and forgotten once closed.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using MagicPacketServer.Resources;
using MagicPacketServer.Services;

namespace MagicPacketServer;

[SupportedOSPlatform("windows")]
public partial class App : System.Windows.Application
{
    private NotifyIcon? _notifyIcon;
    private MainWindow? _mainWindow;
    private LogsWindow? _logsWindow;
    private System.Drawing.Icon? _trayIcon;

    protected override void OnStartup(StartupEventArgs e)
    {
        var culture = CultureInfo.CurrentUICulture;
        // Setting the default as well as the current thread's UI culture makes threads started
        // later use the same culture as this one.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
        SystemThemeHelper.Apply(this);
        base.OnStartup(e);

        if (!SingleInstanceCoordinator.TryAcquire())
        {
            // A second copy started by autostart exits silently; a manual launch asks the running
            // copy to show its main window before exiting.
            if (!StartupModeHelper.IsAutostartLaunch(e.Args))
            {
                SingleInstanceCoordinator.TryNotifyShowMainWindow();
            }

            Shutdown();
            return;
        }

        _mainWindow = new MainWindow();
        // Its handle, so that the logs window can be owned by it before it was ever shown (autostart).
        new WindowInteropHelper(_mainWindow).EnsureHandle();
        _mainWindow.Closing += (_, args) =>
        {
            // Cancelling the close and hiding keeps this one MainWindow alive for ShowMainWindow
            // and as the logs window's owner.
            args.Cancel = true;
            _mainWindow.Hide();
        };

        AutostartManager.MigrateLegacyAutostartKey();
        // Autostart is switched on at every successful start, after MigrateLegacyAutostartKey has
        // run.
        AutostartManager.SetEnabled(true);

        SetupTrayIcon();
        // The icon is created visible and is hidden here if the stored setting asks for it.
        ApplyTrayIconVisibilityFromSettings();
        SingleInstanceCoordinator.StartListening(ShowMainWindow);

        if (!StartupModeHelper.IsAutostartLaunch(e.Args))
        {
            ShowMainWindow();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SingleInstanceCoordinator.Release();
        // Disposing the NotifyIcon removes it from the notification area; the icon it displayed is
        // disposed after it.
        _notifyIcon?.Dispose();
        _trayIcon?.Dispose();
        base.OnExit(e);
    }

    internal void ShowMainWindow()
    {
        if (_mainWindow is null) return;

        _mainWindow.Show();
        // Restoring Normal state brings back a minimized window, and each show also starts a
        // status refresh.
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
        _mainWindow.RefreshStatus();
    }

    internal void SetTrayIconVisible(bool visible)
    {
        if (_notifyIcon is not null)
            _notifyIcon.Visible = visible;
    }

    internal void ApplyTrayIconVisibilityFromSettings()
    {
        var settings = UserSettingsStore.Load();
        SetTrayIconVisible(!settings.HideTrayIcon);
    }

    internal void ShowLogsWindow()
    {
        if (_logsWindow is null)
        {
            _logsWindow = new LogsWindow();
            // A closed WPF window cannot be shown again, so clearing the field makes the next call
            // build a fresh one.
            _logsWindow.Closed += (_, _) => _logsWindow = null;
        }
        _logsWindow.Owner = _mainWindow;
        _logsWindow.Show();
        _logsWindow.WindowState = WindowState.Normal;
        _logsWindow.Activate();
        _logsWindow.RefreshLogs();
    }

    private void SetupTrayIcon()
    {
        _trayIcon = TrayIconLoader.Load();
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add(Strings.App_MenuOpen, null, (_, _) => ShowMainWindow());
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add(Strings.App_MenuViewLogs, null, (_, _) => ShowLogsWindow());
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add(Strings.App_MenuExit, null, (_, _) => Shutdown());

        _notifyIcon = new NotifyIcon
        {
            Icon = _trayIcon,
            Text = Strings.App_TrayTooltip,
            Visible = true,
            ContextMenuStrip = trayMenu
        };

        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();
    }
}
