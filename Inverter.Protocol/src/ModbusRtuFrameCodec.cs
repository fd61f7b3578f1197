/*
 * Builds Modbus RTU request frames for reading holding registers and for writing one or many
 * registers, and checks the device's replies against what was asked. Each builder fills a fixed
 * layout of station, function code and big-endian fields, then AppendCrc writes the two CRC bytes
 * from ProtocolCrc16 into the last slots. Each reply check first runs ValidateResponse, which
 * tests length, CRC, station and function code in that order, then compares the echoed fields.
 * Mismatches raise InvalidOperationException, while CRC failures and device exception replies
 * raise DeviceCommunicationException carrying the exception code.
 */
using System.Buffers.Binary;
using Inverter.Core.Connections;

namespace Inverter.Protocol.Connections;

public static class ModbusRtuFrameCodec
{
    private const byte ReadHoldingRegistersFunction = 0x03;
    private const byte WriteSingleRegisterFunction = 0x06;
    private const byte WriteMultipleRegistersFunction = 0x10;

    /// <summary>
    /// Eight bytes: station, function, address, count, CRC; e.g. station 1, address 0x1000, count 2
    /// gives 01 03 10 00 00 02 followed by the CRC.
    /// </summary>
    public static byte[] CreateReadHoldingRegistersFrame(byte station, ushort address, ushort count)
    {
        var frame = new byte[8];
        frame[0] = station;
        frame[1] = ReadHoldingRegistersFunction;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2, 2), address);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4, 2), count);
        AppendCrc(frame);
        return frame;
    }

    /// <summary>
    /// Station, function and byte-count bytes, two bytes per register, two CRC bytes; count 2 gives
    /// 2 * 2 + 5 = 9.
    /// </summary>
    public static int GetReadResponseLength(ushort count) => count * 2 + 5;

    public static ushort[] ParseReadHoldingRegistersResponse(byte[] response, byte expectedStation, ushort expectedCount)
    {
        ValidateResponse(response, expectedStation, ReadHoldingRegistersFunction);
        var expectedByteCount = expectedCount * 2;
        // Byte 2 is the device's byte count and must equal twice the requested register count
        // before values are read.
        if (response[2] != expectedByteCount)
        {
            throw new InvalidOperationException($"Modbus 回包字节数不正确，期望 {expectedByteCount}，实际 {response[2]}。");
        }

        var values = new ushort[expectedCount];
        for (var index = 0; index < expectedCount; index++)
        {
            // Register i is the big-endian pair at offset 3 + 2i, right after the three header
            // bytes.
            values[index] = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(3 + index * 2, 2));
        }

        return values;
    }

    public static byte[] CreateWriteSingleRegisterFrame(byte station, ushort address, ushort value)
    {
        var frame = new byte[8];
        frame[0] = station;
        frame[1] = WriteSingleRegisterFunction;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2, 2), address);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4, 2), value);
        AppendCrc(frame);
        return frame;
    }

    public static void ValidateWriteSingleRegisterResponse(byte[] response, byte expectedStation, ushort expectedAddress, ushort expectedValue)
    {
        // A successful write-single reply echoes the request's address and value, so both are
        // compared.
        ValidateResponse(response, expectedStation, WriteSingleRegisterFunction);
        var actualAddress = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(2, 2));
        var actualValue = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(4, 2));
        if (actualAddress != expectedAddress || actualValue != expectedValue)
        {
            throw new InvalidOperationException(
                $"Modbus 写单寄存器回包不一致，期望地址 0x{expectedAddress:X4} 值 0x{expectedValue:X4}，实际地址 0x{actualAddress:X4} 值 0x{actualValue:X4}。");
        }
    }

    public static byte[] CreateWriteMultipleRegistersFrame(byte station, ushort address, IReadOnlyList<ushort> values)
    {
        // Throws OverflowException above 65535 values; the byte-count cast below is stricter and
        // throws above 127 values.
        var count = checked((ushort)values.Count);
        // 9 covers station, function, address (2), count (2), byte count and CRC (2); e.g. 3
        // values gives 9 + 6 = 15 bytes.
        var frame = new byte[9 + values.Count * 2];
        frame[0] = station;
        frame[1] = WriteMultipleRegistersFunction;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2, 2), address);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4, 2), count);
        frame[6] = checked((byte)(values.Count * 2));

        for (var index = 0; index < values.Count; index++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(7 + index * 2, 2), values[index]);
        }

        AppendCrc(frame);
        return frame;
    }

    public static void ValidateWriteMultipleRegistersResponse(byte[] response, byte expectedStation, ushort expectedAddress, ushort expectedCount)
    {
        ValidateResponse(response, expectedStation, WriteMultipleRegistersFunction);
        var actualAddress = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(2, 2));
        var actualCount = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(4, 2));
        if (actualAddress != expectedAddress || actualCount != expectedCount)
        {
            throw new InvalidOperationException(
                $"Modbus 写多寄存器回包不一致，期望地址 0x{expectedAddress:X4} 数量 {expectedCount}，实际地址 0x{actualAddress:X4} 数量 {actualCount}。");
        }
    }

    private static void AppendCrc(Span<byte> frame)
    {
        // The CRC covers every byte before the last two and is stored in them in the byte order
        // ProtocolCrc16.Calculate returns.
        var crcPosition = frame.Length - 2;
        (frame[crcPosition], frame[crcPosition + 1]) = ProtocolCrc16.Calculate(frame[..crcPosition]);
    }

    private static void ValidateResponse(byte[] response, byte expectedStation, byte expectedFunction)
    {
        // Five bytes is the size of an exception reply: station, function, code, and two CRC
        // bytes.
        if (response.Length < 5)
        {
            throw new InvalidOperationException("Modbus 回包长度不足。");
        }

        // CRC is tested before station and function, so a corrupted frame is reported as code 6
        // rather than as a misleading mismatch.
        if (!ProtocolCrc16.IsValid(response))
        {
            throw CreateDeviceError(6);
        }

        if (response[0] != expectedStation)
        {
            throw new InvalidOperationException($"Modbus 站号不匹配，期望 {expectedStation}，实际 {response[0]}。");
        }

        // Exception replies set the top bit of the function code, e.g. 0x83 for a failed read, and
        // byte 2 then holds the code; this must precede the plain function check below, which
        // would otherwise report a mismatch.
        if (response[1] == (byte)(expectedFunction | 0x80))
        {
            throw CreateDeviceError(response[2]);
        }

        if (response[1] != expectedFunction)
        {
            throw new InvalidOperationException($"Modbus 功能码不匹配，期望 0x{expectedFunction:X2}，实际 0x{response[1]:X2}。");
        }
    }

    /// <summary>
    /// Codes outside 0x01 to 0x0B fall through to a message showing the raw code in hex.
    /// </summary>
    private static string GetExceptionMessage(byte exceptionCode) =>
        exceptionCode switch
        {
            0x01 => "非法功能码",
            0x02 => "非法数据地址",
            0x03 => "非法数据值",
            0x04 => "正在存储EEPROM或设备故障",
            0x05 => "参数只读",
            0x06 => "CRC校验失败",
            0x07 => "密码错误",
            0x08 => "系统锁定",
            0x09 => "LRC校验失败",
            0x0A => "ASCII帧格式错误",
            0x0B => "网关目标设备无响应",
            _ => $"未知异常码 0x{exceptionCode:X2}",
        };

    /// <summary>
    /// Code 6 is also raised locally when a reply's CRC fails, so callers get the same error
    /// whether the device or this side found the bad checksum.
    /// </summary>
    private static DeviceCommunicationException CreateDeviceError(byte errorCode)
    {
        var description = GetExceptionMessage(errorCode);
        return new DeviceCommunicationException(
            "ModbusRTU通讯",
            errorCode,
            description,
            $"ModbusRTU通讯错误 0x{errorCode:X2}：{description}");
    }
}
