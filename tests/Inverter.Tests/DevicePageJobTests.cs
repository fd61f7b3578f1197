using DriveSimulator;
using Inverter.Core.Connections;
using Inverter.Core.Diagnostics;
using Inverter.Project.Host;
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
    public void RenameDevice_RenamesTheSessionAndItsProjectFolder_AsTheLeftMenuDoes()
    {
        var host = InverterApplicationHost.CreateDefault();
        var root = Path.Combine(Path.GetTempPath(), "rename-" + Guid.NewGuid().ToString("N"));
        var projectFile = Path.Combine(root, "P", "P.ivp");
        host.Projects.NewProject("P", projectFile);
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

            var folder = Path.GetDirectoryName(projectFile)!;
            Assert.True(Directory.Exists(Path.Combine(folder, "New")));
            Assert.False(Directory.Exists(Path.Combine(folder, "Old")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
