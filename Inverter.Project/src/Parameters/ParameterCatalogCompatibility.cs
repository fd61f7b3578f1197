/*
 * Corrects a parameter catalog for particular device firmware by running each definition once
 * through a fixed chain of key-based rewrites. Definitions are immutable records, so every rewrite
 * makes a new copy with a `with` expression. Before the chain runs, two inputs are computed from
 * the whole catalog: a lookup that lets some keys borrow another key's value range, and a flag set
 * from the descriptor's series and firmware version. Every key comparison ignores case.
 */
namespace Inverter.Project.Parameters;

using System;
using System.Collections.Generic;
using System.Linq;
using Inverter.Core.Parameters;

/// <summary>
/// Adapts the imported parameter catalog to device firmware that deviates from it.
/// </summary>
internal static class ParameterCatalogCompatibility
{
    private const string FrequencyDecimalPointParameterKey = "P0-11";
    private const string MotorIdentificationParameterKey = "P1-35";
    private const string OutputPhaseLossProtectionParameterKey = "P7-40";
    private const string OutputPhaseLossProtectionDescription = "个位：运行中缺相检测\n十位：启动前缺相检测";
    private const string AccelerationTimeUnitParameterKey = "PC-09";
    /// <summary>
    /// Inclusive bounds of the firmware versions that switch off the frequency decimal point
    /// correction.
    /// </summary>
    private const int RestrictedFirmwareVersionMinimum = 3710;
    private const int RestrictedFirmwareVersionMaximum = 3730;

    /// <summary>
    /// Each source key lends its minimum and maximum to every key listed under it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> ReferencedRangeParameterKeys =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["P2-00"] = ["A1-00", "A1-01", "A1-02", "A1-03", "A1-04", "A1-07", "A1-08", "A1-09"],
            ["P3-01"] = ["A1-11", "A1-12", "A1-13", "A1-14", "A1-15"]
        };

    /// <summary>
    /// Keys that borrow a range but have their options cleared, so they show no option list.
    /// </summary>
    private static readonly IReadOnlySet<string> TextEditorParameterKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "A1-11", "A1-12", "A1-13", "A1-14", "A1-15"
    };

    private static readonly IReadOnlyList<ParameterOption> FrequencyDecimalPointOptions =
    [
        new ParameterOption(1, "0.1Hz"),
        new ParameterOption(2, "0.01Hz")
    ];

    private static readonly IReadOnlyList<ParameterOption> MotorIdentificationOptions =
    [
        new ParameterOption(0, "异步电机：无操作"),
        new ParameterOption(1, "异步电机：静态调谐 1（部分参数）"),
        new ParameterOption(2, "异步电机：动态调谐"),
        new ParameterOption(3, "异步电机：静态调谐 2（仅适用于异步电机）"),
        new ParameterOption(10, "同步电机：无操作"),
        new ParameterOption(11, "同步电机：静态调谐 1"),
        new ParameterOption(12, "同步电机：动态调谐")
    ];

    /// <summary>
    /// Applies firmware-specific corrections and returns the corrected definitions.
    /// </summary>
    public static ParameterDefinition[] Apply(ParameterCatalogDescriptor descriptor, IEnumerable<ParameterDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(definitions);

        // The input is materialized once because it is read twice: once to build the range lookup
        // and once to map each definition.
        var catalogDefinitions = definitions.ToArray();
        // The flag is the negation of the restricted check, so an unknown or unparsable version
        // still gets the correction.
        var supportsFrequencyDecimalPointCompatibility = !UsesRestrictedVh5OrVh6Firmware(descriptor);
        var referencedRanges = BuildReferencedRanges(catalogDefinitions);

        return catalogDefinitions
            .Select(definition => NormalizeDefinition(
                definition,
                supportsFrequencyDecimalPointCompatibility,
                referencedRanges))
            .ToArray();
    }

    private static ParameterDefinition NormalizeDefinition(
        ParameterDefinition definition,
        bool supportsFrequencyDecimalPointCompatibility,
        IReadOnlyDictionary<string, ParameterDefinition> referencedRanges)
    {
        // The description and default-value rewrites come before the early returns below, so a
        // definition keeps them even if a later branch returns.
        if (string.Equals(definition.Key, OutputPhaseLossProtectionParameterKey, StringComparison.OrdinalIgnoreCase))
        {
            definition = definition with
            {
                Description = OutputPhaseLossProtectionDescription
            };
        }

        if (string.Equals(definition.Key, AccelerationTimeUnitParameterKey, StringComparison.OrdinalIgnoreCase))
        {
            definition = definition with
            {
                DefaultValue = 2
            };
        }

        // Once a range is borrowed, the method returns here, so the motor and frequency rewrites
        // below never run for a key in the lookup.
        if (referencedRanges.TryGetValue(definition.Key, out var source))
        {
            // The range is copied from the source as it came in, not from its normalized copy.
            var normalized = definition with
            {
                MinimumValue = source.MinimumValue,
                MaximumValue = source.MaximumValue
            };
            // A1-11 to A1-15 lose their options, while A1-00 to A1-09 keep the options they
            // already had.
            return normalized with
            {
                Options = TextEditorParameterKeys.Contains(definition.Key) ? [] : definition.Options
            };
        }

        if (string.Equals(definition.Key, MotorIdentificationParameterKey, StringComparison.OrdinalIgnoreCase))
        {
            return definition with
            {
                Options = MotorIdentificationOptions,
                MinimumValue = 0,
                MaximumValue = 12
            };
        }

        // The frequency option list replaces the catalog's only when the firmware is outside the
        // restricted range.
        if (supportsFrequencyDecimalPointCompatibility &&
            string.Equals(definition.Key, FrequencyDecimalPointParameterKey, StringComparison.OrdinalIgnoreCase))
        {
            return definition with
            {
                Options = FrequencyDecimalPointOptions,
                MinimumValue = 1,
                MaximumValue = 2
            };
        }

        return definition;
    }

    private static IReadOnlyDictionary<string, ParameterDefinition> BuildReferencedRanges(
        IReadOnlyList<ParameterDefinition> definitions)
    {
        // When keys differ only by case or are repeated, the first definition in input order
        // becomes the source.
        var byKey = definitions
            .GroupBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, ParameterDefinition>(StringComparer.OrdinalIgnoreCase);

        foreach (var (sourceKey, targetKeys) in ReferencedRangeParameterKeys)
        {
            // If a source key is absent, its targets get no entry and keep their own ranges.
            if (!byKey.TryGetValue(sourceKey, out var source))
            {
                continue;
            }

            foreach (var targetKey in targetKeys)
            {
                result[targetKey] = source;
            }
        }

        return result;
    }

    private static bool UsesRestrictedVh5OrVh6Firmware(ParameterCatalogDescriptor descriptor)
    {
        // Any series other than the two named, or a version that is not a plain integer, counts as
        // unrestricted.
        if (!IsVh5OrVh6Series(descriptor.Series) ||
            !int.TryParse(descriptor.FirmwareVersion, out var firmwareVersion))
        {
            return false;
        }

        // With series "VH5", version "3720" gives true, while "3731" and "3709" give false.
        return firmwareVersion >= RestrictedFirmwareVersionMinimum &&
               firmwareVersion <= RestrictedFirmwareVersionMaximum;
    }

    /// <summary>
    /// The series string may name several series separated by slashes. For example, "VH3 / vh6"
    /// splits into "VH3" and "vh6", and the second one matches.
    /// </summary>
    private static bool IsVh5OrVh6Series(string series) =>
        series.Split(['/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(item => string.Equals(item, "VH5", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(item, "VH6", StringComparison.OrdinalIgnoreCase));
}
