/*
 * Declares a separate connection interface that reads status-monitor parameter definitions in one
 * call and returns their values.
 */
using Inverter.Core.Parameters;

namespace Inverter.Core.Connections;

public interface IStatusMonitorOptimizedConnection
{
    Task<IReadOnlyCollection<ParameterValue>> ReadStatusMonitorAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken = default);
}
