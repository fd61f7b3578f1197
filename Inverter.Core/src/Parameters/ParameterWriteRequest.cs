/*
 * Pairs a parameter definition with the raw value to be written to it.
 */
namespace Inverter.Core.Parameters;

public sealed record ParameterWriteRequest(ParameterDefinition Definition, long Value);
