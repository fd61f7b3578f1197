/*
 * Runs the jobs of the device dialogs and pages through their view models, against a host project
 * in a temporary folder and, where a line is needed, a simulated drive on a pty pair. After a
 * dialog confirms, each test does itself what the shell would do: it calls the session manager and
 * then the project autosave. Where a command would open a WPF window, the test invokes the private
 * method behind it by reflection. TemporaryProject owns the host, the folder and the pause
 * coordinator the pages need. WriteOnDriveAsync plays the drive's side by writing registers
 * directly on the session's connection.
 */
using System.Reflection;
using DriveSimulator;
using Inverter.Core.Connections;
using Inverter.Core.Diagnostics;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Faults;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.RecipeExport;
using Inverter.UI.Services.RunControl;
using Inverter.UI.ViewModel.AddDevice;
using Inverter.UI.ViewModel.ControlPanel;
using Inverter.UI.ViewModel.DeleteDevice;
using Inverter.UI.ViewModel.FaultRecord;
using Inverter.UI.ViewModel.RecipeExport;
using Inverter.UI.ViewModel.RenameDevice;
using Inverter.UI.ViewModel.SelfLearning;

namespace Inverter.Tests;

/// <summary>
/// The jobs of the device dialogs and of the pages around them, through the view models and
/// services the UI creates, with projects and sessions of the host and the drive stand-in.
/// </summary>
public sealed class DevicePageJobTests
{
    /// <summary>
    /// One drive identity is shared by every simulated legacy drive in these tests.
    /// </summary>
    private static readonly DriveIdentity ShippedModel = new(10320, 8, 7, 3750);

    [Fact(Timeout = 30_000)]
    public async Task CommunicationLog_HoldsTheFramesOfAScope_AsTheLogWindowReadsThem()
    {
        using var pty = new SimulatedDriveOnPty(DeviceProtocolKind.LegacyInverter, ShippedModel);
        using var project = new TemporaryProject();
        var session = await project.ConnectAsync(pty);
        session.Catalog.TryGetDefinition("P0-07", out var definition);

        // Only frames sent while this scope is open carry its name, so the filter below picks out
        // the refresh's frames alone.
        using (CommunicationLogService.BeginScope("日志窗口"))
        {
            await session.RefreshAsync([definition]);
        }

        await session.DisconnectAsync();
        // The window shows the lines of LogFilePath: time | level | endpoint | protocol | scope | frame.
        var lines = File.ReadLines(CommunicationLogService.LogFilePath)
            .Where(line => line.Contains($"| {pty.HostPort} |") && line.Contains("| 日志窗口 / "))
            .ToArray();
        // Each of the two frame labels must show up on at least one line of this port and scope.
        Assert.Contains(lines, line => line.Contains("| 请求帧： |"));
        Assert.Contains(lines, line => line.Contains("| 应答帧： |"));
    }

    [Fact]
    public void AddDevice_FromAnOfflinePlan_CreatesItsSessionAndProjectFolder_AsTheLeftMenuDoes()
    {
        using var project = new TemporaryProject();
        var (host, folder) = (project.Host, project.Folder);
        var dialog = new AddDeviceDialogViewModel(host);
        dialog.DeviceName = "Pump";
        // The first add turns the current entries into a confirmed plan named Pump.
        dialog.AddCurrentDeviceCommand.Execute(null);
        // A second device of the same name is refused.
        dialog.DeviceName = "Pump";
        dialog.AddCurrentDeviceCommand.Execute(null);
        // Because the repeated name was refused, exactly one plan comes back.
        var plan = Assert.Single(dialog.GetConfirmedPlans());

        // What the left menu does with each confirmed plan.
        var session = host.Sessions.CreateOfflineSession(plan.DisplayName, plan.Profile, host.CatalogFactory.CreateCatalog(plan.CatalogDescriptor));
        // Autosave writes each session of the project into a subfolder named after it, which is
        // where the Pump.ini checked below comes from.
        Assert.True(host.Projects.TryAutoSave(out _, out var error), error);

        // The plan built from the dialog's default entries selects this catalog.
        Assert.Equal("VH5-40P7/3750", session.Catalog.CatalogId);
        Assert.True(File.Exists(Path.Combine(folder, "Pump", "Pump.ini")));
    }

    [Fact]
    public void DeleteDevice_RemovesTheCheckedSessionAndItsProjectFolder_AsTheLeftMenuDoes()
    {
        using var project = new TemporaryProject();
        var (host, folder) = (project.Host, project.Folder);
        host.Sessions.CreateOfflineSession("Pump", host.CatalogFactory.CreateDefaultCatalog());
        host.Sessions.CreateOfflineSession("Fan", host.CatalogFactory.CreateDefaultCatalog());
        host.Projects.SaveProject();
        var dialog = new DeleteDeviceDialogViewModel(host);
        var accepted = false;
        dialog.CloseRequested += (_, result) => accepted = result;

        // With no device checked, confirming does not report an accepted close.
        dialog.ConfirmCommand.Execute(null);
        Assert.False(accepted);
        dialog.DeviceItems.Single(item => item.DeviceName == "Pump").IsChecked = true;
        dialog.ConfirmCommand.Execute(null);
        Assert.True(accepted);
        // What the left menu does with the checked sessions.
        foreach (var sessionId in dialog.GetSelectedSessionIds())
        {
            // RemoveSession returns true for every id the dialog hands back, so each of them was a
            // live session.
            Assert.True(host.Sessions.RemoveSession(sessionId));
        }

        // Saving after the removal deletes the removed device's folder and leaves the other one in
        // place.
        Assert.True(host.Projects.TryAutoSave(out _, out var error), error);

        Assert.Equal(["Fan"], host.Sessions.Sessions.Select(session => session.DisplayName));
        Assert.False(Directory.Exists(Path.Combine(folder, "Pump")));
        Assert.True(Directory.Exists(Path.Combine(folder, "Fan")));
    }

    [Fact]
    public void RenameDevice_RenamesTheSessionAndItsProjectFolder_AsTheLeftMenuDoes()
    {
        using var project = new TemporaryProject();
        var (host, folder) = (project.Host, project.Folder);
        var session = host.Sessions.CreateOfflineSession("Old", host.CatalogFactory.CreateDefaultCatalog());
        host.Projects.SaveProject();
        // The dialog gets the current name and the names already in use, so a confirm with Other
        // is refused.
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

    [Fact(Timeout = 60_000)]
    public async Task ControlPanel_ReadWriteTest_ReadsAndWritesTheDrivesRegisters_AndTheBaudRateSwitchReachesIt()
    {
        using var pty = new SimulatedDriveOnPty(DeviceProtocolKind.LegacyInverter, ShippedModel);
        using var project = new TemporaryProject();
        var session = await project.ConnectAsync(pty);
        // P0-10 is set to 3000 on the drive, and the read at address 10 below finds it there.
        await WriteOnDriveAsync(session, ("P0-10", 3000));
        // The page makes its device the current one; already current, that raises no event.
        project.Host.Sessions.SetCurrentSession(session.SessionId);
        // The navigation request opens the page on the read/write test section of this session.
        var page = new ControlPanelViewModel(project.Host, project.Pauses, new RunControlCoordinatorService(),
            new DocumentNavigationRequest(ControlPanelViewModel.PageKey, session.DisplayName, session.SessionId, ControlPanelViewModel.ReadWriteTestSectionKey));
        Assert.True(page.CanUseReadWriteTest);

        // The read/write test command runs these after its checks; the command itself names the
        // WPF message box, which this test host cannot load.
        page.IsReadWriteWriteMode = true;
        // The address and data texts are decimal, so this writes 120 into register 0x0007, as the
        // simulator's register table shows.
        page.ReadWriteAddressText = "7";
        page.ReadWriteDataText = "120";
        await RunPrivateAsync(page, "ExecuteReadWriteWriteAsync", session);
        Assert.Equal(120, pty.Drive[0x0007]);

        page.IsReadWriteReadMode = true;
        // Address 10 is register 0x000A; its value 3000 is shown as 0x0BB8 in the result text.
        page.ReadWriteAddressText = "10";
        page.ReadWriteLengthText = "1";
        await RunPrivateAsync(page, "ExecuteReadWriteReadAsync", session);
        Assert.Contains("0x000A = 0x0BB8 (3000)", page.ReadWriteResultText);

        // What the baud-rate switch command does on the session's connection.
        await ((IExclusiveDeviceSessionAccess)session).RunExclusiveConnectionAsync((connection, token) =>
            ((ILegacyBaudRateSwitchConnection)connection).SwitchBaudRateAsync(57600, token));
        page.ReadWriteAddressText = "7";
        // Reading 120 back from register 7 after the switch shows that the host and the drive now
        // talk at the new rate.
        await RunPrivateAsync(page, "ExecuteReadWriteReadAsync", session);
        Assert.Contains("0x0007 = 0x0078 (120)", page.ReadWriteResultText);
    }

    [Fact(Timeout = 90_000)]
    public async Task SelfLearning_WritesItsRunCommand_AndReadsTheResultsBack()
    {
        using var pty = new SimulatedDriveOnPty(DeviceProtocolKind.LegacyInverter, ShippedModel);
        using var project = new TemporaryProject();
        var session = await project.ConnectAsync(pty);
        var page = new SelfLearningViewModel(project.Host, project.Pauses, new RunControlCoordinatorService(),
            new DocumentNavigationRequest(SelfLearningViewModel.PageKey, session.DisplayName, session.SessionId));
        session.Catalog.TryGetDefinition("P1-06", out var statorResistance);

        var run = page.RunSections.SelectMany(section => section.Fields).Single(field => field.Key == "RUN");
        // The command is started but not awaited, so the test can act as the drive while the page
        // waits on it.
        var learning = page.ExecuteFieldActionCommand.ExecuteAsync(run);
        // The drive's part: it enters learning on the run command, stores its result, leaves
        // learning, and stops on the deceleration stop the page sends.
        await WaitUntilAsync(() => pty.Drive[0x1100] == 1);
        // The stored result is 1234 in the stator-resistance parameter P1-06, which the page is
        // expected to read back once learning ends.
        await WriteOnDriveAsync(session, ("U0-76", 0x09), ("P1-06", 1234));
        await Task.Delay(TimeSpan.FromSeconds(2));
        await WriteOnDriveAsync(session, ("U0-76", 0x01));
        await WaitUntilAsync(() => pty.Drive[0x1100] == 5);
        await WriteOnDriveAsync(session, ("U0-76", 0x00));
        await learning;

        var result = page.ResultSections.SelectMany(section => section.Fields).Single(field => field.Key == "P1-06");
        // The expected text comes from the same formatting helper the page uses, so the
        // definition's scaling is not written into the test.
        Assert.Equal(ParameterValueTextHelper.FormatRawValue(statorResistance, 1234), result.ValueText);
    }

    [Fact]
    public async Task MultiRecipe_ExportedFromTwoDevices_DownloadsIntoAnOfflineTarget()
    {
        using var project = new TemporaryProject();
        var host = project.Host;
        // Both devices are offline and carry only P0 values: DriveA has P0-10 = 3000, and DriveB
        // has P0-10 = 4000 and P0-07 = 120.
        host.Sessions.CreateOfflineSession("DriveA", host.CatalogFactory.CreateDefaultCatalog(),
            new OfflineParameterSnapshot("a", [new ParameterValue("P0-10", 3000)]));
        host.Sessions.CreateOfflineSession("DriveB", host.CatalogFactory.CreateDefaultCatalog(),
            new OfflineParameterSnapshot("b", [new ParameterValue("P0-10", 4000), new ParameterValue("P0-07", 120)]));
        var export = new MultiRecipeExportViewModel(host, new DocumentNavigationRequest(MultiRecipeExportViewModel.PageKey));
        // The rows the export command saves for the two checked devices.
        IReadOnlyList<MultiRecipeExportWorkbookRow> BuildExportRows() => (IReadOnlyList<MultiRecipeExportWorkbookRow>)typeof(MultiRecipeExportViewModel)
            .GetMethod("BuildExportRows", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(export, [export.Devices.ToArray(), export.ExportMode])!;
        // An unchecked function group is left out of the export.
        var groupP0 = export.FunctionGroups.Single(group => group.Group == "P0");
        groupP0.IsChecked = false;
        // With P0 unchecked no rows remain, since neither snapshot holds any other group.
        Assert.Empty(BuildExportRows());
        groupP0.IsChecked = true;
        var rows = BuildExportRows();
        // CreateDirectory makes sure the project folder exists, because this test never saved the
        // project.
        var workbook = Path.Combine(Directory.CreateDirectory(project.Folder).FullName, "recipe.xlsx");
        MultiRecipeExportWorkbookBuilder.Save(workbook, rows);
        var target = host.Sessions.CreateOfflineSession("Target", host.CatalogFactory.CreateDefaultCatalog());
        var download = new MultiRecipeDownloadViewModel(host, project.Pauses, new DocumentNavigationRequest(MultiRecipeDownloadViewModel.PageKey));

        // What the open-file command does with the chosen workbook.
        download.RecipeDevices = new(MultiRecipeExportWorkbookReader.Read(workbook).Select(device => new MultiRecipeRecipeSourceItemViewModel(device)));
        Assert.Equal(2, download.RecipeDevices.Count);
        download.SelectedRecipeDevice = download.RecipeDevices.Single(recipe => recipe.RecipeDevice.DeviceName == "DriveB");
        var targetItem = download.TargetDevices.Single(item => item.SessionId == target.SessionId);
        Assert.True(targetItem.CanSelect);
        // A recipe of a model whose name only contains the target's, or of other firmware, is not offered.
        var recipe = download.SelectedRecipeDevice.RecipeDevice;
        // Appending a character to the model name or to the firmware version must be enough to
        // make the target refuse the recipe.
        targetItem.ApplyRecipe(recipe with { ModelName = recipe.ModelName + "0" });
        Assert.False(targetItem.CanSelect);
        targetItem.ApplyRecipe(recipe with { FirmwareVersion = recipe.FirmwareVersion + "0" });
        Assert.False(targetItem.CanSelect);
        // Reapplying the unchanged recipe makes the target selectable again before the download.
        targetItem.ApplyRecipe(recipe);
        // The download of one target, as the start command runs it before the WPF result dialog.
        var outcome = await (Task<MultiRecipeDownloadOutcome>)typeof(MultiRecipeDownloadViewModel)
            .GetMethod("DownloadToTargetAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(download, [targetItem, download.SelectedRecipeDevice.RecipeDevice, new List<MultiRecipeDownloadParameterResult>(), CancellationToken.None])!;

        // The target is offline, so the download lands in its runtime values: DriveB's 4000 for
        // P0-10 and 120 for P0-07.
        Assert.Equal(MultiRecipeDownloadOutcome.OfflineSuccess, outcome);
        Assert.True(target.Runtime.TryGetActualValue("P0-10", out var frequency));
        Assert.Equal(4000, frequency);
        Assert.True(target.Runtime.TryGetActualValue("P0-07", out var range));
        Assert.Equal(120, range);
    }

    [Fact(Timeout = 60_000)]
    public async Task FaultPage_ListsTheDrivesFaultRecords_FromTheProjectsFaultHistory()
    {
        using var pty = new SimulatedDriveOnPty(DeviceProtocolKind.LegacyInverter, ShippedModel);
        using var project = new TemporaryProject();
        var session = await project.ConnectAsync(pty);
        // Two fault records with codes 2 and 5, plus a value in P7-03, are set on the drive;
        // refreshing group P7 then loads them into the session.
        await WriteOnDriveAsync(session, ("P7-00", 2), ("P7-01", 5), ("P7-03", 5000));
        await session.RefreshGroupAsync("P7");
        // What the fault history recorder does once a connected drive's history has been read.
        Assert.True(FaultRecordHistorySyncService.TrySynchronizeOnlineHistory(session, project.Host.Projects, out var error), error);

        // The monitor and recorder are new and attached to nothing, so the records can only come
        // from the project's history.
        var page = new FaultRecordViewModel(project.Host, new AlarmMonitorBackgroundService(), new FaultHistoryRecorderService(),
            new DocumentNavigationRequest(FaultRecordViewModel.PageKey, session.DisplayName, session.SessionId));

        // The records follow function-code order, and raw code 2 is rendered with the Err02
        // prefix.
        Assert.Equal(["P7-00", "P7-01"], page.FaultRecords.Select(record => record.FunctionCode));
        Assert.Equal([2L, 5L], page.FaultRecords.Select(record => record.RawFaultCode));
        Assert.Equal("Err02", page.FaultRecords[0].FaultType[..5]);
        Assert.NotEmpty(page.FaultRecords[0].RunningFrequency);
    }

    /// <summary>
    /// Values the drive sets itself, written on the session's connection past its read-only check.
    /// </summary>
    private static async Task WriteOnDriveAsync(IDeviceSession session, params (string Key, long Value)[] values)
    {
        // The lease holds the current connection for the whole write and releases it when
        // disposed.
        await using var lease = await ((IExclusiveDeviceSessionAccess)session).AcquireCurrentConnectionAsync();
        // ToArray builds every request before any write, so an unknown key throws
        // KeyNotFoundException and nothing is written at all.
        await lease.Connection.WriteAsync(values
            .Select(value => session.Catalog.TryGetDefinition(value.Key, out var definition)
                ? new ParameterWriteRequest(definition, value.Value)
                : throw new KeyNotFoundException(value.Key))
            .ToArray());
    }

    /// <summary>
    /// Looks up an instance non-public method by name and returns its Task, so exceptions from the
    /// async body surface when the caller awaits it.
    /// </summary>
    private static Task RunPrivateAsync(object target, string method, params object[] arguments)
        => (Task)target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, arguments)!;

    /// <summary>
    /// Polls every 100 ms and fails with "Timed out." once 20 seconds have passed without the
    /// condition holding.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out.");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// A project of the host in a folder of its own, with the monitoring pause coordinator as
    /// MainWindowViewModel creates it.
    /// </summary>
    private sealed class TemporaryProject : IDisposable
    {
        /// <summary>
        /// Each instance gets its own root folder under the temp path, which Dispose deletes as a
        /// whole.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "devices-" + Guid.NewGuid().ToString("N"));

        public TemporaryProject()
        {
            Folder = Path.Combine(_root, "P");
            // Host is already set at this point, because property initializers run before the
            // constructor body; device folders are created under Folder.
            Host.Projects.NewProject("P", Path.Combine(Folder, "P.ivp"));
            var online = new OnlineStateBackgroundService();
            // None of these monitors is attached to a session; the pages only need a coordinator
            // to take pauses from.
            Pauses = new MonitoringPauseCoordinatorService(new StatusMonitorBackgroundService(online), online, new AlarmMonitorBackgroundService());
        }

        public InverterApplicationHost Host { get; } = InverterApplicationHost.CreateDefault();

        public string Folder { get; }

        public MonitoringPauseCoordinatorService Pauses { get; }

        public async Task<IDeviceSession> ConnectAsync(SimulatedDriveOnPty pty)
        {
            var session = Host.Sessions.CreateSession(
                "Drive",
                ConnectionProfile.CreateLegacyInverterSerial("Drive", pty.HostPort),
                Host.CatalogFactory.CreateDefaultCatalog());
            await session.ConnectAsync();
            // If the connection fails, the session's last connection message becomes the failure
            // text.
            Assert.True(session.IsOnline, session.LastConnectionMessage);
            return session;
        }

        public void Dispose()
        {
            // Iterating a copy of the list lets the sessions be disconnected without working on
            // the live collection; Dispose blocks on each disconnect because IDisposable cannot
            // await.
            foreach (var session in Host.Sessions.Sessions.ToArray())
            {
                session.DisconnectAsync().GetAwaiter().GetResult();
            }

            // Tests that never save may never create the root folder, so it is deleted only if it
            // exists.
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, recursive: true);
            }
        }
    }
}
