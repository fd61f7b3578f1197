namespace Inverter.Protocol.Connections;

/// <summary>
/// CRC-16/Modbus shared by the Modbus RTU and legacy inverter frames; both send the low byte
/// first.
/// </summary>
public static class ProtocolCrc16
{
    public static (byte Low, byte High) Calculate(ReadOnlySpan<byte> data)
    {
        var crc = CalculateModbusCrc(data);
        return ((byte)(crc & 0xFF), (byte)(crc >> 8));
    }

    /// <summary>
    /// Checks the two trailing CRC bytes of a whole frame.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 3)
        {
            return false;
        }

        var crcPosition = frame.Length - 2;
        var (crcLow, crcHigh) = Calculate(frame[..crcPosition]);
        return frame[crcPosition] == crcLow && frame[crcPosition + 1] == crcHigh;
    }

    private static ushort CalculateModbusCrc(ReadOnlySpan<byte> data)
    {
        // CRC-16/Modbus: start at 0xFFFF and shift right with the reflected polynomial 0xA001.
        ushort crc = 0xFFFF;
        foreach (var item in data)
        {
            crc ^= item;
            for (var i = 0; i < 8; i++)
            {
                if ((crc & 0x0001) == 1)
                {
                    crc = (ushort)((crc >> 1) ^ 0xA001);
                }
                else
                {
                    crc >>= 1;
                }
            }
        }

        return crc;
    }
}
