/*
 * Declares a separate connection interface that reads status-monitor definitions and returns their
 * values, optionally handing each ParameterValue to a nullable callback.
 */
using Inverter.Core.Parameters;

namespace Inverter.Core.Connections;

public interface IIncrementalStatusMonitorConnection
{
    Task<IReadOnlyCollection<ParameterValue>> ReadStatusMonitorIncrementalAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        Action<ParameterValue>? valueRead,
        CancellationToken cancellationToken = default);
}
