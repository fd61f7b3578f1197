/*
 * Marks a parameter read-only or read-write; ReadOnly is zero, so it is the default.
 */
namespace Inverter.Core.Parameters;

public enum ParameterAccess
{
    ReadOnly = 0,
    ReadWrite,
}
