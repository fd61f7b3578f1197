/*
 * Declares a separate connection interface with a cancellable online probe that returns no result.
 */
namespace Inverter.Core.Connections;

public interface IOnlineStateProbeConnection
{
    Task ProbeOnlineAsync(CancellationToken cancellationToken = default);
}
