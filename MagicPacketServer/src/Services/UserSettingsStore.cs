/*
 * Loads and saves the tray app's per-user settings as one JSON file. Load falls back to defaults
 * when the file is missing or malformed, and Save creates the folder before it writes.
 */
using System.Text.Json;

namespace MagicPacketServer.Services;

public sealed class UserSettings
{
    public bool HideTrayIcon { get; set; }
}

/// <summary>The tray app's settings, kept per user under the local application data folder.</summary>
public static class UserSettingsStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagicPacketServer", "settings.json");

    public static UserSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, so it also yields
            // defaults. Only a JsonException is caught, so a read failure reaches the caller.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new UserSettings()
                : new UserSettings();
        }
        catch (JsonException)
        {
            return new UserSettings();
        }
    }

    public static void Save(UserSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
    }
}
