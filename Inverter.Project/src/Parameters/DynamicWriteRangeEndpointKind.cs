/*
 * Lists two endpoint kinds for a dynamic write range.
 */
namespace Inverter.Project.Parameters;

internal enum DynamicWriteRangeEndpointKind
{
    Parameter,
    MaximumMinusParameter,
}
