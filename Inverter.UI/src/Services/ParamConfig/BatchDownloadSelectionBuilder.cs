/*
 * Turns parameters selected in batch-download groups into write requests against a source catalog,
 * and decides whether a target device matches a source. BuildWriteRequests flattens each group's
 * selected parameters and passes each through BuildWriteRequest.
 */
using Inverter.Core.Devices;
using Inverter.Core.Parameters;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.ParamConfig;

internal static class BatchDownloadSelectionBuilder
{
    public static IReadOnlyList<ParameterWriteRequest> BuildWriteRequests(
        IParameterCatalog? sourceCatalog,
        IEnumerable<BatchDownloadGroupItemViewModel> groups)
    {
        // Without a source catalog no definitions can be looked up, so an empty list is returned
        // instead of an error.
        if (sourceCatalog is null)
        {
            return [];
        }

        // The Where and Cast drop null results and narrow the nullable type, and ToArray runs the
        // selection at once.
        return groups
            .SelectMany(group => group.GetSelectedParameters())
            .Select(parameter => BuildWriteRequest(sourceCatalog, parameter))
            .Where(request => request is not null)
            .Cast<ParameterWriteRequest>()
            .ToArray();
    }

    /// <summary>
    /// A target matches only on the same model name and firmware version (both case-insensitive)
    /// and the same power section. The batch download and the parameter copy offer only matching
    /// devices as targets.
    /// </summary>
    public static bool IsTargetDeviceMatched(DeviceIdentity sourceIdentity, DeviceIdentity targetIdentity)
    {
        return string.Equals(targetIdentity.ModelName, sourceIdentity.ModelName, StringComparison.OrdinalIgnoreCase)
            && targetIdentity.PowerSection == sourceIdentity.PowerSection
            && string.Equals(targetIdentity.FirmwareVersion, sourceIdentity.FirmwareVersion, StringComparison.OrdinalIgnoreCase);
    }

    private static ParameterWriteRequest? BuildWriteRequest(
        IParameterCatalog sourceCatalog,
        BatchDownloadParameterItemViewModel parameter)
    {
        // A parameter is skipped if its key is unknown, its definition is null, or its
        // NumericValue is null; such parameters drop out without error.
        if (!sourceCatalog.TryGetDefinition(parameter.Key, out var definition) ||
            definition is null ||
            !parameter.NumericValue.HasValue)
        {
            return null;
        }

        return new ParameterWriteRequest(definition, parameter.NumericValue.Value);
    }
}
