using MagicPacketServer.Core.KeepAwake;

namespace MagicPacketServer.Core.Stats;

/// <summary>What <c>GET /control/info</c> reports.</summary>
public sealed record ControlInfoSnapshot(bool Status, BatterySnapshot Battery, KeepAwakeStatus KeepAwake);

/// <summary>Battery state; Percent, Charging and OnAcPower are null when no battery is available.</summary>
public sealed record BatterySnapshot(bool Available, int? Percent, bool? Charging, bool? OnAcPower);
