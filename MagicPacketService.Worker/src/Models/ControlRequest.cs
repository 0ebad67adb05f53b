namespace MagicPacketService.Worker.Models;

/// <summary>POST body for reboot and shutdown.</summary>
public record ControlRequest(
    /// <summary>Optional maintenance timeout in seconds; max 86400.</summary>
    int Timeout = 0
);

/// <summary>Optional duration for prefer-awake.</summary>
public record KeepAwakeRequest(
    /// <summary>Seconds to remain awake; omit or null for indefinite until sleep or service exit.</summary>
    int? Duration
);
