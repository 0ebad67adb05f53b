namespace MagicPacketService.Worker.Models;

/// <summary>Body for <c>GET /control/info</c>.</summary>
public record ControlInfoResponse(
    /// <summary>HTTP API and control infrastructure are operational.</summary>
    bool Status,
    BatteryInfoResponse Battery,
    KeepAwakeInfoResponse KeepAwake
);

/// <summary>Informational battery status. Never blocks control operations.</summary>
public record BatteryInfoResponse(
    /// <summary>Whether Windows reports a battery device.</summary>
    bool Available,
    /// <summary>Battery percent 0–100 when available.</summary>
    int? Percent,
    /// <summary>Whether the battery is charging when available.</summary>
    bool? Charging,
    /// <summary>On AC power when available.</summary>
    bool? OnAcPower
);

/// <summary>Informational keep-awake status.</summary>
public record KeepAwakeInfoResponse(
    /// <summary>Whether keep-awake is currently active.</summary>
    bool Active,
    /// <summary>ISO 8601 UTC expiry when active and duration-limited; otherwise null.</summary>
    DateTimeOffset? ExpiresAt
);
