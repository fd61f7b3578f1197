/*
 * Defines serial parity and stop-bit choices; in each enum None is zero, so it is the default
 * value.
 */
namespace Inverter.Core.Connections;

public enum SerialParityKind
{
    None = 0,
    Odd,
    Even,
    Mark,
    Space,
}

public enum SerialStopBitsKind
{
    None = 0,
    One,
    Two,
    OnePointFive,
}
