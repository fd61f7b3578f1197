/*
 * Each test builds its own host with InverterApplicationHost.CreateDefault and runs one chain of
 * the libraries through it against the shipped catalog: listing and opening that catalog,
 * resolving a drive's reported codes to it, reading and writing in an offline session, saving and
 * reopening a project, and logging a failed discovery. The project test works in a temporary
 * directory that it deletes afterwards. The logging test subscribes to the static
 * CommunicationLogService.LogChanged event, removes that handler before asserting, and then checks
 * the shared log file.
 */
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Diagnostics;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Devices;
using Inverter.Project.Host;

namespace Inverter.Tests;

/// <summary>
/// The jobs of the libraries, through the host the UI creates, with the shipped InverterLibFiles.xlib.
/// </summary>
public sealed class ApplicationHostJobTests
{
    /// <summary>
    /// Every test that names a catalog expects this id, so a change to the shipped library shows up
    /// in all of them.
    /// </summary>
    private const string ShippedCatalogId = "VH5-40P7/3750";

    [Fact]
    public void CatalogChain_ListsAndOpensTheShippedCatalog()
    {
        var host = InverterApplicationHost.CreateDefault();

        // Assert.Single fails unless the factory lists exactly one catalog.
        var descriptor = Assert.Single(host.CatalogFactory.GetAvailableCatalogs());
        var catalog = host.CatalogFactory.CreateCatalog(descriptor);

        Assert.Equal(ShippedCatalogId, catalog.CatalogId);
        Assert.True(catalog.TryGetDefinition("P0-13", out var maximumFrequency));
        Assert.Equal(0x000D, maximumFrequency.Address);
        Assert.True(catalog.TryGetDefinition("U0-33", out var currentFault));
        Assert.Equal(0x7021, currentFault.Address);
        Assert.Equal(ParameterAccess.ReadOnly, currentFault.Access);
    }

    /// <summary>
    /// Both codes, with model 8, power 7 and firmware 3750, must resolve to the same catalog id and
    /// series.
    /// </summary>
    [Theory]
    [InlineData(10320)]
    [InlineData(0)]
    public void DriveReportingTheShippedCodes_IsIdentifiedAsTheShippedCatalog(int productCode)
    {
        var host = InverterApplicationHost.CreateDefault();

        // A Modbus drive reports product code 0; model code 8 maps it to the same product.
        var identity = DeviceIdentityResolver.Resolve(
            new LegacyInverterDeviceInfo((ushort)productCode, 8, 7, 3750),
            host.ModelCatalog);

        Assert.Equal(ShippedCatalogId, identity.CatalogId);
        Assert.Equal("VH5", identity.Series);
    }

    [Fact]
    public async Task OfflineSession_ReadsValues_AndChecksWritesAgainstTheCatalog()
    {
        var host = InverterApplicationHost.CreateDefault();
        var catalog = host.CatalogFactory.CreateDefaultCatalog();
        var session = host.Sessions.CreateOfflineSession("Drive", catalog);

        // RefreshAsync runs before any read, and P0-13 is then expected to hold 5000.
        await session.RefreshAsync();
        Assert.True(session.Runtime.TryGetActualValue("P0-13", out var maximumFrequency));
        Assert.Equal(5000, maximumFrequency);

        catalog.TryGetDefinition("P0-07", out var range);
        catalog.TryGetDefinition("U0-02", out var busVoltage);
        // Of these three writes the test expects two to fail, 151 for P0-07 and the write to
        // U0-02, so only 120 may land.
        var results = await session.WriteParametersAsync(
        [
            new ParameterWriteRequest(range, 120),
            new ParameterWriteRequest(range, 151),
            new ParameterWriteRequest(busVoltage, 1)
        ]);

        Assert.Equal(2, results.Count(result => !result.Success));
        Assert.Contains(results, result => result.Key == "U0-02" && !result.Success);
        // The later write of 151 was rejected, so P0-07 must still read the 120 from the first
        // request.
        Assert.True(session.Runtime.TryGetActualValue("P0-07", out var written));
        Assert.Equal(120, written);
    }

    [Fact]
    public async Task Project_SavedWithTwoDevices_OpensAgainWithTheirValues()
    {
        // The directory gets a fresh name, and the finally block deletes it even when an assertion
        // fails.
        var directory = Directory.CreateTempSubdirectory("inverter-project-");
        try
        {
            var host = InverterApplicationHost.CreateDefault();
            await AddDeviceAsync(host, "Drive A", 1);
            await AddDeviceAsync(host, "Drive B", 2);
            // The file goes into a Line subfolder of the new directory, and the path that
            // SaveProject returns is the one that is reopened.
            var path = host.Projects.SaveProject(Path.Combine(directory.FullName, "Line", "Line.ivp"));

            // A second host opens the file, so the values it finds come from the file and not from
            // the first host.
            var reopened = InverterApplicationHost.CreateDefault();
            reopened.Projects.OpenProject(path);

            // Order counts here: Drive B was added second with P0-02 set to 2, which is why
            // Sessions[1] is the one checked.
            Assert.Equal(["Drive A", "Drive B"], reopened.Sessions.Sessions.Select(session => session.DisplayName));
            Assert.All(reopened.Sessions.Sessions, session => Assert.Equal(ShippedCatalogId, session.Catalog.CatalogId));
            Assert.True(reopened.Sessions.Sessions[1].Runtime.TryGetActualValue("P0-02", out var value));
            Assert.Equal(2, value);
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task FailedIdentification_IsLoggedUnderItsScope()
    {
        var host = InverterApplicationHost.CreateDefault();
        // A new GUID in the name makes sure no real port has this path, so identification has to
        // fail.
        var port = Path.Combine(Path.GetTempPath(), "inverter-no-such-port-" + Guid.NewGuid().ToString("N"));
        var raised = new List<string>();
        // The handler is kept in a variable so the same delegate can be removed; LogChanged is
        // static, so the finally block unsubscribes it before other tests run.
        EventHandler<CommunicationLogChangedEventArgs> handler = (_, e) => raised.Add(e.Line);
        CommunicationLogService.LogChanged += handler;
        try
        {
            var found = await host.DeviceDiscovery.DiscoverAsync(
                new DeviceDiscoveryRequest(DeviceProtocolKind.LegacyInverter, [port], []));
            Assert.Empty(found);
        }
        finally
        {
            CommunicationLogService.LogChanged -= handler;
        }

        // The shared log file must hold exactly one line naming this port, at ERR level and under
        // the identification scope, and the event must have raised that same line.
        var line = Assert.Single(File.ReadLines(CommunicationLogService.LogFilePath), item => item.Contains(port));
        Assert.Contains("| ERR | ", line);
        Assert.Contains("| 在线识别 / 识别失败 |", line);
        Assert.Contains(line, raised);
    }

    /// <summary>
    /// Writes commandChannel into P0-02 of a new offline session, which gives each device a value
    /// that the project test can tell apart after reopening.
    /// </summary>
    private static async Task AddDeviceAsync(InverterApplicationHost host, string name, long commandChannel)
    {
        var catalog = host.CatalogFactory.CreateDefaultCatalog();
        var session = host.Sessions.CreateOfflineSession(name, catalog);
        await session.RefreshAsync();
        catalog.TryGetDefinition("P0-02", out var definition);
        await session.WriteParametersAsync([new ParameterWriteRequest(definition, commandChannel)]);
    }
}
