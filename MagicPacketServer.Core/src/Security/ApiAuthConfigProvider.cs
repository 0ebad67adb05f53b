using System;
using System.IO;
using System.Text.Json;

namespace MagicPacketServer.Core.Security;

/// <summary>
/// The service's view of <see cref="ApiAuthConfigStore"/>: reloads the file when it changes,
/// so that a password set or removed in the GUI applies without a restart.
/// </summary>
public sealed class ApiAuthConfigProvider
{
    private readonly object _sync = new();
    private ApiAuthConfig _current = new();
    private DateTime? _loadedWriteTimeUtc = DateTime.MinValue;

    public ApiAuthConfig Current
    {
        get
        {
            lock (_sync)
            {
                var file = new FileInfo(ApiAuthConfigStore.FilePath);
                DateTime? writeTimeUtc = file.Exists ? file.LastWriteTimeUtc : null;
                if (writeTimeUtc != _loadedWriteTimeUtc)
                {
                    try
                    {
                        _current = ApiAuthConfigStore.Load();
                        _loadedWriteTimeUtc = writeTimeUtc;
                    }
                    catch (Exception ex) when (_current.IsProtectionActive
                                               && ex is IOException or UnauthorizedAccessException or JsonException)
                    {
                        // Keep the last password read; the next request tries again. With none kept (the
                        // first read, or no password before), the error fails the request instead of passing it.
                    }
                }

                return _current;
            }
        }
    }

    /// <summary>True when no password is required, or when <paramref name="password"/> is the saved one.</summary>
    public bool ValidatePassword(string? password)
    {
        var config = Current;
        if (!config.IsProtectionActive)
        {
            return true;
        }

        return !string.IsNullOrEmpty(password)
               && PasswordHasher.VerifyPassword(password, config.PasswordHash!, config.PasswordSalt!);
    }
}
