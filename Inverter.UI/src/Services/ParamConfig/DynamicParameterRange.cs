/*
 * Describes the bounds a parameter value may take, each side holding an optional number, its
 * display text and whether it is dynamic. FromDefinition builds a fixed range straight from a
 * catalog definition. The endpoint record names a reference parameter and how a bound is taken
 * from it, and DynamicParameterRangeSide carries one bound on its own.
 */
using System.Globalization;
using Inverter.Core.Parameters;

namespace Inverter.UI.Services.ParamConfig;

internal sealed record DynamicParameterRangeEndpoint(
    string ReferenceParameterKey,
    DynamicParameterRangeEndpointKind Kind,
    string ExpressionText)
{
    /// <summary>
    /// For a plain parameter endpoint the reference key doubles as the expression text.
    /// </summary>
    public static DynamicParameterRangeEndpoint Parameter(string referenceParameterKey)
    {
        return new DynamicParameterRangeEndpoint(
            referenceParameterKey,
            DynamicParameterRangeEndpointKind.Parameter,
            referenceParameterKey);
    }

    public static DynamicParameterRangeEndpoint MaximumMinusParameter(string referenceParameterKey, string expressionText)
    {
        return new DynamicParameterRangeEndpoint(
            referenceParameterKey,
            DynamicParameterRangeEndpointKind.MaximumMinusParameter,
            expressionText);
    }
}

internal sealed record DynamicParameterRange(
    long? MinimumValue,
    string MinimumText,
    bool MinimumIsDynamic,
    long? MaximumValue,
    string MaximumText,
    bool MaximumIsDynamic)
{
    public static DynamicParameterRange FromDefinition(ParameterDefinition definition)
    {
        return new DynamicParameterRange(
            definition.MinimumValue,
            definition.MinimumValue == null ? string.Empty : FormatNumber(definition.MinimumValue.Value, definition.IsHex),
            false,
            definition.MaximumValue,
            definition.MaximumValue == null ? string.Empty : FormatNumber(definition.MaximumValue.Value, definition.IsHex),
            false);
    }

    /// <summary>
    /// Hex values get an uppercase 0x prefix, so 255 becomes "0xFF"; decimal uses the invariant
    /// culture so the text never picks up locale separators.
    /// </summary>
    private static string FormatNumber(long value, bool isHex)
    {
        return isHex ? "0x" + value.ToString("X") : value.ToString(CultureInfo.InvariantCulture);
    }
}

internal sealed record DynamicParameterRangeSide(
    long? Value,
    string Text,
    bool IsDynamic);
