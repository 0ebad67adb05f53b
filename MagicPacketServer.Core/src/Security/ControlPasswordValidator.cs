using System;

namespace MagicPacketServer.Core.Security;

public static class ControlPasswordValidator
{
    private const string BearerPrefix = "Bearer ";

    /// <summary>
    /// The password a request carries: the <c>X-MPS-Password</c> value, else the token of
    /// <c>Authorization: Bearer &lt;password&gt;</c>, else null.
    /// </summary>
    public static string? ExtractPasswordFromHeaders(string? authorizationHeader, string? passwordHeader)
    {
        if (!string.IsNullOrEmpty(passwordHeader))
        {
            return passwordHeader;
        }

        if (authorizationHeader is null
            || !authorizationHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var token = authorizationHeader[BearerPrefix.Length..].Trim();
        return token.Length > 0 ? token : null;
    }
}
