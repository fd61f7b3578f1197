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
        Assert.Equal("Drive 当前未在线，不能下发运行控制命令。", result.Message);
    }
}
