/*
 * Checks ProtocolCrc16 against the standard CRC-16/MODBUS check value 0x4B37 for the ASCII input
 * "123456789", returned as the low byte 0x37 and then the high byte 0x4B.
 */
using System.Text;
using Inverter.Protocol.Connections;

namespace Inverter.Tests;

public sealed class ProtocolCrc16Tests
{
    [Fact]
    public void Calculate_GivesTheModbusCheckValueLowByteFirst()
    {
        var (low, high) = ProtocolCrc16.Calculate(Encoding.ASCII.GetBytes("123456789"));

        Assert.Equal(0x37, low);
        Assert.Equal(0x4B, high);
    }
}
