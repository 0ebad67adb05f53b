/*
 * Shows the tail of the worker's newest log file with each line coloured by its level.
 * LogLineViewModel pairs a line's text with its brush for the bound item list. Each load rereads
 * up to 250 lines and rebuilds the whole collection; a three-second timer reloads while the window
 * is visible and stops when it is hidden or closed.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MagicPacketServer.Resources;
using MagicPacketServer.Services;

namespace MagicPacketServer;

public sealed class LogLineViewModel
{
    public LogLineViewModel(string text, Brush foreground)
    {
        Text = text;
        Foreground = foreground;
    }

    public string Text { get; }
    public Brush Foreground { get; }
}

[SupportedOSPlatform("windows")]
public partial class LogsWindow : Window
{
    private readonly ObservableCollection<LogLineViewModel> _lines = new();
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

    public LogsWindow()
    {
        InitializeComponent();
        LogItems.ItemsSource = _lines;
        _refreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Timer reloads do not ask to scroll to the end; only the first load, a re-show,
        // RefreshLogs and the Refresh button do.
        _refreshTimer.Tick += (_, _) => LoadLogs(scrollToEnd: false);

        SourceInitialized += (_, _) =>
            DwmWindowHelper.ApplyWin11Chrome(this, SystemThemeHelper.IsLightTheme());
        Loaded += (_, _) =>
        {
            LoadLogs(scrollToEnd: true);
            _refreshTimer.Start();
        };
        // On first show both Loaded and this handler may load; a repeated load just rebuilds the
        // same list.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                LoadLogs(scrollToEnd: true);
                _refreshTimer.Start();
            }
            else
            {
                _refreshTimer.Stop();
            }
        };
    }

    internal void RefreshLogs() => LoadLogs(scrollToEnd: true);

    private void LoadLogs(bool scrollToEnd)
    {
        var path = WorkerLogReader.GetLatestLogFilePath();
        var result = WorkerLogReader.ReadTail(250);

        // Without a log file the subtitle shows the log directory; otherwise it shows the file
        // name with the line count, e.g. the name and 120 for a 120-line tail, or the read-failed
        // text.
        if (path is null)
        {
            LogFileSubtitle.Text = WorkerLogReader.LogsDirectory;
        }
        else
        {
            LogFileSubtitle.Text = result.ErrorMessage is null
                ? string.Format(Strings.Logs_SubtitleLinesFormat, Path.GetFileName(path), result.Lines.Count)
                : string.Format(Strings.Logs_SubtitleReadFailedFormat, Path.GetFileName(path));
        }

        _lines.Clear();

        if (result.ErrorMessage is not null)
        {
            // A read error becomes a single line in the error brush instead of log content.
            _lines.Add(new LogLineViewModel(result.ErrorMessage, BrushForLevel(LogLevelKind.Error)));
        }
        else
        {
            foreach (var line in result.Lines)
                _lines.Add(new LogLineViewModel(line.Text, BrushForLevel(line.Level)));
        }

        var hasLines = _lines.Count > 0;
        EmptyStateText.Text = result.ErrorMessage ?? Strings.Logs_EmptyState;
        // With no lines the empty-state text replaces the scroll viewer.
        EmptyStateText.Visibility = hasLines ? Visibility.Collapsed : Visibility.Visible;
        LogScrollViewer.Visibility = hasLines ? Visibility.Visible : Visibility.Collapsed;

        if (scrollToEnd && hasLines)
        {
            // Queued at Loaded priority so scrolling runs after the new items are laid out rather
            // than against the old extent.
            Dispatcher.BeginInvoke(new Action(LogScrollViewer.ScrollToEnd), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Levels not matched above fall back to the info brush.
    /// </summary>
    private Brush BrushForLevel(LogLevelKind level) => level switch
    {
        LogLevelKind.Error => ThemeBrush("LogErrorBrush"),
        LogLevelKind.Warning => ThemeBrush("LogWarningBrush"),
        LogLevelKind.Debug => ThemeBrush("LogDebugBrush"),
        LogLevelKind.Information => ThemeBrush("LogInfoBrush"),
        _ => ThemeBrush("LogInfoBrush")
    };

    /// <summary>
    /// FindResource throws when the key is missing, so each brush key used here must exist in
    /// reachable resources.
    /// </summary>
    private Brush ThemeBrush(string key) => (Brush)FindResource(key);

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => LoadLogs(scrollToEnd: true);

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            LogFolderHelper.OpenInExplorer();
        }
        catch (Exception ex)
        {
            // A failure to open the folder is shown in a warning box rather than propagated.
            MessageBox.Show(ex.Message, Strings.Logs_DialogTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _refreshTimer.Stop();
        base.OnClosed(e);
    }
}
