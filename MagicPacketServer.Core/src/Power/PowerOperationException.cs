using System;

namespace MagicPacketServer.Core.Power;

/// <summary>A power or session operation the system refused or could not start.</summary>
public sealed class PowerOperationException : Exception
{
    public PowerOperationException(string message)
        : base(message)
    {
    }

    public PowerOperationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
