/*
 * Panel for installing, removing and watching the worker service. Each refresh reads the service
 * status, queries the API status and resolves the worker executable, then sets the labels,
 * indicator colours, the missing-worker hint and which of the install and uninstall buttons are
 * enabled; a four-second timer repeats this while the window is visible. Install and uninstall ask
 * for confirmation, launch the worker with "install" or "uninstall", wait two seconds and refresh.
 * Two check boxes persist settings, one for the tray icon and one for API password protection set
 * through SetPasswordDialog.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using MagicPacketServer.Core.Security;
using MagicPacketServer.Resources;
using MagicPacketServer.Services;

namespace MagicPacketServer;

[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
    private readonly ApiStatusClient _apiStatusClient = new();
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
    /// <summary>
    /// True while code sets the matching check box, so its Changed handler returns without saving.
    /// </summary>
    private bool _updatingHideTrayIconCheckBox;
    private bool _updatingUsePasswordCheckBox;

    public MainWindow()
    {
        InitializeComponent();
        _refreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _refreshTimer.Tick += async (_, _) => await RefreshStatusAsync();

        SourceInitialized += (_, _) =>
            DwmWindowHelper.ApplyWin11Chrome(this, SystemThemeHelper.IsLightTheme());
        Loaded += async (_, _) =>
        {
            // Check boxes are synced from stored settings before the first refresh, under the
            // guard flags so nothing is written back.
            SyncHideTrayIconCheckBox();
            SyncPasswordUi();
            await RefreshStatusAsync();
            _refreshTimer.Start();
        };
        IsVisibleChanged += (_, _) =>
        {
            // Hiding, which App does instead of closing, stops polling while the window sits in
            // the tray.
            if (IsVisible)
                _refreshTimer.Start();
            else
                _refreshTimer.Stop();
        };
    }

    /// <summary>
    /// Discards the task so App can trigger a refresh from a synchronous call right after showing
    /// the window.
    /// </summary>
    internal void RefreshStatus() => _ = RefreshStatusAsync();

    private async Task RefreshStatusAsync()
    {
        var serviceStatus = ServiceControlHelper.GetStatus();
        var apiStatus = await _apiStatusClient.GetStatusAsync();
        var workerPath = WorkerPathResolver.Resolve();

        ServiceStatusValue.Text = serviceStatus.DisplayLabel;
        SetIndicator(ServiceIndicator, ThemeBrush(serviceStatus.IndicatorBrushKey));

        // The API label and colour are chosen from the service status and the API status together.
        ApiStatusValue.Text = ServiceStatusKindExtensions.ApiDisplayLabel(serviceStatus, apiStatus);
        SetIndicator(ApiIndicator, ThemeBrush(ServiceStatusKindExtensions.ApiIndicatorBrushKey(serviceStatus, apiStatus)));

        if (workerPath is null)
        {
            // The hint names the expected worker file when the resolver finds none.
            WorkerPathHintText.Text = string.Format(Strings.MainHint_WorkerNotFoundFormat, WorkerPathResolver.WorkerFileName);
            WorkerPathHintText.Visibility = Visibility.Visible;
        }
        else
        {
            WorkerPathHintText.Visibility = Visibility.Collapsed;
        }

        ApplyButtonStates(serviceStatus, workerPath is not null);
    }

    private void ApplyButtonStates(ServiceStatusKind serviceStatus, bool workerFound)
    {
        // Install also depends on whether the worker was found; uninstall depends only on the
        // service status.
        InstallButton.IsEnabled = serviceStatus.CanInstall(workerFound);
        UninstallButton.IsEnabled = serviceStatus.CanUninstall;
    }

    private Brush ThemeBrush(string key) => (Brush)FindResource(key);

    private static void SetIndicator(Ellipse indicator, Brush brush) => indicator.Fill = brush;

    // MARK: - Actions

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            Strings.MainDlg_InstallBody,
            Strings.MainDlg_InstallTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
            return;

        if (!WorkerLauncher.TryLaunch("install", out var launchError))
        {
            // A failed launch with a null message returns without any dialog.
            if (launchError is not null)
                MessageBox.Show(launchError, Strings.MainDlg_InstallMessageTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Waits two seconds after a successful launch before re-reading status, so the refresh has
        // time to see the change; the timer keeps polling afterwards.
        await Task.Delay(TimeSpan.FromSeconds(2));
        await RefreshStatusAsync();
    }

    private async void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            Strings.MainDlg_UninstallBody,
            Strings.MainDlg_UninstallTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        if (!WorkerLauncher.TryLaunch("uninstall", out var launchError))
        {
            if (launchError is not null)
                MessageBox.Show(launchError, Strings.MainDlg_UninstallMessageTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await Task.Delay(TimeSpan.FromSeconds(2));
        await RefreshStatusAsync();
    }

    private void ViewLogsButton_Click(object sender, RoutedEventArgs e)
    {
        // App holds the single logs window, so the request goes through it.
        if (Application.Current is App app)
            app.ShowLogsWindow();
    }

    private void SyncHideTrayIconCheckBox()
    {
        _updatingHideTrayIconCheckBox = true;
        try
        {
            HideTrayIconCheckBox.IsChecked = UserSettingsStore.Load().HideTrayIcon;
        }
        finally
        {
            _updatingHideTrayIconCheckBox = false;
        }
    }

    private void HideTrayIconCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingHideTrayIconCheckBox) return;

        var hide = HideTrayIconCheckBox.IsChecked == true;
        // The choice is saved and applied to the tray icon at once.
        UserSettingsStore.Save(new UserSettings { HideTrayIcon = hide });

        if (Application.Current is App app)
            app.SetTrayIconVisible(!hide);
    }

    // MARK: - Password

    private void SyncPasswordUi()
    {
        var config = ApiAuthConfigStore.Load();
        _updatingUsePasswordCheckBox = true;
        try
        {
            UsePasswordCheckBox.IsChecked = config.PasswordEnabled;
            UpdateChangePasswordButtonVisibility(config.PasswordEnabled);
        }
        finally
        {
            _updatingUsePasswordCheckBox = false;
        }
    }

    private void UpdateChangePasswordButtonVisibility(bool visible)
    {
        ChangePasswordButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UsePasswordCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingUsePasswordCheckBox) return;

        if (UsePasswordCheckBox.IsChecked == true)
        {
            if (!TrySetPasswordViaDialog())
            {
                // Reverting under the guard keeps the unchecked branch from running and writing a
                // disabled config.
                _updatingUsePasswordCheckBox = true;
                try
                {
                    UsePasswordCheckBox.IsChecked = false;
                }
                finally
                {
                    _updatingUsePasswordCheckBox = false;
                }
                return;
            }

            UpdateChangePasswordButtonVisibility(true);
        }
        else
        {
            // Turning the option off saves at once without a dialog and hides the change-password
            // button.
            ApiAuthConfigStore.Save(ApiAuthConfigExtensions.Disabled().Cleared());
            UpdateChangePasswordButtonVisibility(false);
        }
    }

    private void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // On cancel nothing is saved, so the stored config is left as it was.
        TrySetPasswordViaDialog();
    }

    /// <returns>True if password was saved; false if cancelled or invalid.</returns>
    private bool TrySetPasswordViaDialog()
    {
        var dialog = new SetPasswordDialog { Owner = this };
        // A null password is handled like a cancelled dialog.
        if (dialog.ShowDialog() != true || dialog.Password is null)
            return false;

        try
        {
            // A fresh hash and salt replace the stored config; any exception from hashing or
            // saving is shown and returns false, which makes the check-box path revert.
            var (hash, salt) = PasswordHasher.HashPassword(dialog.Password);
            ApiAuthConfigStore.Save(new ApiAuthConfig().WithPassword(hash, salt));
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Strings.MainDlg_PasswordTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _refreshTimer.Stop();
        // The status client is disposed only here, once the window is really closed.
        _apiStatusClient.Dispose();
        base.OnClosed(e);
    }
}
