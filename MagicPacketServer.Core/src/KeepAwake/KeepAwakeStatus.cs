using System;

namespace MagicPacketServer.Core.KeepAwake;

/// <summary>Keep-awake state; <see cref="ExpiresAt"/> is null when inactive or without a duration.</summary>
public sealed record KeepAwakeStatus(bool Active, DateTimeOffset? ExpiresAt);
