/*
 * Declares ways to run work against a session's IDeviceConnection. The Exclusive and Current pairs
 * each take a delegate that receives the connection and the token, with or without a result.
 * AcquireCurrentConnectionAsync instead returns a lease.
 */
using Inverter.Core.Connections;

namespace Inverter.Core.Sessions;

public interface IExclusiveDeviceSessionAccess
{
    Task RunExclusiveConnectionAsync(
        Func<IDeviceConnection, CancellationToken, Task> action,
        CancellationToken cancellationToken = default);

    Task<TResult> RunExclusiveConnectionAsync<TResult>(
        Func<IDeviceConnection, CancellationToken, Task<TResult>> action,
        CancellationToken cancellationToken = default);

    Task RunCurrentConnectionAsync(
        Func<IDeviceConnection, CancellationToken, Task> action,
        CancellationToken cancellationToken = default);

    Task<TResult> RunCurrentConnectionAsync<TResult>(
        Func<IDeviceConnection, CancellationToken, Task<TResult>> action,
        CancellationToken cancellationToken = default);

    Task<IExclusiveDeviceConnectionLease> AcquireCurrentConnectionAsync(
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Being IAsyncDisposable, a lease suits await using; Connection exposes the connection it covers.
/// </summary>
public interface IExclusiveDeviceConnectionLease : IAsyncDisposable
{
    IDeviceConnection Connection { get; }
}
