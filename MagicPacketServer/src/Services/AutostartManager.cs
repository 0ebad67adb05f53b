using Microsoft.Win32;

namespace MagicPacketServer.Services;

/// <summary>Starts the tray app at the user's sign-in through the per-user Run key.</summary>
public static class AutostartManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MagicPacketServer";
    private const string LegacyValueName = "Magic Packet Server";

    /// <summary>Removes the Run value that was written under the display name; <see cref="SetEnabled"/> writes the current one.</summary>
    public static void MigrateLegacyAutostartKey()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        key?.DeleteValue(LegacyValueName, throwOnMissingValue: false);
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" {StartupModeHelper.AutostartArgument}");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
