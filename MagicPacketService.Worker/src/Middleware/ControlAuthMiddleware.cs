using MagicPacketServer.Core.Security;

namespace MagicPacketService.Worker.Middleware;

/// <summary>
/// Middleware that protects control endpoints with optional password authentication.
/// When password protection is active, validates the X-MPS-Password header.
/// When no password is configured for the control plane, all requests pass through.
/// </summary>
public sealed class ControlAuthMiddleware
{
    private const string CustomPasswordHeader = "X-MPS-Password";

    private readonly RequestDelegate _next;
    private readonly ApiAuthConfigProvider _authConfig;

    public ControlAuthMiddleware(
        RequestDelegate next,
        ApiAuthConfigProvider authConfig)
    {
        _next = next;
        _authConfig = authConfig;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // StartsWithSegments matches "/control" and "/control/..." but not "/controller", ignoring
        // case; every other path skips authentication.
        if (!context.Request.Path.StartsWithSegments("/control"))
        {
            await _next(context);
            return;
        }

        // Current is read on every request, so a change to the protection setting applies from the
        // next request on.
        if (!_authConfig.Current.IsProtectionActive)
        {
            await _next(context);
            return;
        }

        var password = ControlPasswordValidator.ExtractPasswordFromHeaders(
            context.Request.Headers.Authorization,
            context.Request.Headers[CustomPasswordHeader]);

        if (!_authConfig.ValidatePassword(password))
        {
            // A failed check ends the pipeline here without calling _next, so the control endpoint
            // never runs.
            context.Response.StatusCode = 401;
            await context.Response.WriteAsJsonAsync(new { ok = false, error = "Unauthorized" });
            return;
        }

        await _next(context);
    }
}
