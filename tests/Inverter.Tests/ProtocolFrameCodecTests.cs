/*
 * Builds and parses request and reply frames of the legacy inverter protocol and of Modbus RTU,
 * and compares them with fixed hex byte strings. Parse failures come in two kinds. A bad CRC or an
 * error reply raises DeviceCommunicationException with an error code, while a reply for another
 * address or station raises InvalidOperationException. WithCrc appends a valid CRC, so a
 * hand-built frame can fail only on its content.
 */
using Inverter.Core.Connections;
using Inverter.Protocol.Connections;

namespace Inverter.Tests;

/// <summary>
/// The frames both serial protocols exchange, checked against CRCs computed outside the code.
/// </summary>
public sealed class ProtocolFrameCodecTests
{
    [Fact]
    public void LegacyReadFrame_HasHeaderCommandAddressLowByteFirstAndCrc()
    {
        Assert.Equal(
            Convert.FromHexString("A5410D010800704D"),
            LegacyInverterFrameCodec.CreateReadParameterFrame(0x010D, 8));
    }

    [Fact]
    public void LegacyReadReply_GivesTheValue_AndRejectsBadCrcDeviceErrorAndWrongAddress()
    {
        var reply = Convert.FromHexString("A5410D010800704D");
        // The request bytes are reused as a reply, and parsing them for address 0x010D gives 8,
        // the second argument passed to CreateReadParameterFrame above.
        Assert.Equal(8, LegacyInverterFrameCodec.ParseReadParameterResponse(reply, 0x010D));

        var corrupted = (byte[])reply.Clone();
        // Flipping one bit at index 4 breaks the CRC, which the codec reports with error code
        // 0x06.
        corrupted[4] ^= 0x01;
        Assert.Equal(0x06, Assert.Throws<DeviceCommunicationException>(
            () => LegacyInverterFrameCodec.ParseReadParameterResponse(corrupted, 0x010D)).ErrorCode);

        // The frame has a valid CRC, so the 0x05 error code comes from its content, not from the
        // check.
        var deviceError = WithCrc(0xA5, 0xC1, 0x0D, 0x01, 0x05, 0x00);
        Assert.Equal(0x05, Assert.Throws<DeviceCommunicationException>(
            () => LegacyInverterFrameCodec.ParseReadParameterResponse(deviceError, 0x010D)).ErrorCode);

        // The CRC is intact here; only the expected address 0x030D differs from the echoed 0x010D.
        var wrongAddress = Assert.Throws<InvalidOperationException>(
            () => LegacyInverterFrameCodec.ParseReadParameterResponse(reply, 0x030D));
        Assert.Contains("地址回显", wrongAddress.Message);
    }

    [Fact]
    public void ModbusReadFrame_IsStationFunctionBigEndianFieldsAndCrcLowByteFirst()
    {
        Assert.Equal(
            Convert.FromHexString("010300030001740A"),
            ModbusRtuFrameCodec.CreateReadHoldingRegistersFrame(1, 0x0003, 1));
    }

    [Fact]
    public void ModbusReadReply_GivesTheRegisters_AndRejectsExceptionAndOtherStation()
    {
        var reply = Convert.FromHexString("0103021234B533");
        Assert.Equal([0x1234], ModbusRtuFrameCodec.ParseReadHoldingRegistersResponse(reply, 1, 1));

        // This is a Modbus exception reply, and its exception code 0x02 comes out as the
        // ErrorCode.
        Assert.Equal(0x02, Assert.Throws<DeviceCommunicationException>(
            () => ModbusRtuFrameCodec.ParseReadHoldingRegistersResponse(Convert.FromHexString("018302C0F1"), 1, 1)).ErrorCode);
        // The reply comes from station 1, so a parse that expects station 2 is refused.
        Assert.Throws<InvalidOperationException>(
            () => ModbusRtuFrameCodec.ParseReadHoldingRegistersResponse(reply, 2, 1));
    }

    private static byte[] WithCrc(params byte[] body)
    {
        var (low, high) = ProtocolCrc16.Calculate(body);
        // The CRC bytes are appended low byte first, in the order Calculate returns them.
        return [.. body, low, high];
    }
}
