/*
 * Tests four jobs of the UI's services against a default host and its shipped catalog. They read a
 * drive's fault history from an offline snapshot, select the status definitions, write recipe rows
 * to an xlsx workbook and read them back, and check a session's serial transport. Each test builds
 * its own host through InverterApplicationHost.CreateDefault. The recipe test reaches the page's
 * non-public row builder by reflection and deletes its temporary workbook in a finally block.
 */
using System.Reflection;
using Inverter.Core.Connections;
using Inverter.Core.Parameters;
using Inverter.Project.Host;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Faults;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.RecipeExport;
using Inverter.UI.ViewModel.RecipeExport;

namespace Inverter.Tests;

/// <summary>
/// The jobs of the UI's small services, with the host and the shipped catalog the program uses.
/// </summary>
public sealed class UiServiceJobTests
{
    [Fact]
    public void FaultHistory_NamesAKnownCodeFromTheCatalog_AndKeepsTheDriveTextForAnUnknownOne()
    {
        var host = InverterApplicationHost.CreateDefault();
        var session = host.Sessions.CreateOfflineSession(
            "Drive",
            host.CatalogFactory.CreateDefaultCatalog(),
            new OfflineParameterSnapshot("faults", [new ParameterValue("P7-00", 2), new ParameterValue("P7-01", 22)]));

        // The fault page reads the drive's history this way; code 22 is not in the fault table.
        var records = FaultRecordHistorySyncService.ReadDriveHistoryRecords(session);

        // The snapshot holds two fault values, so two records come back: code 2 is looked up in
        // the catalog and named Err02 Deceleration Overcurrent, with a solution text.
        Assert.Equal(2, records.Count);
        Assert.Equal("Deceleration Overcurrent", records[0].Name);
        Assert.Equal("Err02-Deceleration Overcurrent", records[0].FaultType);
        Assert.NotEmpty(records[0].Solution);
        // Code 22 has no catalog entry, so its name and fault type fall back to the raw number and
        // its solution stays empty.
        Assert.Equal("22", records[1].Name);
        Assert.Equal("22", records[1].FaultType);
        Assert.Empty(records[1].Solution);
    }

    [Fact]
    public void StatusDefinitions_OfTheShippedCatalog_AreItsMonitorGroupInAddressOrder()
    {
        var catalog = InverterApplicationHost.CreateDefault().CatalogFactory.CreateDefaultCatalog();

        var definitions = StatusParameterDefinitionResolver.GetDefinitions(catalog);

        // The first and last keys bound the U0 range, and U0-33 shows that a middle entry is
        // present.
        Assert.All(definitions, definition => Assert.True(ParameterGroupPolicy.IsStatusGroup(definition.Group)));
        Assert.Equal("U0-00", definitions[0].Key);
        Assert.Equal("U0-76", definitions[^1].Key);
        Assert.Contains(definitions, definition => definition.Key == "U0-33");
        // Comparing with the address-sorted copy, element by element, proves that the list already
        // comes in address order.
        Assert.Equal(definitions.OrderBy(definition => definition.Address), definitions);
    }

    [Fact]
    public void RecipeWorkbook_WrittenFromTheExportPageRows_ReadsBackTheSameValues()
    {
        var host = InverterApplicationHost.CreateDefault();
        // The returned session is not kept: the page below is given the host, and its Devices list
        // supplies the rows.
        host.Sessions.CreateOfflineSession(
            "DriveA",
            host.CatalogFactory.CreateDefaultCatalog(),
            new OfflineParameterSnapshot("recipe", [new ParameterValue("P0-10", 3000), new ParameterValue("P0-07", 120)]));
        var viewModel = new MultiRecipeExportViewModel(host, new DocumentNavigationRequest(MultiRecipeExportViewModel.PageKey));
        // The rows the export command saves, built for the checked devices in the page's mode.
        var rows = (IReadOnlyList<MultiRecipeExportWorkbookRow>)typeof(MultiRecipeExportViewModel)
            .GetMethod("BuildExportRows", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(viewModel, [viewModel.Devices.ToArray(), viewModel.ExportMode])!;
        // A GUID in the file name keeps repeated runs from reusing one temporary file.
        var filePath = Path.Combine(Path.GetTempPath(), $"recipe-{Guid.NewGuid():N}.xlsx");
        try
        {
            MultiRecipeExportWorkbookBuilder.Save(filePath, rows);
            var device = Assert.Single(MultiRecipeExportWorkbookReader.Read(filePath));

            // One row per snapshot parameter gives two rows; the reader folds them into a single
            // device with two parameters.
            Assert.Equal(2, rows.Count);
            // A row's DriveModel is compared with the device's ModelName as the reader returns it.
            Assert.Equal((rows[0].StationOrIp, rows[0].DeviceName, rows[0].DriveModel, rows[0].FirmwareVersion),
                (device.StationOrIp, device.DeviceName, device.ModelName, device.FirmwareVersion));
            Assert.Equal(
                rows.Select(row => (row.ParameterKey, row.ParameterName, row.ParameterValue)),
                device.Parameters.Select(parameter => (parameter.Key, parameter.Name, parameter.ValueText)));
        }
        finally
        {
            File.Delete(filePath);
        }
    }

    [Fact]
    public void TransportCheck_RefusesASerialPortThatDoesNotExist()
    {
        var host = InverterApplicationHost.CreateDefault();
        // The profile names serial port COM250, which the test expects not to exist on the machine
        // running it.
        var session = host.Sessions.CreateOfflineSession(
            "Drive",
            ConnectionProfile.CreateLegacyInverterSerial("Drive", "COM250"),
            host.CatalogFactory.CreateDefaultCatalog());

        var ready = SessionTransportValidationService.TryValidateSessionTransportReady(session, out var message);

        Assert.False(ready);
        // The refusal message must match exactly, including the port name it quotes.
        Assert.Equal("串口 COM250 不存在，请检查串口连接或重新选择串口。", message);
    }
}
