/*
 * Names the six media commands, one per IMediaController method.
 */
namespace MagicPacketServer.Core.Media;

public enum MediaKey
{
    Play,
    Next,
    Previous,
    VolumeUp,
    VolumeDown,
    Mute
}
