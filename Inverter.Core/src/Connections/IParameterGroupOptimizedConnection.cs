/*
 * Declares a separate connection interface that reads a collection of parameter definitions as one
 * group and returns their values.
 */
using Inverter.Core.Parameters;

namespace Inverter.Core.Connections;

public interface IParameterGroupOptimizedConnection
{
    Task<IReadOnlyCollection<ParameterValue>> ReadParameterGroupAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken = default);
}
