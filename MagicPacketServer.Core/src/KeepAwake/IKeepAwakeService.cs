/*
 * Contract for turning keep-awake on for an optional duration, cancelling it, and reading its
 * status.
 */
namespace MagicPacketServer.Core.KeepAwake;

public interface IKeepAwakeService
{
    void Activate(int? durationSeconds);
    void Cancel();
    KeepAwakeStatus GetStatus();
}
