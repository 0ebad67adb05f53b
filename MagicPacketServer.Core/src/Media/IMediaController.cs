/*
 * Asynchronous contract for sending playback and volume commands, one method per command, each
 * taking an optional cancellation token that defaults to none.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MagicPacketServer.Core.Media;

public interface IMediaController
{
    Task PlayAsync(CancellationToken cancellationToken = default);
    Task NextAsync(CancellationToken cancellationToken = default);
    Task PreviousAsync(CancellationToken cancellationToken = default);
    Task VolumeUpAsync(CancellationToken cancellationToken = default);
    Task VolumeDownAsync(CancellationToken cancellationToken = default);
    Task MuteAsync(CancellationToken cancellationToken = default);
}
