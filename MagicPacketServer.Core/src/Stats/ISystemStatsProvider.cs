/*
 * Contract that supplies a ControlInfoSnapshot each time GetInfo is called.
 */
namespace MagicPacketServer.Core.Stats;

public interface ISystemStatsProvider
{
    ControlInfoSnapshot GetInfo();
}
