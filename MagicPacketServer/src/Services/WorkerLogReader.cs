/*
 * Finds the newest log in the Worker's shared logs folder and returns its last lines, each tagged
 * with a severity taken from the bracketed level tag. ReadTail reads the whole file but keeps only
 * a sliding window of lines, and it returns an I/O or access failure as a message instead of
 * throwing it. LogFolderHelper opens the same folder in the shell.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MagicPacketServer.Services;

public enum LogLevelKind
{
    Debug,
    Information,
    Warning,
    Error
}

public sealed record LogLine(string Text, LogLevelKind Level);

public sealed record LogTail(IReadOnlyList<LogLine> Lines, string? ErrorMessage);

/// <summary>Reads the Worker's daily log files, which the running service holds open.</summary>
public static class WorkerLogReader
{
    // The Worker's line format: "2026-01-31 12:00:00.000 +01:00 [INF] Source: message".
    private static readonly Regex LevelPattern = new(@"^\d{4}-\d\d-\d\d \S+ \S+ \[(?<level>[A-Z]{3})\]");

    public static string LogsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MagicPacketServer", "logs");

    public static string? GetLatestLogFilePath()
    {
        var directory = new DirectoryInfo(LogsDirectory);
        // A missing folder gives null, and so does a folder with no .log file, because MaxBy on an
        // empty set yields null and ?. passes it through.
        return directory.Exists ? directory.GetFiles("*.log").MaxBy(f => f.LastWriteTimeUtc)?.FullName : null;
    }

    /// <summary>The newest log's last <paramref name="maxLines"/> lines; a line without a level (an exception's) takes its entry's.</summary>
    public static LogTail ReadTail(int maxLines)
    {
        var path = GetLatestLogFilePath();
        if (path is null)
            return new LogTail([], null);

        try
        {
            // These share flags let the file open while the service still holds it for writing or
            // rolling.
            using var reader = new StreamReader(
                new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var lines = new Queue<LogLine>();
            // Lines before the first timestamped line count as Information. After that, each
            // unmatched line, such as a stack trace, keeps the level of the last matched line.
            var level = LogLevelKind.Information;
            while (reader.ReadLine() is { } text)
            {
                var match = LevelPattern.Match(text);
                if (match.Success)
                {
                    level = match.Groups["level"].Value switch
                    {
                        "ERR" or "FTL" => LogLevelKind.Error,
                        "WRN" => LogLevelKind.Warning,
                        "DBG" or "VRB" => LogLevelKind.Debug,
                        _ => LogLevelKind.Information
                    };
                }

                lines.Enqueue(new LogLine(text, level));
                if (lines.Count > maxLines)
                    lines.Dequeue();
            }

            return new LogTail(lines.ToList(), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LogTail([], ex.Message);
        }
    }
}

public static class LogFolderHelper
{
    public static void OpenInExplorer()
        => Process.Start(new ProcessStartInfo(WorkerLogReader.LogsDirectory) { UseShellExecute = true })?.Dispose();
}
