using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using MagicPacketServer.Core.Power;
using MagicPacketServer.Core.Power.Windows;
using Microsoft.Extensions.Logging;

namespace MagicPacketServer.Core.Media.Windows;

/// <summary>
/// Presses a media key in the signed-in user's session through the Worker's <c>media KEY</c> helper:
/// keys sent from the service's session 0 would reach no desktop.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsMediaController : IMediaController
{
    private readonly ILogger<WindowsMediaController> _logger;

    public WindowsMediaController(ILogger<WindowsMediaController> logger)
    {
        _logger = logger;
    }

    public Task PlayAsync(CancellationToken cancellationToken = default) => PressAsync(MediaKey.Play);

    public Task NextAsync(CancellationToken cancellationToken = default) => PressAsync(MediaKey.Next);

    public Task PreviousAsync(CancellationToken cancellationToken = default) => PressAsync(MediaKey.Previous);

    public Task VolumeUpAsync(CancellationToken cancellationToken = default) => PressAsync(MediaKey.VolumeUp);

    public Task VolumeDownAsync(CancellationToken cancellationToken = default) => PressAsync(MediaKey.VolumeDown);

    public Task MuteAsync(CancellationToken cancellationToken = default) => PressAsync(MediaKey.Mute);

    private Task PressAsync(MediaKey key)
    {
        try
        {
            UserSessionProcessLauncher.LaunchDetached(_logger, UserSessionProcessLauncher.WorkerCommandLine("media " + key));
        }
        catch (PowerOperationException ex)
        {
            throw new MediaOperationException("Media key " + key + " failed: " + ex.Message, ex);
        }

        return Task.CompletedTask;
    }
}
