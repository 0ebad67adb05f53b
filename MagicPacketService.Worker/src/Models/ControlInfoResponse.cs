namespace MagicPacketService.Worker.Models;

/// <summary>Body for <c>GET /v1/control/info</c> (MagicPacket.Server.spec.md).</summary>
public record ControlInfoResponse(
    /// <summary>A-06: HTTP API and control infrastructure are operational.</summary>
    bool Status,
    BatteryInfoResponse Battery,
    KeepAwakeInfoResponse KeepAwake
);

/// <summary>A-07: Informational battery status. Never blocks control operations.</summary>
public record BatteryInfoResponse(
    /// <summary>C-06: Whether Windows reports a battery device.</summary>
    bool Available,
    /// <summary>C-10: Battery percent 0–100 when available.</summary>
    int? Percent,
    /// <summary>C-11: Whether the battery is charging when available.</summary>
    bool? Charging,
    /// <summary>C-14: On AC power when available.</summary>
    bool? OnAcPower
);

/// <summary>A-08: Informational keep-awake status.</summary>
public record KeepAwakeInfoResponse(
    /// <summary>C-16: Whether keep-awake is currently active.</summary>
    bool Active,
    /// <summary>C-19: ISO 8601 UTC expiry when active and duration-limited; otherwise null.</summary>
    DateTimeOffset? ExpiresAt
);
