namespace MagicPacketService.Worker.Models;

/// <summary>A-09: POST body for reboot and shutdown.</summary>
public record ControlRequest(
    /// <summary>A-10: Optional maintenance timeout in seconds; max 86400.</summary>
    int Timeout = 0
);

/// <summary>A-18: Optional duration for prefer-awake.</summary>
public record KeepAwakeRequest(
    /// <summary>A-19: Seconds to remain awake; omit or null for indefinite until sleep or service exit.</summary>
    int? Duration
);
