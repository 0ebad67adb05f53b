/*
 * Registers the HTTP routes for service info, power actions, media actions, keep-awake control and
 * a combined status snapshot. Power and media routes go through shared helpers that bind each
 * route to one call on an injected executor or controller, so those routes differ only in their
 * delegate. Request bodies are optional JSON: power routes read a timeout and keep-awake reads a
 * duration. Failures become JSON objects with ok set to false and an HTTP status code.
 */
using MagicPacketServer.Core.Media;
using MagicPacketServer.Core.KeepAwake;
using MagicPacketServer.Core.Power;
using MagicPacketServer.Core.Stats;
using MagicPacketService.Worker.Models;
using MagicPacketService.Worker.Services;
using Microsoft.Extensions.Logging;

namespace MagicPacketService.Worker.Api;

/// <summary>
/// Maps API endpoints using Minimal API route style inside the Worker.
/// </summary>
public static class EndpointMapping
{
    public static void MapInfoEndpoints(this WebApplication app)
    {
        // Always answers with status true and consults no service.
        app.MapGet("/info/status", () => Results.Json(new StatusResponse(true)));

        app.MapGet("/info/version", (IConfiguration config) =>
            Results.Json(new { version = config["MagicPacket:Version"] ?? "2.0.0" }));
    }

    public static void MapControlEndpoints(this WebApplication app)
    {
        // Power actions
        MapPower(app, "/control/shutdown", e => e.ShutdownAsync());
        MapPower(app, "/control/reboot", e => e.RebootAsync());
        MapPower(app, "/control/sleep", e => e.SleepAsync());
        MapPower(app, "/control/hibernate", e => e.HibernateAsync());
        MapPower(app, "/control/lock", e => e.LockAsync());

        // Media actions
        MapMedia(app, "/control/media/play", m => m.PlayAsync());
        MapMedia(app, "/control/media/next", m => m.NextAsync());
        MapMedia(app, "/control/media/previous", m => m.PreviousAsync());
        MapMedia(app, "/control/media/volume-up", m => m.VolumeUpAsync());
        MapMedia(app, "/control/media/volume-down", m => m.VolumeDownAsync());
        MapMedia(app, "/control/media/mute", m => m.MuteAsync());

        app.MapPost("/control/keepawake", async (HttpRequest request, IKeepAwakeService keepAwake, ILoggerFactory loggerFactory) =>
        {
            var logger = loggerFactory.CreateLogger("ControlEndpoints");
            try
            {
                // An empty body gives a null duration, which is passed to Activate as is.
                // Malformed JSON arrives here as BadHttpRequestException.
                var duration = await ReadKeepAwakeDurationAsync(request);
                keepAwake.Activate(duration);
                logger.LogInformation("keepawake activate duration={Duration}", duration);
                return Results.Json(new StatusResponse(true));
            }
            catch (BadHttpRequestException ex)
            {
                // Maps a body that cannot be parsed to 400. Power failures map to 503 and any
                // other exception to 500.
                return ControlError(ex.Message, 400);
            }
            catch (PowerOperationException ex)
            {
                logger.LogWarning(ex, "keepawake activate failed");
                return ControlError(ex.Message, 503);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "keepawake activate failed");
                return ControlError(ex.Message, 500);
            }
        });

        app.MapPost("/control/keepawake/cancel", (IKeepAwakeService keepAwake, ILoggerFactory loggerFactory) =>
        {
            var logger = loggerFactory.CreateLogger("ControlEndpoints");
            keepAwake.Cancel();
            logger.LogInformation("keepawake cancelled");
            return Results.Json(new StatusResponse(true));
        });

        app.MapGet("/control/info", (ISystemStatsProvider statsProvider) =>
        {
            // Copies the snapshot into nested response records for status, battery details and
            // keep-awake state with its expiry.
            var info = statsProvider.GetInfo();
            return Results.Json(new ControlInfoResponse(
                info.Status,
                new BatteryInfoResponse(
                    info.Battery.Available,
                    info.Battery.Percent,
                    info.Battery.Charging,
                    info.Battery.OnAcPower),
                new KeepAwakeInfoResponse(info.KeepAwake.Active, info.KeepAwake.ExpiresAt)));
        });
    }

    private static void MapPower(WebApplication app, string route, Func<IPowerExecutor, Task> action)
    {
        app.MapPost(route, async (
            HttpRequest request,
            IPowerExecutor executor,
            ILoggerFactory loggerFactory) =>
        {
            // Null only means the body was not valid JSON. A missing body or missing Timeout gives
            // 0, so a POST with no body dispatches with a timeout of 0.
            var timeout = await ReadTimeoutAsync(request);
            if (timeout is null)
                return ControlError("Invalid request body.", 400);

            var logger = loggerFactory.CreateLogger("ControlEndpoints");
            // The handler does not await the power action itself. It returns ok as soon as
            // Dispatch returns.
            DelayedPowerDispatcher.Dispatch(timeout.Value, action, executor, logger);
            return Results.Json(new StatusResponse(true));
        });
    }

    private static void MapMedia(WebApplication app, string route, Func<IMediaController, Task> action)
    {
        app.MapPost(route, async (IMediaController media, ILoggerFactory loggerFactory) =>
        {
            var logger = loggerFactory.CreateLogger("ControlEndpoints");
            try
            {
                // Only MediaOperationException becomes a 503 with the route logged. Any other
                // exception propagates out of the handler.
                await action(media);
                return Results.Json(new StatusResponse(true));
            }
            catch (MediaOperationException ex)
            {
                logger.LogWarning(ex, "Media command failed on {Route}", route);
                return ControlError(ex.Message, 503);
            }
        });
    }

    private static IResult ControlError(string error, int statusCode)
        => Results.Json(new { ok = false, error }, statusCode: statusCode);

    private static async Task<int?> ReadKeepAwakeDurationAsync(HttpRequest request)
    {
        // A missing or zero Content-Length skips reading, so a body sent without that header is
        // ignored.
        if (request.ContentLength is null or 0)
            return null;

        try
        {
            var body = await request.ReadFromJsonAsync<KeepAwakeRequest>();
            return body?.Duration;
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Wrapping the parse error lets the keep-awake handler return 400 through its
            // BadHttpRequestException catch.
            throw new BadHttpRequestException("Invalid request body.", ex);
        }
    }

    private static async Task<int?> ReadTimeoutAsync(HttpRequest request)
    {
        // Unlike the keep-awake reader, an absent body means a timeout of 0, because null here is
        // reserved for an unparsable body.
        if (request.ContentLength is null or 0)
            return 0;

        try
        {
            var body = await request.ReadFromJsonAsync<ControlRequest>();
            // A JSON null body or a missing Timeout field also yields 0.
            return body?.Timeout ?? 0;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
