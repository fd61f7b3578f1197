/*
 * Runs the parameter copy dialog's view model over offline sessions of the shipped catalog. Each
 * test creates its own host, a source session seeded from an OfflineParameterSnapshot, the other
 * sessions that could receive values, and then the view model over the source. A test either
 * checks which sessions are offered as targets, or checks a target, awaits CopyCheckedAsync and
 * reads the target's runtime to see which values arrived and which did not.
 */
using Inverter.Core.Parameters;
using Inverter.Project.Host;
using Inverter.Project.Parameters;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.Tests;

/// <summary>
/// The parameter page's copy job, through the view model that ParameterCopyDialogService creates,
/// with offline sessions of the shipped model.
/// </summary>
public sealed class ParameterCopyJobTests
{
    [Fact]
    public async Task DeviceFunctionCodes_CopyAChangedValueToTheChosenTarget_AndReportIt()
    {
        var host = InverterApplicationHost.CreateDefault();
        var catalog = host.CatalogFactory.CreateDefaultCatalog();
        // The snapshot gives P0-10 the value 3000 in the source, so 3000 on the target can only
        // come from the copy.
        var source = host.Sessions.CreateOfflineSession(
            "Source",
            catalog,
            new OfflineParameterSnapshot("copy", [new ParameterValue("P0-10", 3000)]));
        // The target gets its own catalog instance and is still offered, so targets are matched by
        // what their catalog describes, not by sharing the object.
        var target = host.Sessions.CreateOfflineSession("Target", host.CatalogFactory.CreateDefaultCatalog());
        var viewModel = new ParameterCopyDialogViewModel(host, source);

        // The scope is every writable function code; status and read-only codes are not offered.
        Assert.Equal(
            catalog.Definitions
                .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group) && definition.Access == ParameterAccess.ReadWrite)
                .Select(definition => definition.Key),
            viewModel.Parameters.Select(parameter => parameter.Key));
        // Assert.Single also proves that the source is not offered as a target of itself.
        Assert.Single(viewModel.Targets).IsChecked = true;
        // One result comes back for each checked target.
        var result = Assert.Single(await viewModel.CopyCheckedAsync());

        Assert.True(target.Runtime.TryGetActualValue("P0-10", out var copiedValue));
        Assert.Equal(3000, copiedValue);
        Assert.Equal("Target", result.TargetDeviceName);
        Assert.Equal("写入成功", Assert.Single(result.GetParameters(), parameter => parameter.Key == "P0-10").ResultText);
        // The busy flag must be cleared once the awaited copy has ended.
        Assert.False(viewModel.IsBusy);
    }

    [Fact]
    public void OnlyOtherDevicesOfTheSameModelAndFirmware_AreOfferedAsTargets()
    {
        var host = InverterApplicationHost.CreateDefault();
        var source = host.Sessions.CreateOfflineSession("Source", host.CatalogFactory.CreateDefaultCatalog());
        host.Sessions.CreateOfflineSession("Same", host.CatalogFactory.CreateDefaultCatalog());
        // The demo catalog is where the host's catalog chain ends when it has nothing else.
        host.Sessions.CreateOfflineSession("Demo", new DemoParameterCatalogFactory().CreateDefaultCatalog());

        var viewModel = new ParameterCopyDialogViewModel(host, source);

        // Source is left out because it is the device being copied from, and Demo because its
        // catalog comes from another factory.
        Assert.Equal(["Same"], viewModel.Targets.Select(target => target.DisplayName));
    }

    [Fact]
    public async Task MotorGroupScope_CopiesOnlyThatGroup()
    {
        var host = InverterApplicationHost.CreateDefault();
        var source = host.Sessions.CreateOfflineSession(
            "Source",
            host.CatalogFactory.CreateDefaultCatalog(),
            new OfflineParameterSnapshot("copy", [new ParameterValue("P1-01", 55), new ParameterValue("A2-01", 66), new ParameterValue("P0-10", 3000)]));
        var target = host.Sessions.CreateOfflineSession("Target", host.CatalogFactory.CreateDefaultCatalog());
        var viewModel = new ParameterCopyDialogViewModel(host, source);

        // The motor group mode switches the scope from function codes to the group chosen next.
        viewModel.IsMotorParameterGroupMode = true;
        viewModel.SelectedMotorScope = viewModel.MotorScopes.Single(scope => scope.Group == "P1");
        viewModel.Targets.Single().IsChecked = true;
        var result = Assert.Single(await viewModel.CopyCheckedAsync());

        // P0-10 and A2-01 are also in the source snapshot, yet the report lists only P1 keys.
        Assert.All(result.GetParameters(), parameter => Assert.StartsWith("P1-", parameter.Key));
        Assert.True(target.Runtime.TryGetActualValue("P1-01", out var copiedValue));
        Assert.Equal(55, copiedValue);
        Assert.True(target.Runtime.TryGetActualValue("A2-01", out var otherMotorValue));
        // The target still holds values for A2-01 and P0-10, just not the source's 66 and 3000, so
        // those keys were left untouched.
        Assert.NotEqual(66, otherMotorValue);
        Assert.True(target.Runtime.TryGetActualValue("P0-10", out var functionCodeValue));
        Assert.NotEqual(3000, functionCodeValue);
    }
}
