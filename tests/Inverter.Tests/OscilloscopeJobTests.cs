using DriveSimulator;
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Services.Oscilloscope;

namespace Inverter.Tests;

/// <summary>
/// The sample sources as the oscilloscope page starts them (the legacy real-time frames, Modbus RTU
/// parameter polling), each against the drive stand-in, and the servo channel list the
/// curve-acquisition page offers.
/// </summary>
public sealed class OscilloscopeJobTests
{
    private static readonly DriveIdentity ShippedModel = new(10320, 8, 7, 3750);

    [Fact(Timeout = 30_000)]
    public async Task LegacySource_YieldsTheChannelRegisters_AndStops()
    {
        await using var drive = await DriveOnPty.ConnectAsync(DeviceProtocolKind.LegacyInverter);
        // Baud-rate code 1 (115200) is what the page forces for the legacy protocol.
        var configuration = drive.CreatePageConfiguration(baudRateCode: 1, sampleIntervalMilliseconds: 2);
        var source = new MultiDeviceOscilloscopeSampleSource([drive.Session], configuration);

        await source.StartAsync(configuration, drive.Timeout);
        var batch = await source.ReadAsync(drive.Timeout);
        await source.StopAsync(drive.Timeout);

        drive.AssertCarriesTheWrittenValues(batch);
        // Once stopped, the line carries parameter replies again.
        await drive.Session.RefreshAsync([drive.Definition("U0-04")], drive.Timeout);
        Assert.True(drive.Session.Runtime.TryGetActualValue("U0-04", out var value));
        Assert.Equal(380, value);
    }

    [Fact(Timeout = 30_000)]
    public async Task ModbusPollingSource_YieldsTheChannelRegisters_AndStops()
    {
        await using var drive = await DriveOnPty.ConnectAsync(DeviceProtocolKind.ModbusRtu);
        // The page keeps a Modbus drive's own baud rate (19200, code 3) and polls every 200 ms.
        var configuration = drive.CreatePageConfiguration(baudRateCode: 3, sampleIntervalMilliseconds: 200);
        var source = new MultiDeviceParameterPollingOscilloscopeSampleSource([drive.Session], configuration);

        await source.StartAsync(configuration, drive.Timeout);
        var batch = await source.ReadAsync(drive.Timeout);
        await source.StopAsync(drive.Timeout);

        drive.AssertCarriesTheWrittenValues(batch);
    }

    [Fact]
    public void ServoCatalog_ReadsTheShippedChannelList_ForAServoOnly()
    {
        var host = InverterApplicationHost.CreateDefault();
        var catalog = host.CatalogFactory.CreateDefaultCatalog();
        var servo = host.Sessions.CreateOfflineSession(
            "Servo",
            ConnectionProfile.CreateModbusRtuSerial("Servo", "servo-port"),
            catalog,
            new DeviceIdentity("DS5", "DS5-20", "100", "DS5-20/100"));
        var inverter = host.Sessions.CreateOfflineSession("Inverter", ConnectionProfile.CreateModbusRtuSerial("Inverter", "inverter-port"), catalog);

        var channels = ServoCurveOscilloscopeCatalog.GetChannels(servo);

        Assert.True(ServoCurveOscilloscopeCatalog.IsServoCurveSession(servo));
        Assert.Equal(
            [("Speed Feedback", (ushort)1, "RPM"), ("Torque Current", (ushort)2, "A"), ("Bus Voltage", (ushort)3, "V"), ("Position Feedback", (ushort)4100, "")],
            channels.Select(channel => (channel.DisplayName, channel.ChannelCode, channel.Unit)));
        Assert.False(ServoCurveOscilloscopeCatalog.IsServoCurveSession(inverter));
        Assert.Same(RealOscilloscopeChannelCatalog.Channels, ServoCurveOscilloscopeCatalog.GetChannels(inverter));
    }

    /// <summary>
    /// A drive stand-in that a session of the host has connected, holding known values in the
    /// registers of three oscilloscope channels: bus voltage, output voltage and input X3.
    /// </summary>
    private sealed class DriveOnPty : IAsyncDisposable
    {
        private static readonly string[] ChannelNames = ["母线电压V", "输出电压V", "X3"];
        private readonly SimulatedDriveOnPty _pty;
        private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(20));
        private readonly IParameterCatalog _catalog;

        private DriveOnPty(SimulatedDriveOnPty pty, IDeviceSession session, IParameterCatalog catalog)
        {
            _pty = pty;
            Session = session;
            _catalog = catalog;
        }

        public IDeviceSession Session { get; }

        public CancellationToken Timeout => _timeout.Token;

        public static async Task<DriveOnPty> ConnectAsync(DeviceProtocolKind protocol)
        {
            var pty = new SimulatedDriveOnPty(protocol, ShippedModel);
            var host = InverterApplicationHost.CreateDefault();
            var catalog = host.CatalogFactory.CreateDefaultCatalog();
            var profile = protocol == DeviceProtocolKind.ModbusRtu
                ? ConnectionProfile.CreateModbusRtuSerial("Drive", pty.HostPort)
                : ConnectionProfile.CreateLegacyInverterSerial("Drive", pty.HostPort);
            var drive = new DriveOnPty(pty, host.Sessions.CreateSession("Drive", profile, catalog), catalog);
            await drive.Session.ConnectAsync(drive.Timeout);
            Assert.True(drive.Session.IsOnline, drive.Session.LastConnectionMessage);
            // The drive sets its monitor values itself, so they are written on the connection past
            // the session's read-only check.
            await using var lease = await ((IExclusiveDeviceSessionAccess)drive.Session).AcquireCurrentConnectionAsync(drive.Timeout);
            await lease.Connection.WriteAsync(
                [new(drive.Definition("U0-02"), 5400), new(drive.Definition("U0-04"), 380), new(drive.Definition("U0-07"), 0b0100)],
                drive.Timeout);
            return drive;
        }

        public ParameterDefinition Definition(string key)
        {
            Assert.True(_catalog.TryGetDefinition(key, out var definition));
            return definition!;
        }

        /// <summary>
        /// The configuration the page builds from its channel rows, rows made from the add
        /// dialog's catalog entries.
        /// </summary>
        public OscilloscopeSampleConfiguration CreatePageConfiguration(byte baudRateCode, double sampleIntervalMilliseconds)
        {
            var channels = ChannelNames
                .Select(name => RealOscilloscopeChannelCatalog.Channels.Single(channel => channel.DisplayName == name))
                .Select(channel => new OscilloscopeChannelDefinition(
                    channel.Key,
                    channel.DisplayName,
                    channel.ChannelCode,
                    channel.Unit,
                    channel.YMinimum,
                    channel.YMaximum,
                    channel.UnitCoefficient,
                    channel.BitStart,
                    channel.BitLength,
                    Session.SessionId,
                    Session.DisplayName,
                    channel.ParameterKey,
                    channel.ParameterAddress))
                .ToList();
            return new OscilloscopeSampleConfiguration(
                Session.SessionId,
                Session.DisplayName,
                Session.Profile.Protocol,
                baudRateCode,
                1,
                sampleIntervalMilliseconds,
                100,
                channels);
        }

        /// <summary>
        /// Each channel arrives under the key of its page row (session id and catalog key), in
        /// its unit: 5400 × 0.1 V, 380 V, and bit 2 of the input word.
        /// </summary>
        public void AssertCarriesTheWrittenValues(OscilloscopeSampleBatch? batch)
        {
            Assert.NotNull(batch);
            var expected = new[] { 540d, 380d, 1d };
            var keys = ChannelNames
                .Select(name => $"{Session.SessionId}:{RealOscilloscopeChannelCatalog.Channels.Single(channel => channel.DisplayName == name).Key}")
                .ToList();
            Assert.Equal(keys, batch.Channels.Select(channel => channel.ChannelKey));
            for (var index = 0; index < expected.Length; index++)
            {
                Assert.NotEmpty(batch.Channels[index].Values);
                Assert.All(batch.Channels[index].Values, value => Assert.Equal(expected[index], value, 6));
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Session.DisconnectAsync(CancellationToken.None);
            _pty.Dispose();
            _timeout.Dispose();
        }
    }
}
