using System;

namespace MagicPacketServer.Core.Media;

/// <summary>A media key that could not be sent to the user's session.</summary>
public sealed class MediaOperationException : Exception
{
    public MediaOperationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
