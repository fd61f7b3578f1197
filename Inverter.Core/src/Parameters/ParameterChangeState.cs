/*
 * Names four parameter change states; Run is zero, so it is the enum default.
 */
namespace Inverter.Core.Parameters;

public enum ParameterChangeState
{
    Run = 0,
    Stop,
    PowerCycle,
    PowerCycleLocked,
}
