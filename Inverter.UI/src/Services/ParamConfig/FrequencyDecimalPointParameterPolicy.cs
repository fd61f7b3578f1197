/*
 * Adjusts frequency parameters for a decimal-point mode, where mode 1 scales raw values by 0.1,
 * mode 2 by 0.01, and any other value means no mode. IsAffected selects parameters whose key is in
 * the fixed set and whose unit ends in Hz. The Resolve methods rescale catalog minimum, default
 * and maximum values, and AreRawValuesEquivalent compares values read before and after a mode
 * change. GetReadBackDefinitions lists the affected non-status parameters in address order.
 */
using Inverter.Core.Parameters;

namespace Inverter.UI.Services.ParamConfig;

internal static class FrequencyDecimalPointParameterPolicy
{
    public const string SelectorParameterKey = "P0-11";

    /// <summary>
    /// This key's minimum is scaled up by ten, and its maximum is never rescaled.
    /// </summary>
    private const string MaximumOutputFrequencyParameterKey = "P0-13";

    private static readonly HashSet<string> ParameterKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "P0-09",
        "P0-10",
        "P0-13",
        "P0-15",
        "P0-16",
        "P0-17",
        "P1-04",
        "P4-01",
        "P4-23",
        "P5-01",
        "P5-03",
        "P5-05",
        "P5-08",
        "P5-43",
        "P6-04",
        "P6-05",
        "P6-23",
        "P6-45",
        "P7-03",
        "P7-13",
        "P7-23",
        "PA-07",
        "PC-00",
        "PC-11",
        "PC-12",
        "PC-13",
        "PC-14",
        "PC-15",
        "PC-18",
        "PC-20",
        "PC-22",
        "PC-24",
        "PC-49",
        "PC-55",
        "PC-57",
        "PC-59",
        "PC-76",
        "PC-88",
        "PF-04",
        "PF-06",
        "A2-04",
        "A2-45",
        "A2-46",
        "A2-86",
        "A3-01",
        "A3-02",
        "A3-07",
        "A3-08",
        "A5-08",
        "A5-09",
        "A5-12",
        "A5-13",
        "A6-06",
        "A8-26",
        "A8-34",
        "A8-38",
        "U0-00",
        "U0-01",
        "U0-23",
        "U0-24"
    };

    public static bool IsAffected(ParameterDefinition definition)
    {
        return IsAffected(definition.Key, definition.Unit);
    }

    /// <summary>
    /// Both the key and the Hz unit must match, and a null key is compared as an empty string so it
    /// never matches. Whitespace around the unit is ignored.
    /// </summary>
    public static bool IsAffected(string? parameterKey, string? unit)
    {
        return ParameterKeys.Contains(parameterKey ?? string.Empty)
            && unit!.Trim().EndsWith("Hz", StringComparison.OrdinalIgnoreCase);
    }

    public static bool RequiresReadBack(ParameterDefinition definition)
    {
        return IsAffected(definition) && !ParameterGroupPolicy.IsStatusGroup(definition.Group);
    }

    /// <summary>
    /// Only raw values 1 and 2 are modes; anything else gives null, which the Resolve methods treat
    /// as no rescaling.
    /// </summary>
    public static int? ResolveDecimalPointMode(long value)
    {
        return value is 1 or 2 ? (int)value : null;
    }

    public static double? ResolveDisplayScale(int? decimalPointMode)
    {
        return decimalPointMode switch
        {
            1 => 0.1,
            2 => 0.01,
            _ => null
        };
    }

    public static bool AreRawValuesEquivalent(
        ParameterDefinition definition,
        long valueBeforeModeChange,
        long valueAfterModeChange,
        int? previousDecimalPointMode,
        int? currentDecimalPointMode)
    {
        if (valueBeforeModeChange == valueAfterModeChange)
        {
            return true;
        }

        if (!IsAffected(definition) || previousDecimalPointMode == currentDecimalPointMode)
        {
            return false;
        }

        double? previousScale = ResolveDisplayScale(previousDecimalPointMode);
        double? currentScale = ResolveDisplayScale(currentDecimalPointMode);
        // Compares display values in decimal, so 500 under mode 1 (50.0) equals 5000 under mode 2
        // (50.00). A null scale on either side gives false.
        return previousScale != null &&
               currentScale != null &&
               valueBeforeModeChange * (decimal)previousScale
               == valueAfterModeChange * (decimal)currentScale;
    }

    public static IReadOnlyList<ParameterDefinition> GetReadBackDefinitions(IParameterCatalog catalog)
    {
        return catalog.Definitions
            .Where(RequiresReadBack)
            .OrderBy(definition => definition.Address)
            .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static long? ResolveMinimumValue(
        string? parameterKey,
        string? unit,
        int? decimalPointMode,
        long? sourceMinimumValue)
    {
        if (sourceMinimumValue == null || !IsAffected(parameterKey, unit))
        {
            return sourceMinimumValue;
        }

        // For example, P0-13 with source minimum 500 becomes 5000, which mode 1 divides back to
        // 500 and mode 2 keeps as 5000. Another affected key with minimum 5 gives 1 in mode 1,
        // rounded up from 0.5.
        long resolvedMinimum = string.Equals(
                parameterKey,
                MaximumOutputFrequencyParameterKey,
                StringComparison.OrdinalIgnoreCase)
            ? sourceMinimumValue.Value * 10L
            : sourceMinimumValue.Value;
        return decimalPointMode switch
        {
            1 => DivideByTenAndRoundUp(resolvedMinimum),
            2 => resolvedMinimum,
            _ => sourceMinimumValue
        };
    }

    public static long ResolveDefaultValue(
        string? parameterKey,
        string? unit,
        int? decimalPointMode,
        long sourceDefaultValue)
    {
        // Integer division truncates, so in mode 1 a default of 5005 becomes 500; mode 2 and no
        // mode keep the source value.
        return IsAffected(parameterKey, unit) && decimalPointMode == 1
            ? sourceDefaultValue / 10L
            : sourceDefaultValue;
    }

    public static long? ResolveMaximumValue(
        string? parameterKey,
        string? unit,
        int? decimalPointMode,
        long? sourceMaximumValue)
    {
        if (sourceMaximumValue == null || !IsAffected(parameterKey, unit))
        {
            return sourceMaximumValue;
        }

        if (string.Equals(
                parameterKey,
                MaximumOutputFrequencyParameterKey,
                StringComparison.OrdinalIgnoreCase))
        {
            return sourceMaximumValue;
        }

        // Mode 1 truncates, so a maximum of 59999 becomes 5999.
        return decimalPointMode != 1 ? sourceMaximumValue : sourceMaximumValue.Value / 10L;
    }

    private static long DivideByTenAndRoundUp(long value)
    {
        // Math.DivRem truncates toward zero, so adding one only for a positive remainder yields
        // the ceiling: 15 gives 2, and -15 gives -1.
        long quotient = Math.DivRem(value, 10L, out long remainder);
        return remainder <= 0L ? quotient : quotient + 1L;
    }
}
