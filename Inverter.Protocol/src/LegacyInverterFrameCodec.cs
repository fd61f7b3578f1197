/*
 * Builds and checks the fixed 8-byte frames of the legacy inverter serial protocol, and decodes
 * its 68-byte oscilloscope sample frames. A request is header 0xA5, a command byte, four payload
 * bytes and a CRC over bytes 0–5 stored low byte first; most requests put a little-endian address
 * in bytes 2–3 and a value in bytes 4–5. Each 8-byte reply parser first runs ValidateResponse,
 * which throws InvalidOperationException for framing faults and DeviceCommunicationException for
 * CRC failures and device error replies. Oscilloscope frames use their own 0xAA 0x55 header and an
 * XOR checksum.
 */
using System.Buffers.Binary;
using Inverter.Core.Connections;

namespace Inverter.Protocol.Connections;

internal sealed class LegacyInverterAddressEchoMismatchException : InvalidOperationException
{
    public LegacyInverterAddressEchoMismatchException(ushort expectedAddress, ushort actualAddress)
        : base($"老变频协议地址回显不一致，期望 0x{expectedAddress:X4}，实际 0x{actualAddress:X4}。")
    {
        ExpectedAddress = expectedAddress;
        ActualAddress = actualAddress;
    }

    public ushort ExpectedAddress { get; }

    public ushort ActualAddress { get; }
}

internal static class LegacyInverterFrameCodec
{
    private const byte FrameHeader = 0xA5;
    private const int FrameLength = 8;
    private const int OscilloscopeFrameLength = 68;
    private const byte CommunicationTestCommand = 0x30;
    private const byte ConfigureOscilloscopeChannelsCommand = 0x31;
    private const byte ConfigureOscilloscopeParametersCommand = 0x32;
    private const byte StartOscilloscopeCommand = 0x33;
    private const byte StopOscilloscopeCommand = 0x34;
    private const byte ReadParameterCommand = 0x41;
    private const byte WriteParameterCommand = 0x42;
    private const byte ReadModelVersionCommand = 0x51;
    /// <summary>
    /// ValidateResponse rejects any reply not exactly this long, so a reader can use it as the
    /// receive size.
    /// </summary>
    public const int ResponseLength = FrameLength;

    /// <summary>
    /// Read requests still carry a value field: requestValue fills bytes 4–5 and defaults to zero.
    /// For example, address 0x1234 gives A5 41 34 12 00 00 followed by two CRC bytes.
    /// </summary>
    public static byte[] CreateReadParameterFrame(ushort address, ushort requestValue = 0)
    {
        return CreateFrame(ReadParameterCommand, address, requestValue);
    }

    public static byte[] CreateWriteParameterFrame(ushort address, ushort value)
    {
        return CreateFrame(WriteParameterCommand, address, value);
    }

    public static byte[] CreateCommunicationTestFrame()
    {
        return CreateFrame(CommunicationTestCommand, 0, 0);
    }

    public static byte[] CreateConfigureOscilloscopeChannelsFrame(int channelValue)
    {
        var frame = new byte[]
        {
            FrameHeader,
            ConfigureOscilloscopeChannelsCommand,
            0,
            0,
            0,
            0,
            0,
            0
        };

        // Here the four payload bytes hold one little-endian int instead of an address and a
        // value, so 0x00000103 becomes 03 01 00 00; negative values are written as two's
        // complement.
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(2, 4), channelValue);
        var (low, high) = ProtocolCrc16.Calculate(frame.AsSpan(0, 6));
        frame[6] = low;
        frame[7] = high;

        return frame;
    }

    public static byte[] CreateConfigureOscilloscopeParametersFrame(byte baudRateCode, byte sampleIntervalCode, ushort sampleCount)
    {
        var frame = new byte[]
        {
            FrameHeader,
            ConfigureOscilloscopeParametersCommand,
            baudRateCode,
            sampleIntervalCode,
            0,
            0,
            0,
            0
        };

        // Bytes 2 and 3 carry the codes as given, and sampleCount fills bytes 4–5; for example,
        // 1000 (0x03E8) becomes E8 03.
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4, 2), sampleCount);
        var (low, high) = ProtocolCrc16.Calculate(frame.AsSpan(0, 6));
        frame[6] = low;
        frame[7] = high;

        return frame;
    }

    public static byte[] CreateStartOscilloscopeFrame()
    {
        return CreateFrame(StartOscilloscopeCommand, 0, 0);
    }

    public static byte[] CreateStopOscilloscopeFrame()
    {
        return CreateFrame(StopOscilloscopeCommand, 0, 0);
    }

    public static byte[] CreateReadModelVersionFrame()
    {
        return CreateFrame(ReadModelVersionCommand, 0, 0);
    }

    public static ushort ParseReadParameterResponse(byte[] response, ushort expectedAddress)
    {
        // Besides length, header, CRC and command, the echoed address must match, so a reply for
        // another register is rejected before its value is read.
        ValidateResponse(response, ReadParameterCommand, expectedAddress);
        return BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(4, 2));
    }

    public static void ValidateWriteParameterResponse(byte[] response, ushort expectedAddress, ushort expectedValue)
    {
        ValidateResponse(response, WriteParameterCommand, expectedAddress);

        var actual = BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(4, 2));

        // The write counts as done only when the reply echoes both the address and the exact value
        // sent.
        if (actual != expectedValue)
        {
            throw new InvalidOperationException(
                $"老变频协议写入回包值不一致，地址 0x{expectedAddress:X4}，期望 0x{expectedValue:X4}，实际 0x{actual:X4}。");
        }
    }

    public static ushort ParseModelVersionResponse(byte[] response)
    {
        // The 0 address argument is never compared, because ValidateResponse checks addresses only
        // for parameter read and write replies.
        ValidateResponse(response, ReadModelVersionCommand, 0);

        return BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(4, 2));
    }

    public static void ValidateCommunicationTestResponse(byte[] response)
    {
        ValidateResponse(response, CommunicationTestCommand, 0);
    }

    public static void ValidateConfigureOscilloscopeChannelsResponse(byte[] response)
    {
        ValidateResponse(response, ConfigureOscilloscopeChannelsCommand, 0);
    }

    public static void ValidateConfigureOscilloscopeParametersResponse(byte[] response)
    {
        ValidateResponse(response, ConfigureOscilloscopeParametersCommand, 0);
    }

    public static void ValidateStartOscilloscopeResponse(byte[] response)
    {
        ValidateResponse(response, StartOscilloscopeCommand, 0);
    }

    public static void ValidateStopOscilloscopeResponse(byte[] response)
    {
        ValidateResponse(response, StopOscilloscopeCommand, 0);
    }

    public static IReadOnlyList<ushort> ParseOscilloscopeFrame(byte[] frame)
    {
        // Checks run in the order length, header, checksum, so a short buffer reports its length
        // rather than a checksum error.
        if (frame.Length != OscilloscopeFrameLength)
        {
            throw new InvalidOperationException($"老变频示波器采样帧长度错误，期望 {OscilloscopeFrameLength} 字节，实际 {frame.Length} 字节。");
        }

        if (frame[0] != 0xAA || frame[1] != 0x55)
        {
            throw new InvalidOperationException("老变频示波器采样帧头错误，期望 0xAA 0x55。");
        }

        if (!IsValidOscilloscopeFrame(frame))
        {
            throw new InvalidOperationException("老变频示波器采样帧异或校验失败。");
        }

        var samples = new ushort[32];

        for (var index = 0; index < samples.Length; index++)
        {
            // Sample i sits at bytes 3+2i and 4+2i, so the 32 samples span bytes 3–66, byte 67 is
            // the checksum, and byte 2 is not read; for example, sample 31 is bytes 65–66.
            samples[index] = BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(3 + index * 2, 2));
        }

        return samples;
    }

    /// <summary>
    /// XORs every byte but the last and compares the result with the last byte. Unlike
    /// ParseOscilloscopeFrame, a wrong length returns false rather than throwing, and the header is
    /// not checked.
    /// </summary>
    public static bool IsValidOscilloscopeFrame(IReadOnlyList<byte> frame)
    {
        if (frame.Count != OscilloscopeFrameLength)
        {
            return false;
        }

        byte checksum = 0;

        for (var index = 0; index < frame.Count - 1; index++)
        {
            checksum ^= frame[index];
        }

        return checksum == frame[^1];
    }

    /// <summary>
    /// This method and ResolveOscilloscopeBaudRateCode are inverses over codes 1–3; any other code
    /// or rate throws InvalidOperationException.
    /// </summary>
    public static int ResolveOscilloscopeBaudRate(byte baudRateCode)
    {
        return baudRateCode switch
        {
            1 => 115200,
            2 => 57600,
            3 => 19200,
            _ => throw new InvalidOperationException($"不支持的老变频示波器波特率编码：{baudRateCode}")
        };
    }

    public static byte ResolveOscilloscopeBaudRateCode(int baudRate)
    {
        return baudRate switch
        {
            115200 => 1,
            57600 => 2,
            19200 => 3,
            _ => throw new InvalidOperationException($"不支持的老变频示波器波特率：{baudRate}")
        };
    }

    private static byte[] CreateFrame(byte command, ushort address, ushort value)
    {
        var frame = new byte[]
        {
            FrameHeader,
            command,
            0,
            0,
            0,
            0,
            0,
            0
        };

        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2, 2), address);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4, 2), value);
        // The CRC covers header, command and payload (bytes 0–5), and the low byte from
        // ProtocolCrc16.Calculate goes first, in byte 6.
        var (low, high) = ProtocolCrc16.Calculate(frame.AsSpan(0, 6));
        frame[6] = low;
        frame[7] = high;

        return frame;
    }

    private static void ValidateResponse(byte[] response, byte expectedCommand, ushort expectedAddress)
    {
        if (response.Length != ResponseLength)
        {
            throw new InvalidOperationException(
                $"老变频协议回包长度错误，期望 {ResponseLength} 字节，实际 {response.Length} 字节。");
        }

        if (response[0] != FrameHeader)
        {
            throw new InvalidOperationException(
                $"老变频协议帧头错误，期望 0x{FrameHeader:X2}，实际 0x{response[0]:X2}。");
        }

        // A local CRC failure is reported through code 0x06, the same entry the error table labels
        // as a CRC error.
        if (!ProtocolCrc16.IsValid(response))
        {
            throw CreateDeviceError(0x06);
        }

        // An error reply carries the expected command with bit 7 set and the error code in byte 4;
        // for example, a failed read returns 0xC1 with 0x02, an address error. This check must
        // come before the command match, which would otherwise report 0xC1 as a mismatch.
        if (response[1] == (0x80 | expectedCommand))
        {
            throw CreateDeviceError(response[4]);
        }

        if (response[1] != expectedCommand)
        {
            throw new InvalidOperationException(
                $"老变频协议功能码不匹配，期望 0x{expectedCommand:X2}，实际 0x{response[1]:X2}。");
        }

        // Only parameter reads and writes echo an address in bytes 2–3; for other commands those
        // bytes are ignored.
        if (expectedCommand is ReadParameterCommand or WriteParameterCommand)
        {
            var actualAddress = BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(2, 2));

            if (actualAddress != expectedAddress)
            {
                throw new InvalidOperationException(
                    $"老变频协议地址回显不一致，期望 0x{expectedAddress:X4}，实际 0x{actualAddress:X4}。");
            }
        }
    }

    private static string GetErrorMessage(byte errorCode)
    {
        // Unknown codes yield a hex message instead of throwing, so every byte maps to some text.
        return errorCode switch
        {
            0x00 => "成功",
            0x01 => "读写错误",
            0x02 => "地址错误",
            0x03 => "参数错误",
            0x04 => "保存功能码忙",
            0x05 => "只读参数禁止写入",
            0x06 => "CRC 错误",
            0x07 => "密码错误",
            0x08 => "系统锁定",
            0x80 => "示波器正在运行",
            _ => $"未知错误码 0x{errorCode:X2}"
        };
    }

    private static DeviceCommunicationException CreateDeviceError(byte errorCode)
    {
        // Device error replies and local CRC failures both come through here, so they share the
        // OSC communication label and carry the code in hex in the message.
        var message = GetErrorMessage(errorCode);
        return new DeviceCommunicationException("OSC通讯", errorCode, message, $"OSC通讯错误 0x{errorCode:X2}：{message}");
    }
}
