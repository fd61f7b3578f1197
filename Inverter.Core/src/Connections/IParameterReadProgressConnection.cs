/*
 * Declares a separate connection interface whose read takes a nullable callback receiving a
 * ParameterDefinition and an int, besides returning the values.
 */
using Inverter.Core.Parameters;

namespace Inverter.Core.Connections;

public interface IParameterReadProgressConnection
{
    Task<IReadOnlyCollection<ParameterValue>> ReadAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        Action<ParameterDefinition, int>? parameterReading,
        CancellationToken cancellationToken = default);
}
