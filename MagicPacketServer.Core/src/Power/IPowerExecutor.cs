/*
 * Asynchronous contract for the machine's power-state actions and session lock, one method per
 * action, each taking an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MagicPacketServer.Core.Power;

public interface IPowerExecutor
{
    Task ShutdownAsync(CancellationToken cancellationToken = default);
    Task RebootAsync(CancellationToken cancellationToken = default);
    Task SleepAsync(CancellationToken cancellationToken = default);
    Task HibernateAsync(CancellationToken cancellationToken = default);
    Task LockAsync(CancellationToken cancellationToken = default);
}
