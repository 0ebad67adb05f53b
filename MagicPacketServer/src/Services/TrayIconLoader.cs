using System.Drawing;

namespace MagicPacketServer.Services;

public static class TrayIconLoader
{
    /// <summary>The exe's own icon, else Windows' application icon; the caller disposes it.</summary>
    public static Icon Load()
        => (Environment.ProcessPath is { } exe ? Icon.ExtractAssociatedIcon(exe) : null)
           ?? (Icon)SystemIcons.Application.Clone();
}
