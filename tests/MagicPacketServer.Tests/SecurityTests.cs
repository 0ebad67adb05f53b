/*
 * Checks how the password is taken from request headers, how salted hashing and verification
 * behave, and when the API's password protection counts as active.
 */
using MagicPacketServer.Core.Security;

namespace MagicPacketServer.Tests;

public sealed class SecurityTests
{
    /// <summary>
    /// The custom header wins whenever it is present. The bearer scheme matches case-insensitively
    /// and the token is trimmed. A bearer with only spaces, another scheme, or no headers at all
    /// each give null.
    /// </summary>
    [Theory]
    [InlineData(null, "pw", "pw")]
    [InlineData("Bearer token", "pw", "pw")]
    [InlineData("bearer token ", null, "token")]
    [InlineData("Bearer   ", null, null)]
    [InlineData("Basic dXNlcjpwdw==", null, null)]
    [InlineData(null, null, null)]
    public void Password_is_taken_from_the_custom_header_else_the_bearer_token(
        string? authorization, string? custom, string? expected)
    {
        Assert.Equal(expected, ControlPasswordValidator.ExtractPasswordFromHeaders(authorization, custom));
    }

    [Fact]
    public void Password_check_accepts_only_the_hashed_password_with_its_own_salt()
    {
        var (hash, salt) = PasswordHasher.HashPassword("s3cret");
        var (otherHash, otherSalt) = PasswordHasher.HashPassword("s3cret");

        // Each hash gets a fresh salt, so equal passwords hash differently. Verification returns
        // false, rather than throwing, for a changed letter, a foreign salt, or a hash that is not
        // Base64.
        Assert.NotEqual(salt, otherSalt);
        Assert.NotEqual(hash, otherHash);
        Assert.True(PasswordHasher.VerifyPassword("s3cret", hash, salt));
        Assert.False(PasswordHasher.VerifyPassword("S3cret", hash, salt));
        Assert.False(PasswordHasher.VerifyPassword("s3cret", hash, otherSalt));
        Assert.False(PasswordHasher.VerifyPassword("s3cret", "not base64", salt));
    }

    [Fact]
    public void Protection_is_active_only_with_the_password_on_and_a_hash_saved()
    {
        var withPassword = new ApiAuthConfig().WithPassword("hash", "salt");

        Assert.True(withPassword.IsProtectionActive);
        Assert.False(withPassword.Cleared().IsProtectionActive);
        Assert.False((withPassword with { PasswordEnabled = false }).IsProtectionActive);
        Assert.False(ApiAuthConfigExtensions.Disabled().Cleared().IsProtectionActive);
    }
}
