using System;
using System.IO;
using System.Text.Json;

namespace MagicPacketServer.Core.Security;

/// <summary>
/// Keeps <see cref="ApiAuthConfig"/> in one file under the common application data folder,
/// so that the GUI (the user) writes what the service (LocalSystem) reads.
/// </summary>
public static class ApiAuthConfigStore
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "MagicPacketServer",
        "api-auth.json");

    /// <summary>The saved configuration, or the default (no password) when none is saved.</summary>
    public static ApiAuthConfig Load()
    {
        if (!File.Exists(FilePath))
        {
            return new ApiAuthConfig();
        }

        return JsonSerializer.Deserialize<ApiAuthConfig>(File.ReadAllText(FilePath)) ?? new ApiAuthConfig();
    }

    /// <summary>Replaces the file whole, so that the service never reads half of it.</summary>
    public static void Save(ApiAuthConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(config));
        File.Move(tempPath, FilePath, overwrite: true);
    }
}
