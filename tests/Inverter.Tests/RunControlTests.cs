/*
 * Checks RunControlCoordinatorService's run commands, first on an offline session and then against
 * a simulated legacy-protocol drive on a socat pseudo-terminal pair. The connected test injects
 * the wait for low-priority monitoring to go idle, so one command fails on that wait. It reads
 * register 0x1100 of the simulated drive after each later command.
 */
using DriveSimulator;
using Inverter.Core.Connections;
using Inverter.Project.Host;
using Inverter.UI.Services.RunControl;

namespace Inverter.Tests;

/// <summary>
/// Run control as the top bar and the control panel call it.
/// </summary>
public sealed class RunControlTests
{
    [Fact]
    public async Task ForwardRun_OnAnOfflineDevice_IsRefusedWithItsMessage()
    {
        var host = InverterApplicationHost.CreateDefault();
        var session = host.Sessions.CreateOfflineSession("Drive", host.CatalogFactory.CreateDefaultCatalog());
        using var runControl = new RunControlCoordinatorService();

        var result = await runControl.ForwardRunAsync(session);

        Assert.False(result.Success);
        // The refusal comes back as a result carrying its message, not as an exception.
        Assert.Equal("Drive 当前未在线，不能下发运行控制命令。", result.Message);
    }

    [Fact(Timeout = 30_000)]
    public async Task RunAndStop_WriteTheCommandWordOfTheDrive()
    {
        using var pty = new SimulatedDriveOnPty(DeviceProtocolKind.LegacyInverter, new DriveIdentity(10320, 8, 7, 3750));
        var host = InverterApplicationHost.CreateDefault();
        var session = host.Sessions.CreateSession(
            "Drive",
            ConnectionProfile.CreateLegacyInverterSerial("Drive", pty.HostPort),
            host.CatalogFactory.CreateDefaultCatalog());
        await session.ConnectAsync();
        Assert.True(session.IsOnline, session.LastConnectionMessage);
        // A monitor that does not go idle fails that one command, and the queue goes on with the next.
        var idleWaits = 0;
        using var runControl = new RunControlCoordinatorService(
            waitLowPriorityMonitoringIdleAsync: _ => ++idleWaits == 1 ? Task.FromException(new TimeoutException("busy")) : Task.CompletedTask);
        // WaitAsync limits this command to 10 seconds, so a hang fails here rather than at the
        // test timeout.
        Assert.False((await runControl.ForwardRunAsync(session).WaitAsync(TimeSpan.FromSeconds(10))).Success);

        var run = await runControl.ReverseRunAsync(session);
        Assert.True(run.Success, run.Message);
        // The reverse run leaves 2 in the drive's register 0x1100, and the deceleration stop below
        // leaves 5 there.
        Assert.Equal(2, pty.Drive[0x1100]);

        var stop = await runControl.DecelerationStopAsync(session);
        Assert.True(stop.Success, stop.Message);
        Assert.Equal(5, pty.Drive[0x1100]);
        await session.DisconnectAsync();
    }
}
