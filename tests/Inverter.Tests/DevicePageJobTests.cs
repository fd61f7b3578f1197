using DriveSimulator;
using Inverter.Core.Connections;
using Inverter.Core.Diagnostics;
using Inverter.Project.Host;
using Inverter.UI.ViewModel.AddDevice;
using Inverter.UI.ViewModel.DeleteDevice;
using Inverter.UI.ViewModel.RenameDevice;

namespace Inverter.Tests;

/// <summary>
/// The jobs of the device dialogs and of the pages around them, through the view models and
/// services the UI creates, with sessions of the host.
/// </summary>
public sealed class DevicePageJobTests
{
    [Fact(Timeout = 30_000)]
    public async Task CommunicationLog_HoldsTheFramesOfAScope_AsTheLogWindowReadsThem()
    {
        using var pty = new SimulatedDriveOnPty(DeviceProtocolKind.LegacyInverter, new DriveIdentity(10320, 8, 7, 3750));
        var host = InverterApplicationHost.CreateDefault();
        var catalog = host.CatalogFactory.CreateDefaultCatalog();
        var session = host.Sessions.CreateSession("Drive", ConnectionProfile.CreateLegacyInverterSerial("Drive", pty.HostPort), catalog);
        await session.ConnectAsync();
        catalog.TryGetDefinition("P0-07", out var definition);

        using (CommunicationLogService.BeginScope("日志窗口"))
        {
            await session.RefreshAsync([definition]);
        }

        await session.DisconnectAsync();
        // The window shows the lines of LogFilePath: time | level | endpoint | protocol | scope | frame.
        var lines = File.ReadLines(CommunicationLogService.LogFilePath)
            .Where(line => line.Contains($"| {pty.HostPort} |") && line.Contains("| 日志窗口 / "))
            .ToArray();
        Assert.Contains(lines, line => line.Contains("| 请求帧： |"));
        Assert.Contains(lines, line => line.Contains("| 应答帧： |"));
    }

    [Fact]
    public void AddDevice_FromAnOfflinePlan_CreatesItsSessionAndProjectFolder_AsTheLeftMenuDoes()
    {
        var (host, root, folder) = CreateProject();
        try
        {
            var dialog = new AddDeviceDialogViewModel(host);
            dialog.DeviceName = "Pump";
            dialog.AddCurrentDeviceCommand.Execute(null);
            // A second device of the same name is refused.
            dialog.DeviceName = "Pump";
            dialog.AddCurrentDeviceCommand.Execute(null);
            var plan = Assert.Single(dialog.GetConfirmedPlans());

            // What the left menu does with each confirmed plan.
            var session = host.Sessions.CreateOfflineSession(plan.DisplayName, plan.Profile, host.CatalogFactory.CreateCatalog(plan.CatalogDescriptor));
            Assert.True(host.Projects.TryAutoSave(out _, out var error), error);

            Assert.Equal("VH5-40P7/3750", session.Catalog.CatalogId);
            Assert.True(File.Exists(Path.Combine(folder, "Pump", "Pump.ini")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void DeleteDevice_RemovesTheCheckedSessionAndItsProjectFolder_AsTheLeftMenuDoes()
    {
        var (host, root, folder) = CreateProject();
        try
        {
            host.Sessions.CreateOfflineSession("Pump", host.CatalogFactory.CreateDefaultCatalog());
            host.Sessions.CreateOfflineSession("Fan", host.CatalogFactory.CreateDefaultCatalog());
            host.Projects.SaveProject();
            var dialog = new DeleteDeviceDialogViewModel(host);
            var accepted = false;
            dialog.CloseRequested += (_, result) => accepted = result;

            dialog.ConfirmCommand.Execute(null);
            Assert.False(accepted);
            dialog.DeviceItems.Single(item => item.DeviceName == "Pump").IsChecked = true;
            dialog.ConfirmCommand.Execute(null);
            Assert.True(accepted);
            // What the left menu does with the checked sessions.
            foreach (var sessionId in dialog.GetSelectedSessionIds())
            {
                Assert.True(host.Sessions.RemoveSession(sessionId));
            }

            Assert.True(host.Projects.TryAutoSave(out _, out var error), error);

            Assert.Equal(["Fan"], host.Sessions.Sessions.Select(session => session.DisplayName));
            Assert.False(Directory.Exists(Path.Combine(folder, "Pump")));
            Assert.True(Directory.Exists(Path.Combine(folder, "Fan")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void RenameDevice_RenamesTheSessionAndItsProjectFolder_AsTheLeftMenuDoes()
    {
        var (host, root, folder) = CreateProject();
        var session = host.Sessions.CreateOfflineSession("Old", host.CatalogFactory.CreateDefaultCatalog());
        host.Projects.SaveProject();
        try
        {
            var dialog = new RenameDeviceDialogViewModel(session.DisplayName, ["Old", "Other"]);
            var accepted = false;
            dialog.CloseRequested += (_, result) => accepted = result;

            dialog.NewDisplayName = "Other";
            dialog.ConfirmCommand.Execute(null);
            Assert.False(accepted);
            dialog.NewDisplayName = "New";
            dialog.ConfirmCommand.Execute(null);
            Assert.True(accepted);
            // What the left menu does with the accepted name.
            session.UpdateDisplayName(dialog.NewDisplayName);
            Assert.True(host.Projects.TryAutoSave(out _, out var error), error);

            Assert.True(Directory.Exists(Path.Combine(folder, "New")));
            Assert.False(Directory.Exists(Path.Combine(folder, "Old")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// A new project of the host in a temporary folder of its own.
    /// </summary>
    private static (InverterApplicationHost Host, string Root, string Folder) CreateProject()
    {
        var host = InverterApplicationHost.CreateDefault();
        var root = Path.Combine(Path.GetTempPath(), "devices-" + Guid.NewGuid().ToString("N"));
        var folder = Path.Combine(root, "P");
        host.Projects.NewProject("P", Path.Combine(folder, "P.ivp"));
        return (host, root, folder);
    }
}
