/*
 * Builds grouped, ordered parameter snapshots for batch download from one of three sources: a live
 * device session, a dictionary of saved project values, or a recipe CSV file. All three public
 * builders run the same pipeline. They keep only catalog definitions in function groups and group
 * them by group name, ignoring case. Groups are ordered by their lowest address, then by name, and
 * parameters within a group by address, then key. The private per-source builders differ only in
 * where the value comes from and how the value text and the two trailing flags are derived.
 */
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Localization;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.ParamConfig;

internal static class BatchDownloadSnapshotBuilder
{
    /// <summary>
    /// The live runtime value is used when the runtime has one; otherwise the definition's default
    /// is used, so every function-group definition in the catalog yields a snapshot.
    /// </summary>
    public static IReadOnlyList<BatchDownloadGroupSnapshot> BuildSessionSnapshots(IDeviceSession session)
    {
        // Because grouping ignores case, "Motor" and "motor" land in one group, whose key is
        // whichever spelling appears first. A group with a minimum address of 5 sorts before one
        // whose minimum is 10, whatever their names.
        return session.Catalog.Definitions
            .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group))
            .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Min(definition => definition.Address))
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new BatchDownloadGroupSnapshot(
                group.Key,
                ParameterExportNameHelper.BuildGroupDisplayName(group.Key),
                group.OrderBy(definition => definition.Address)
                     .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                     .Select(definition => BuildSessionParameterSnapshot(session, definition))
                     .ToArray()))
            .Where(group => group.Parameters.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// Only definitions whose key is present in the saved dictionary are included, so catalog
    /// parameters missing from the saved project are dropped, not defaulted.
    /// </summary>
    public static IReadOnlyList<BatchDownloadGroupSnapshot> BuildSavedProjectSnapshots(
        IParameterCatalog catalog,
        IReadOnlyDictionary<string, long> savedActualValues)
    {
        // The ContainsKey check in the filter is what makes the indexer lookup in the Select below
        // succeed, since both use the caller's dictionary comparer.
        return catalog.Definitions
            .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group) &&
                                 savedActualValues.ContainsKey(definition.Key))
            .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Min(definition => definition.Address))
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new BatchDownloadGroupSnapshot(
                group.Key,
                ParameterExportNameHelper.BuildGroupDisplayName(group.Key),
                group.OrderBy(definition => definition.Address)
                     .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                     .Select(definition => BuildSavedProjectParameterSnapshot(definition, savedActualValues[definition.Key]))
                     .ToArray()))
            .Where(group => group.Parameters.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// Only catalog keys that appear in the file are included; entries in the file for unknown keys
    /// are ignored.
    /// </summary>
    public static IReadOnlyList<BatchDownloadGroupSnapshot> BuildRecipeFileSnapshots(
        string filePath,
        IParameterCatalog catalog)
    {
        var importEntries = ReadImportEntries(filePath);
        // An empty read returns at once, before scanning the catalog.
        if (importEntries.Count == 0)
        {
            return Array.Empty<BatchDownloadGroupSnapshot>();
        }

        return catalog.Definitions
            .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group) &&
                                 importEntries.ContainsKey(definition.Key))
            .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Min(definition => definition.Address))
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new BatchDownloadGroupSnapshot(
                group.Key,
                ParameterExportNameHelper.BuildGroupDisplayName(group.Key),
                group.OrderBy(definition => definition.Address)
                     .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                     .Select(definition => BuildRecipeFileParameterSnapshot(definition, importEntries[definition.Key]))
                     .ToArray()))
            .Where(group => group.Parameters.Count > 0)
            .ToArray();
    }

    private static BatchDownloadParameterSnapshot BuildSessionParameterSnapshot(
        IDeviceSession session,
        ParameterDefinition definition)
    {
        // The changed flag below compares against the default, so a fallback to the default always
        // reports as unchanged. Both trailing flags are fixed to true for live values.
        var value = session.Runtime.TryGetActualValue(definition.Key, out var actual) ? actual : definition.DefaultValue;
        var localization = ParameterLocalizationService.Instance;
        return new BatchDownloadParameterSnapshot(
            definition.Key,
            definition.Group,
            localization.GetDisplayName(definition),
            FormatParameterValue(definition, value),
            FormatParameterValue(definition, definition.DefaultValue),
            value,
            value != definition.DefaultValue,
            true,
            true);
    }

    private static BatchDownloadParameterSnapshot BuildRecipeFileParameterSnapshot(
        ParameterDefinition definition,
        string valueText)
    {
        var localization = ParameterLocalizationService.Instance;
        // Text that cannot be parsed is kept verbatim as the edit text, with a null value, changed
        // set to false and both trailing flags false. Text that parses is reformatted, so
        // equivalent inputs display the same way.
        var hasNumericValue = localization.TryParseDisplayValue(definition, valueText, out var numericValue);
        // A parsed value outside the definition's bounds still keeps its value and changed flag,
        // but both trailing flags become false.
        var hasValidRange = hasNumericValue && IsWithinRange(definition, numericValue);
        var editValueText = hasNumericValue
            ? FormatParameterValue(definition, numericValue)
            : valueText;
        return new BatchDownloadParameterSnapshot(
            definition.Key,
            definition.Group,
            localization.GetDisplayName(definition),
            editValueText,
            FormatParameterValue(definition, definition.DefaultValue),
            hasNumericValue ? numericValue : null,
            hasNumericValue && numericValue != definition.DefaultValue,
            hasValidRange,
            hasValidRange);
    }

    private static BatchDownloadParameterSnapshot BuildSavedProjectParameterSnapshot(
        ParameterDefinition definition,
        long savedValue)
    {
        // Both trailing flags require a read-write definition and a saved value within its bounds;
        // a read-only parameter gets false even when its value is in range.
        var editable = definition.Access == ParameterAccess.ReadWrite && IsWithinRange(definition, savedValue);
        var localization = ParameterLocalizationService.Instance;
        return new BatchDownloadParameterSnapshot(
            definition.Key,
            definition.Group,
            localization.GetDisplayName(definition),
            FormatParameterValue(definition, savedValue),
            FormatParameterValue(definition, definition.DefaultValue),
            savedValue,
            savedValue != definition.DefaultValue,
            editable,
            editable);
    }

    /// <summary>
    /// Passes two lists of accepted header names, one containing "Key" and "Parameter" and one
    /// containing "ImportValue" and "CurrentValue" variants, so files with any of these headers can
    /// be read.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadImportEntries(string filePath)
    {
        return ParameterCsvHelper.ReadEntries(
            filePath,
            ["参数", "Key", "Parameter"],
            ["导入值", "当前值", "ImportValue", "CurrentValue", "Current Value"]);
    }

    private static string FormatParameterValue(ParameterDefinition definition, long value)
    {
        return ParameterLocalizationService.Instance.GetDisplayValue(definition, value);
    }

    /// <summary>
    /// Both bounds are inclusive, and a missing bound means that side is open. With minimum 0 and
    /// maximum 100, -1 gives false, while 0 and 100 give true.
    /// </summary>
    private static bool IsWithinRange(ParameterDefinition definition, long value)
    {
        if (definition.MinimumValue.HasValue && value < definition.MinimumValue.Value)
        {
            return false;
        }

        return !definition.MaximumValue.HasValue || value <= definition.MaximumValue.Value;
    }
}
