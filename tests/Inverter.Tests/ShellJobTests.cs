/*
 * Builds the page registry with the same services MainWindowViewModel gives it. For each page key,
 * the test checks that the registry creates the expected view model type and resolves document ids
 * either per device or shared by all devices. Two offline sessions on one catalog give two
 * requests per key. Only the first request is used to create a page, which is disposed before the
 * next key. The services are created in dependency order, since each later one takes the earlier
 * ones.
 */
using Inverter.Project.Host;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Faults;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.RunControl;
using Inverter.UI.ViewModel;
using Inverter.UI.ViewModel.ControlBlockDiagram;
using Inverter.UI.ViewModel.FaultRecord;
using Inverter.UI.ViewModel.ParameterWizard;
using Inverter.UI.ViewModel.RecipeExport;
using Inverter.UI.ViewModel.SelfLearning;
using Inverter.UI.ViewModel.StatusParam;
using Inverter.UI.ViewModel.SystemSettings;

namespace Inverter.Tests;

/// <summary>
/// The pages that the project tree and the top menu open, through the registry that
/// MainWindowViewModel builds. What creates WPF objects is followed by reading: the pages of the
/// parameters, the control panel, the oscilloscope and curve acquisition, and the project tree
/// (each TreeNodeModel holds a FontWeight).
/// </summary>
public sealed class ShellJobTests
{
    [Fact]
    public void PageRegistry_CreatesEachPageOfADevice_OnePerDeviceOrOneInAll()
    {
        var host = InverterApplicationHost.CreateDefault();
        var catalog = host.CatalogFactory.CreateDefaultCatalog();
        var driveA = host.Sessions.CreateOfflineSession("DriveA", catalog);
        var driveB = host.Sessions.CreateOfflineSession("DriveB", catalog);
        // The services as MainWindowViewModel wires them.
        using var onlineMonitor = new OnlineStateBackgroundService();
        var statusMonitor = new StatusMonitorBackgroundService(onlineMonitor);
        using var alarmMonitor = new AlarmMonitorBackgroundService();
        var pauseCoordinator = new MonitoringPauseCoordinatorService(statusMonitor, onlineMonitor, alarmMonitor);
        // Run control gets the alarm monitor's pause, idle wait and resume, so its commands can
        // pause the alarm monitor, wait for it to go idle and resume it.
        using var runControl = new RunControlCoordinatorService(alarmMonitor.Pause, alarmMonitor.WaitUntilIdleAsync, alarmMonitor.Resume);
        var registry = DockPageRegistry.CreateDefault(
            host, statusMonitor, onlineMonitor, alarmMonitor, pauseCoordinator, runControl, new FaultHistoryRecorderService());
        (string PageKey, Type PageType, bool OnePerDevice)[] pages =
        [
            ("ControlBlockDiagram", typeof(ControlBlockDiagramViewModel), true),
            ("SelfLearning", typeof(SelfLearningViewModel), true),
            ("ParameterWizard", typeof(ParameterWizardViewModel), true),
            ("MultiRecipeExport", typeof(MultiRecipeExportViewModel), false),
            ("MultiRecipeDownload", typeof(MultiRecipeDownloadViewModel), false),
            ("FaultRecord", typeof(FaultRecordViewModel), false),
            ("StatusParam", typeof(StatusParamViewModel), false),
            ("SystemSettings", typeof(SystemSettingsViewModel), false)
        ];

        // The OnePerDevice flag says whether each device gets its own document of the page or all
        // devices share one.
        foreach (var (pageKey, pageType, onePerDevice) in pages)
        {
            var requestA = new DocumentNavigationRequest(pageKey, driveA.DisplayName, driveA.SessionId);
            var requestB = new DocumentNavigationRequest(pageKey, driveB.DisplayName, driveB.SessionId);
            Assert.True(registry.TryResolveDocumentId(requestA, out var idA));
            Assert.True(registry.TryResolveDocumentId(requestB, out var idB));
            // Only DriveA's request creates a page; DriveB's request is used just to compare
            // document ids.
            Assert.True(registry.TryCreate(requestA, out var page));

            Assert.IsType(pageType, page);
            // A per-device page must give DriveA and DriveB different ids, and a shared page must
            // give both the same id.
            Assert.Equal(onePerDevice, idA != idB);
            page.Dispose();
        }

        // An unknown page key makes TryCreate return false instead of throwing.
        Assert.False(registry.TryCreate(new DocumentNavigationRequest("Unknown"), out _));
    }
}
