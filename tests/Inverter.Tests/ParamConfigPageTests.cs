using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.Tests;

/// <summary>
/// The parameter page's edit jobs through ParamConfigViewModel as DockPageRegistry opens it, on an
/// offline session of the host's shipped model.
/// </summary>
public sealed class ParamConfigPageTests
{
    [Fact]
    public async Task OfflineEdit_Written_IsTheSessionsValue_AndAChangeRecord()
    {
        var (host, session, page) = await OpenPageAsync();

        page.ParameterRows.Single(row => row.Key == "P0-07").CurrentValue = "120";
        await page.WritePendingCommand.ExecuteAsync(null);

        Assert.True(session.Runtime.TryGetActualValue("P0-07", out var value));
        Assert.Equal(120, value);
        var record = Assert.Single(host.Projects.GetParameterModificationRecords(session.SessionId));
        Assert.Equal(("P0-07", "100", "120"), (record.FunctionCode, record.OldValue, record.NewValue));
    }

    [Fact]
    public async Task DiscardPending_RestoresTheRowToTheSessionsValue()
    {
        var (_, session, page) = await OpenPageAsync(runtime => runtime.StageValue("P0-07", 120));
        var row = page.ParameterRows.Single(row => row.Key == "P0-07");
        Assert.True(row.IsDirty);

        page.DiscardPendingCommand.Execute(null);

        Assert.Empty(session.Runtime.PendingValues);
        Assert.Equal(("100", false), (row.CurrentValue, row.IsDirty));
    }

    private static async Task<(InverterApplicationHost Host, IDeviceSession Session, ParamConfigViewModel Page)> OpenPageAsync(
        Action<IParameterRuntime>? prepare = null)
    {
        var host = InverterApplicationHost.CreateDefault();
        var session = host.Sessions.CreateOfflineSession("Drive", host.CatalogFactory.CreateDefaultCatalog());
        await session.RefreshAsync();
        prepare?.Invoke(session.Runtime);
        var onlineState = new OnlineStateBackgroundService();
        var pauses = new MonitoringPauseCoordinatorService(
            new StatusMonitorBackgroundService(onlineState),
            onlineState,
            new AlarmMonitorBackgroundService());
        var page = new ParamConfigViewModel(
            host,
            pauses,
            new DocumentNavigationRequest(ParamConfigViewModel.PageKey, session.DisplayName, session.SessionId, "P0"));
        return (host, session, page);
    }
}
