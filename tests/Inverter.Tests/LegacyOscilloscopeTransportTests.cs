using DriveSimulator;
using Inverter.Core.Connections;
using Inverter.Core.Parameters;
using Inverter.Protocol.Connections;

namespace Inverter.Tests;

public sealed class LegacyOscilloscopeTransportTests
{
    [Fact(Timeout = 30_000)]
    public async Task Oscilloscope_StreamsTheWrittenChannelRegistersUntilStopped()
    {
        using var pty = new SimulatedDriveOnPty(DeviceProtocolKind.LegacyInverter, new DriveIdentity(1, 2, 3, 4));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var connection = new LegacyInverterSerialConnection(ConnectionProfile.CreateLegacyInverterSerial("sim", pty.HostPort));
        await connection.ConnectAsync(timeout.Token);
        // Channel 3 samples U0-02 and channel 5 samples U0-04.
        var busVoltage = new ParameterDefinition("U0-02", "U0-02", "U0", 0x7002);
        var outputVoltage = new ParameterDefinition("U0-04", "U0-04", "U0", 0x7004);
        await connection.WriteAsync([new(busVoltage, 5400), new(outputVoltage, 380)], timeout.Token);

        // Baud-rate code 1 moves both ends to 115200 for the capture.
        await connection.StartOscilloscopeAsync(new LegacyOscilloscopeConfiguration(1, 1, 1000, 0x0503), timeout.Token);
        var frame = await connection.ReadOscilloscopeFrameAsync(timeout.Token);
        await connection.StopOscilloscopeAsync(timeout.Token);

        Assert.Equal(Enumerable.Repeat<ushort[]>([5400, 380], 16).SelectMany(pair => pair), frame.RawValues);
        // Once stopped, the line carries parameter replies again.
        var value = Assert.Single(await connection.ReadAsync([busVoltage], timeout.Token));
        Assert.True(value.IsSuccess, value.ErrorMessage);
        Assert.Equal(5400, value.Value);
        await connection.DisconnectAsync(timeout.Token);
    }
}
