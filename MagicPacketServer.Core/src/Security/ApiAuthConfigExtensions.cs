namespace MagicPacketServer.Core.Security;

public static class ApiAuthConfigExtensions
{
    /// <summary>A configuration with the password turned off.</summary>
    public static ApiAuthConfig Disabled() => new() { PasswordEnabled = false };

    /// <summary>The same configuration without a stored hash and salt.</summary>
    public static ApiAuthConfig Cleared(this ApiAuthConfig config)
        => config with { PasswordHash = null, PasswordSalt = null };

    /// <summary>The same configuration with the password turned on and set to this hash and salt.</summary>
    public static ApiAuthConfig WithPassword(this ApiAuthConfig config, string hash, string salt)
        => config with { PasswordEnabled = true, PasswordHash = hash, PasswordSalt = salt };
}
