/*
 * A factory turns a ConnectionProfile into a device connection. The caller connects it, then reads
 * values for batches of parameter definitions or writes batches of requested values, and finally
 * disconnects it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Inverter.Core.Parameters;

namespace Inverter.Core.Connections;

public interface IDeviceConnectionFactory
{
    IDeviceConnection Create(ConnectionProfile profile);
}

public interface IDeviceConnection
{
    ConnectionProfile Profile { get; }

    DeviceConnectionState State { get; }

    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Definitions are passed as a batch, and the values come back together in one collection.
    /// </summary>
    Task<IReadOnlyCollection<ParameterValue>> ReadAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken = default);

    Task WriteAsync(
        IReadOnlyCollection<ParameterWriteRequest> values,
        CancellationToken cancellationToken = default);
}
