/*
 * Exercises the parameter page's export, import, compare, batch download, search and row building
 * against offline sessions built from the host's default catalog, so no device is attached. Each
 * test gets its sessions from CreateDriveAsync, which refreshes a session and then writes the
 * given key/value changes, so a drive departs from its defaults only in those keys. Files come
 * from ExportParameters, which runs the export dialog's CSV builder through reflection, or are
 * written by hand, and the tests that make a file delete it in a finally block. Steps that would
 * open WPF notices or save dialogs are skipped by calling the private methods behind them through
 * Call.
 */
using System.Reflection;
using System.Text;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.Tests;

/// <summary>
/// The parameter page's jobs through the services and dialog view models it creates, with offline
/// sessions of the host's shipped model.
/// </summary>
public sealed class ParamConfigJobTests
{
    [Fact]
    public async Task ExportedCsv_IsReadBackByTheImport_AsTheValuesThatDifferFromTheTarget()
    {
        var host = InverterApplicationHost.CreateDefault();
        // Only P0-07 and P0-10 change on the source, so the full export lists every parameter but
        // only these two differ from the untouched target.
        var source = await CreateDriveAsync(host, "Source", ("P0-07", 120), ("P0-10", 3000));
        var target = await CreateDriveAsync(host, "Target");
        var filePath = ExportParameters(source);
        try
        {
            // The snapshot reads the file against the target, and the callback passed here does
            // nothing.
            var import = new ParamImportDialogViewModel(
                target.DisplayName,
                Path.GetFileName(filePath),
                ParameterImportSnapshotBuilder.Build(target, filePath),
                _ => { });

            import.SelectDifferentParameters = true;

            // What the Import command hands the page to stage (its notice box needs WPF).
            Assert.Equal(
                [new ParamImportSelection("P0-07", 120), new ParamImportSelection("P0-10", 3000)],
                import.Groups.SelectMany(group => group.GetSelectedParameters()).OrderBy(selection => selection.Key));
        }
        finally
        {
            File.Delete(filePath);
        }
    }

    [Fact]
    public async Task Import_OffersNeitherAValueOutOfRangeNorOneThatDoesNotParse()
    {
        var host = InverterApplicationHost.CreateDefault();
        var target = await CreateDriveAsync(host, "Target");
        // A GUID file name keeps concurrent tests from sharing the file.
        var filePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.csv");
        // The headers that an export made with the English interface writes.
        File.WriteAllText(filePath, "Parameter,Current Value\nP0-07,151\nP0-10,abc\nP0-13,6000\n", Encoding.UTF8);
        try
        {
            var import = new ParamImportDialogViewModel("Target", "file.csv", ParameterImportSnapshotBuilder.Build(target, filePath), _ => { });
            import.SelectDifferentParameters = true;

            var parameters = import.Groups.SelectMany(group => group.Parameters).ToDictionary(parameter => parameter.Key);
            // The test expects P0-07's 151 to fall outside its range and P0-10's text not to
            // parse, which leaves only P0-13 importable.
            Assert.Equal((false, false, true), (parameters["P0-07"].CanImport, parameters["P0-10"].CanImport, parameters["P0-13"].CanImport));
            // Rows that cannot be imported stay out of the selection even with
            // SelectDifferentParameters on, so only P0-13 at 6000 remains.
            Assert.Equal(
                [new ParamImportSelection("P0-13", 6000)],
                import.Groups.SelectMany(group => group.GetSelectedParameters()));
        }
        finally
        {
            File.Delete(filePath);
        }
    }

    [Fact]
    public async Task CompareOfADevice_WithItsExportedFile_ReportsOnlyTheParameterChangedSince()
    {
        var host = InverterApplicationHost.CreateDefault();
        var session = await CreateDriveAsync(host, "Drive", ("P0-07", 120));
        var filePath = ExportParameters(session);
        try
        {
            // The device moves to 130 after the export, so the file still holds 120.
            await WriteAsync(session, ("P0-07", 130));
            var compare = new ParameterCompareDialogViewModel(host, session)
            {
                CompareMode = ParameterCompareMode.DeviceVsFile,
                RightFilePath = filePath
            };

            // The steps of the Compare command, whose result notice needs WPF.
            var left = await (dynamic)Call(compare, "BuildLeftSourceAsync");
            // Call returns the Task as object, and the cast to dynamic lets it be awaited and
            // yields the source that RebuildCompareRows takes.
            var right = await (dynamic)Call(compare, "BuildRightSourceAsync");
            // The left source is the device and the right is the file, which is why the row reads
            // 130 on the left and 120 on the right.
            Call(compare, "RebuildCompareRows", left, right);

            // Single with a predicate fails unless exactly one row is marked different, so any
            // other parameter that drifted from the file would fail the test.
            var row = Assert.Single(compare.CompareGroups.SelectMany(group => group.Rows), row => row.IsDifferent);
            Assert.Equal(("P0-07", "130", "120"), (row.Key, row.LeftValue, row.RightValue));
        }
        finally
        {
            File.Delete(filePath);
        }
    }

    [Fact]
    public async Task BatchDownload_OfARecipeFile_AppliesItsValuesToAnOfflineTarget()
    {
        var host = InverterApplicationHost.CreateDefault();
        var source = await CreateDriveAsync(host, "Source", ("P0-07", 120), ("P0-10", 3000));
        var target = await CreateDriveAsync(host, "Target");
        // With onlyDifferent, only the parameters off their defaults are exported as a recipe,
        // here P0-07 and P0-10.
        var filePath = ExportParameters(source, onlyDifferent: true);
        try
        {
            // The dialog's read of a recipe file, and the requests its download sends to each target.
            var groups = BatchDownloadSnapshotBuilder.BuildRecipeFileSnapshots(filePath, target.Catalog)
                .Select(snapshot => new BatchDownloadGroupItemViewModel(snapshot))
                .ToArray();
            // The requests are built against the target's catalog from the group view models as
            // they stand after the file is read.
            var requests = BatchDownloadSelectionBuilder.BuildWriteRequests(target.Catalog, groups);

            var results = await target.WriteParametersAsync(requests);

            // Two successes match the two recipe entries, and the read-backs confirm that the
            // offline runtime now holds 120 and 3000.
            Assert.Equal(2, results.Count(result => result.Success));
            Assert.True(target.Runtime.TryGetActualValue("P0-07", out var rangeB));
            Assert.True(target.Runtime.TryGetActualValue("P0-10", out var presetFrequency));
            Assert.Equal((120L, 3000L), (rangeB, presetFrequency));
        }
        finally
        {
            File.Delete(filePath);
        }
    }

    [Fact]
    public async Task Search_FindsAParameterByKeyAndByName()
    {
        var host = InverterApplicationHost.CreateDefault();
        var session = await CreateDriveAsync(host, "Drive");
        // The page hands the dialog its search over the bound session.
        var search = new ParamSearchDialogViewModel("p0-13", keyword => ParameterSearchResultBuilder.Search(session, keyword));

        // The constructor already runs the search for its initial keyword, and the lower-case
        // "p0-13" still finds P0-13.
        Assert.Equal("P0-13", Assert.Single(search.SearchResults).Key);

        search.Keyword = "预置频率";
        // The search is rerun explicitly after the keyword changes, and the name text is expected
        // to match P0-10 but not P0-13.
        search.ExecuteSearch();

        Assert.Contains(search.SearchResults, result => result.Key == "P0-10");
        Assert.DoesNotContain(search.SearchResults, result => result.Key == "P0-13");
    }

    [Fact]
    public async Task Rows_OfAHexParameter_ShowItsDefaultInHexLikeItsValue()
    {
        var host = InverterApplicationHost.CreateDefault();
        var session = await CreateDriveAsync(host, "Drive");
        session.Catalog.TryGetDefinition("P7-06", out var inputTerminals);

        // The rows the page builds for a group.
        var row = Assert.Single(ParameterRowRuntimeBinder.CreateRows(session, session.SessionId, new ParameterModifiedTimeCache(), [inputTerminals], (_, _, _) => { }));

        // On an untouched drive the value and the default are both zero, and both show as 0x0
        // rather than decimal 0.
        Assert.Equal(("0x0", "0x0"), (row.CurrentValue, row.DefaultValueText));
    }

    /// <summary>
    /// Invokes a non-public instance method by name with the given arguments and returns its result
    /// as object.
    /// </summary>
    private static object Call(object target, string methodName, params object[] arguments) =>
        target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, arguments)!;

    private static async Task<IDeviceSession> CreateDriveAsync(
        InverterApplicationHost host,
        string name,
        params (string Key, long Value)[] changes)
    {
        // Each session gets its own default catalog from the factory.
        var session = host.Sessions.CreateOfflineSession(name, host.CatalogFactory.CreateDefaultCatalog());
        await session.RefreshAsync();
        await WriteAsync(session, changes);
        return session;
    }

    private static async Task WriteAsync(IDeviceSession session, params (string Key, long Value)[] changes)
    {
        // ToArray builds every request before the write is sent, so an unknown key throws
        // KeyNotFoundException and nothing is written.
        var results = await session.WriteParametersAsync(changes
            .Select(change => session.Catalog.TryGetDefinition(change.Key, out var definition)
                ? new ParameterWriteRequest(definition, change.Value)
                : throw new KeyNotFoundException(change.Key))
            .ToArray());
        // Every write must succeed, with the error message shown when one fails; an empty change
        // list writes nothing and passes.
        Assert.All(results, result => Assert.True(result.Success, result.ErrorMessage));
    }

    /// <summary>
    /// The export dialog with every parameter ticked (or those that differ from their defaults),
    /// writing the CSV its Export command saves.
    /// </summary>
    private static string ExportParameters(IDeviceSession session, bool onlyDifferent = false)
    {
        var export = new ParamExportDialogViewModel(
            session.DisplayName,
            ParameterExportNameHelper.BuildAllGroupsFileName(session.DisplayName),
            () => ParameterExportSnapshotBuilder.Build(session, []));
        // Exactly one selection mode is on: either every parameter, or only those that differ from
        // their defaults.
        export.SelectAllParameters = !onlyDifferent;
        export.SelectDifferentParameters = onlyDifferent;
        // The notice and save dialogs of its Export command need WPF.
        var content = (string)typeof(ParamExportDialogViewModel)
            .GetMethod("BuildCsvContent", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [export.Groups.SelectMany(group => group.GetSelectedParameters())])!;
        // The GUID prefix keeps the suggested name while keeping the files of concurrent tests
        // apart.
        var filePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}-{export.SuggestedFileName}");
        // The CSV is written as UTF-8 with a byte order mark.
        File.WriteAllText(filePath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return filePath;
    }
}
