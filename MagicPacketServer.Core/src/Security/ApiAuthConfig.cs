using System.Text.Json.Serialization;

namespace MagicPacketServer.Core.Security;

/// <summary>The control API's password settings: written by the GUI, read by the service.</summary>
public sealed record ApiAuthConfig
{
    public bool PasswordEnabled { get; init; }

    /// <summary>Base64 PBKDF2 hash from <see cref="PasswordHasher"/>.</summary>
    public string? PasswordHash { get; init; }

    /// <summary>Base64 salt from <see cref="PasswordHasher"/>.</summary>
    public string? PasswordSalt { get; init; }

    /// <summary>True when /control requests must carry the password.</summary>
    [JsonIgnore]
    public bool IsProtectionActive =>
        PasswordEnabled && !string.IsNullOrEmpty(PasswordHash) && !string.IsNullOrEmpty(PasswordSalt);
}
