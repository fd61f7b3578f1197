using System.Collections.Concurrent;
using DriveSimulator;
using Inverter.Core.Connections;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Services.Faults;
using Inverter.UI.Services.Monitoring;

namespace Inverter.Tests;

/// <summary>
/// The background monitors as MainWindowViewModel wires them, watching a drive stand-in that the
/// host's session manager has connected over a socat pair.
/// </summary>
public sealed class BackgroundMonitoringTests
{
    [Fact(Timeout = 60_000)]
    public async Task AlarmMonitor_ReportsAFaultCodeOfAnOnlineDrive_AndItsClearing()
    {
        await using var drive = await MonitoredDrive.ConnectAsync();
        var changes = new ConcurrentQueue<AlarmMonitorSnapshot>();
        drive.Alarm.SnapshotChanged += (_, e) => changes.Enqueue(e.Snapshot);

        await drive.WriteAsync("U0-33", 5);
        var raised = await drive.WaitForSnapshotAsync(snapshot => snapshot.HasAlarm);

        Assert.Equal(5, raised.FaultCode);
        Assert.Equal("U0-33", raised.FunctionCode);
        Assert.NotNull(raised.AlarmRaisedAt);
        Assert.Equal("Err05", AlarmMonitorBackgroundService.ResolveAlarmCode(raised.FaultCode));
        Assert.Equal("Deceleration Overvoltage", raised.FaultText);
        Assert.Contains(raised, changes);

        await drive.WriteAsync("U0-33", 0);
        var cleared = await drive.WaitForSnapshotAsync(snapshot => !snapshot.HasAlarm);
        Assert.True(cleared.IsOnline);
        Assert.Contains(cleared, changes);
    }

    [Fact(Timeout = 60_000)]
    public async Task StatusMonitor_UpdatesTheAttachedSessionsStatusValues()
    {
        await using var drive = await MonitoredDrive.ConnectAsync();
        await drive.WriteAsync("U0-02", 5400);

        drive.Status.AttachSession(drive.Session);

        await WaitUntilAsync(() => drive.Session.Runtime.TryGetActualValue("U0-02", out var value) && value == 5400);
    }

    [Fact(Timeout = 60_000)]
    public async Task OnlineStateMonitor_MarksADriveThatStopsAnsweringOffline()
    {
        await using var drive = await MonitoredDrive.ConnectAsync();

        drive.Pty.Drive.Dispose();

        await WaitUntilAsync(() => !drive.Session.IsOnline);
        await drive.WaitForSnapshotAsync(snapshot => !snapshot.IsOnline);
    }

    [Fact(Timeout = 60_000)]
    public async Task PauseAsync_StopsPolling_UntilTheLastPauseIsDisposed()
    {
        await using var drive = await MonitoredDrive.ConnectAsync();
        await drive.WaitForSnapshotAsync(snapshot => snapshot.IsOnline);
        var first = await drive.Pauses.PauseAsync();
        var second = await drive.Pauses.PauseAsync();

        await drive.WriteAsync("U0-33", 7);
        await Task.Delay(TimeSpan.FromSeconds(2));
        Assert.False(drive.Snapshot.HasAlarm);

        // Disposing one handle twice still leaves the other pause in force.
        first.Dispose();
        first.Dispose();
        await Task.Delay(TimeSpan.FromSeconds(2));
        Assert.False(drive.Snapshot.HasAlarm);

        second.Dispose();
        await drive.WaitForSnapshotAsync(snapshot => snapshot.FaultCode == 7);
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        while (!condition())
        {
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// A drive stand-in with identity codes of the shipped catalog, a session of the host connected
    /// to it, and the monitors wired to the host as MainWindowViewModel wires them. The recorder
    /// keeps no fault before its first history sync, which needs the main window (WPF), so what
    /// reaches it is not observed here.
    /// </summary>
    private sealed class MonitoredDrive : IAsyncDisposable
    {
        private readonly FaultHistoryRecorderService _recorder = new();

        private MonitoredDrive(SimulatedDriveOnPty pty, InverterApplicationHost host, IDeviceSession session)
        {
            Pty = pty;
            Session = session;
            Online = new OnlineStateBackgroundService();
            Status = new StatusMonitorBackgroundService(Online);
            Alarm = new AlarmMonitorBackgroundService { FaultHistoryRecorder = _recorder };
            Pauses = new MonitoringPauseCoordinatorService(Status, Online, Alarm);
            Online.AttachSessionManager(host.Sessions);
            Alarm.AttachSessionManager(host.Sessions);
            _recorder.AttachSessionManager(host.Sessions);
        }

        public SimulatedDriveOnPty Pty { get; }

        public IDeviceSession Session { get; }

        public OnlineStateBackgroundService Online { get; }

        public StatusMonitorBackgroundService Status { get; }

        public AlarmMonitorBackgroundService Alarm { get; }

        public MonitoringPauseCoordinatorService Pauses { get; }

        public AlarmMonitorSnapshot Snapshot => Alarm.GetSnapshot(Session.SessionId);

        public static async Task<MonitoredDrive> ConnectAsync()
        {
            // A Modbus drive reports product code 0, which model code 8 maps to the shipped model.
            var pty = new SimulatedDriveOnPty(DeviceProtocolKind.ModbusRtu, new DriveIdentity(0, 8, 7, 3750));
            var host = InverterApplicationHost.CreateDefault();
            var session = host.Sessions.CreateSession(
                "Drive",
                ConnectionProfile.CreateModbusRtuSerial("Drive", pty.HostPort),
                host.CatalogFactory.CreateDefaultCatalog());
            await session.ConnectAsync();
            Assert.True(session.IsOnline, session.LastConnectionMessage);
            return new MonitoredDrive(pty, host, session);
        }

        /// <summary>
        /// Writes a register of the drive through the session's channel, as a drive raising or
        /// clearing a fault would change it.
        /// </summary>
        public Task WriteAsync(string key, long value)
        {
            Session.Catalog.TryGetDefinition(key, out var definition);
            return ((IExclusiveDeviceSessionAccess)Session).RunCurrentConnectionAsync(
                (connection, token) => connection.WriteAsync([new ParameterWriteRequest(definition, value)], token));
        }

        public async Task<AlarmMonitorSnapshot> WaitForSnapshotAsync(Func<AlarmMonitorSnapshot, bool> condition)
        {
            await WaitUntilAsync(() => condition(Snapshot));
            return Snapshot;
        }

        public async ValueTask DisposeAsync()
        {
            Status.Stop();
            Alarm.Dispose();
            Online.Dispose();
            _recorder.Dispose();
            await Session.DisconnectAsync();
            Pty.Dispose();
        }
    }
}
