/*
 * Runs the host's serial jobs against a simulated drive, each test on its own socat
 * pseudo-terminal pair. The tests cover discovery over both protocols, and a group read, write and
 * read-back through the session. They also cover a Modbus group read across the 125-register
 * limit, the refusal of a drive whose identity does not match the catalog, and legacy oscilloscope
 * streaming. Some steps take an exclusive lease on the session's connection to write or read below
 * the session. CreateSession builds a session with the shipped catalog and the profile for the
 * chosen protocol.
 */
using DriveSimulator;
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.Protocol.Connections;

namespace Inverter.Tests;

/// <summary>
/// The serial jobs through the host the UI creates, each against the drive stand-in on a socat
/// pair of its own.
/// </summary>
public sealed class SimulatedDriveJobTests
{
    // The shipped model VH5-40P7 with firmware 3750 (README.md); a Modbus drive is not asked for
    // its product code.
    private static readonly DriveIdentity ShippedModel = new(10320, 8, 7, 3750);

    [Theory(Timeout = 30_000)]
    [InlineData(DeviceProtocolKind.LegacyInverter)]
    [InlineData(DeviceProtocolKind.ModbusRtu)]
    public async Task Discovery_FindsAndIdentifiesTheDrive(DeviceProtocolKind protocol)
    {
        using var pty = new SimulatedDriveOnPty(protocol, ShippedModel);
        // The token cancels after 20 seconds, inside the 30-second test timeout, so a stuck serial
        // call ends as a cancellation inside the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var host = InverterApplicationHost.CreateDefault();

        // Discovery probes only the pair's host end, so exactly one device must come back.
        var found = await host.DeviceDiscovery.DiscoverAsync(
            new DeviceDiscoveryRequest(protocol, [pty.HostPort], []),
            timeout.Token);

        var device = Assert.Single(found);
        Assert.Equal(pty.HostPort, device.Profile.Endpoint);
        Assert.Equal(protocol, device.Profile.Protocol);
        // Both protocols must identify the shipped model's catalog id.
        Assert.Equal("VH5-40P7/3750", device.DeviceIdentity.CatalogId);
    }

    [Theory(Timeout = 30_000)]
    [InlineData(DeviceProtocolKind.LegacyInverter)]
    [InlineData(DeviceProtocolKind.ModbusRtu)]
    public async Task Session_ReadsAGroup_WritesAValue_AndReadsItBack(DeviceProtocolKind protocol)
    {
        using var pty = new SimulatedDriveOnPty(protocol, ShippedModel);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var (session, catalog) = CreateSession(protocol, pty.HostPort);

        await session.ConnectAsync(timeout.Token);
        Assert.True(session.IsOnline, session.LastConnectionMessage);
        // P0-07 defaults to 100; the drive holds 0 until it is written.
        await session.RefreshGroupAsync("P0", timeout.Token);
        Assert.True(session.Runtime.TryGetActualValue("P0-07", out var before));
        Assert.Equal(0, before);

        catalog.TryGetDefinition("P0-07", out var range);
        // range is the catalog's P0-07 definition; the write goes through the session, and its
        // single result must report success.
        var result = Assert.Single(await session.WriteParametersAsync([new ParameterWriteRequest(range, 120)], cancellationToken: timeout.Token));
        Assert.True(result.Success, result.ErrorMessage);
        await session.RefreshGroupAsync("P0", timeout.Token);

        // Reading the drive's register at P0-07's address shows that the value reached the drive,
        // not only the session's runtime.
        Assert.Equal(120, pty.Drive[range.Address]);
        Assert.True(session.Runtime.TryGetActualValue("P0-07", out var after));
        Assert.Equal(120, after);
        await session.DisconnectAsync(timeout.Token);
    }

    [Fact(Timeout = 30_000)]
    public async Task ModbusGroupRead_KeepsATwoWordValueWhole_WhereOneRequestWouldCutIt()
    {
        using var pty = new SimulatedDriveOnPty(DeviceProtocolKind.ModbusRtu, ShippedModel);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var (session, _) = CreateSession(DeviceProtocolKind.ModbusRtu, pty.HostPort);
        await session.ConnectAsync(timeout.Token);
        Assert.True(session.IsOnline, session.LastConnectionMessage);
        // 125 registers from 0x0900 end at 0x097D, inside the two words from 0x097C.
        ParameterDefinition first = new("P9-00", "P9-00", "P9", 0x0900), wide = new("P9-7C", "P9-7C", "P9", 0x097C, WordLength: 2);
        // The lease gives exclusive use of the session's current connection until it is disposed
        // at the end of the test.
        await using var lease = await ((IExclusiveDeviceSessionAccess)session).AcquireCurrentConnectionAsync(timeout.Token);
        // These writes go straight to the connection and do not pass through the session.
        await lease.Connection.WriteAsync([new(first, 7), new(wide, 0x12345)], timeout.Token);

        // A single read of 125 registers from 0x0900 covers 0x0900 through 0x097C and would cut
        // the two-word value off from its word at 0x097D. 0x12345 needs more than 16 bits, so it
        // can come back whole only if the group read keeps both words together.
        var values = await ((IParameterGroupOptimizedConnection)lease.Connection).ReadParameterGroupAsync([first, wide], timeout.Token);

        // Keys and values come back in the order they were requested.
        Assert.Equal([("P9-00", 7L), ("P9-7C", 0x12345L)], values.Select(value => (value.Key, value.Value)));
    }

    [Fact(Timeout = 30_000)]
    public async Task Session_RefusesADriveThatIsNotTheCatalogsModel()
    {
        // The with-expression changes only the model code, so firmware 3750 still matches but the
        // model does not.
        using var pty = new SimulatedDriveOnPty(DeviceProtocolKind.LegacyInverter, ShippedModel with { ModelCode = 9 });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var (session, _) = CreateSession(DeviceProtocolKind.LegacyInverter, pty.HostPort);

        // ConnectAsync does not throw on the mismatch; the refusal shows in IsOnline and in the
        // connection message.
        await session.ConnectAsync(timeout.Token);

        Assert.False(session.IsOnline);
        Assert.Equal(
            "当前设备识别为 未知机型-0009 / 3750，与工程配置 VH5-40P7 / 3750 不匹配，已拒绝连接。",
            session.LastConnectionMessage);
        // The session keeps the identity of its catalog, not the one the drive reported.
        Assert.Equal("VH5-40P7/3750", session.DeviceIdentity.CatalogId);
    }

    [Fact(Timeout = 30_000)]
    public async Task LegacyOscilloscope_StreamsTheWrittenChannelRegisters_UntilStopped()
    {
        using var pty = new SimulatedDriveOnPty(DeviceProtocolKind.LegacyInverter, ShippedModel);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var (session, catalog) = CreateSession(DeviceProtocolKind.LegacyInverter, pty.HostPort);
        await session.ConnectAsync(timeout.Token);
        Assert.True(session.IsOnline, session.LastConnectionMessage);
        // Channel 3 samples U0-02 and channel 5 samples U0-04; the drive sets these itself, so they
        // are written on the connection past the session's read-only check.
        catalog.TryGetDefinition("U0-02", out var busVoltage);
        catalog.TryGetDefinition("U0-04", out var outputVoltage);

        LegacyOscilloscopeFrame frame;
        await using (var lease = await ((IExclusiveDeviceSessionAccess)session).AcquireCurrentConnectionAsync(timeout.Token))
        {
            // Writing on the connection gives both sampled values known numbers that the frame
            // must carry.
            await lease.Connection.WriteAsync([new(busVoltage, 5400), new(outputVoltage, 380)], timeout.Token);
            var transport = (ILegacyOscilloscopeTransport)lease.Connection;
            // Baud-rate code 1 moves both ends to 115200 for the capture.
            await transport.StartOscilloscopeAsync(new LegacyOscilloscopeConfiguration(1, 1, 1000, 0x0503), timeout.Token);
            // One frame is read while the drive streams, and the stop must follow before the
            // session can use the line again.
            frame = await transport.ReadOscilloscopeFrameAsync(timeout.Token);
            await transport.StopOscilloscopeAsync(timeout.Token);
        }

        // The frame holds 16 samples of each channel, interleaved as 5400 then 380, which makes 32
        // raw values in all.
        Assert.Equal(Enumerable.Repeat<ushort[]>([5400, 380], 16).SelectMany(pair => pair), frame.RawValues);
        // Once stopped, the line carries parameter replies again.
        await session.RefreshAsync([busVoltage], timeout.Token);
        Assert.True(session.Runtime.TryGetActualValue("U0-02", out var value));
        // Reading U0-02 back as 5400 through the session shows that normal reads work on the same
        // connection after the stop.
        Assert.Equal(5400, value);
        await session.DisconnectAsync(timeout.Token);
    }

    private static (IDeviceSession Session, IParameterCatalog Catalog) CreateSession(DeviceProtocolKind protocol, string port)
    {
        var host = InverterApplicationHost.CreateDefault();
        var catalog = host.CatalogFactory.CreateDefaultCatalog();
        // ModbusRtu gets the Modbus RTU profile, and any other protocol gets the legacy inverter
        // profile.
        var profile = protocol == DeviceProtocolKind.ModbusRtu
            ? ConnectionProfile.CreateModbusRtuSerial("Drive", port)
            : ConnectionProfile.CreateLegacyInverterSerial("Drive", port);
        // Each call builds its own host, so sessions from different tests never share a host.
        return (host.Sessions.CreateSession("Drive", profile, catalog), catalog);
    }
}
