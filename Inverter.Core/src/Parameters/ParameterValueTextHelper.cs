/*
 * Converts parameter values between numbers and text. Formatting writes decimal, or uppercase hex
 * with a 0x prefix when the definition's IsHex is set, and shows an option's DisplayText when a
 * value matches one. Parsing reverses this: TryParseValue first matches an option's display text
 * or label, otherwise drops a label after a colon, then hands the rest to TryParseRawValue.
 * ParseRawValueOrDefault and ParseOptionalRawValue use the same raw parser but accept a 0x prefix
 * on decimal parameters too.
 */
namespace Inverter.Core.Parameters;

using System.Globalization;

public static class ParameterValueTextHelper
{
    public static string FormatRawValue(ParameterDefinition definition, long value)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return FormatRawValue(value, definition.IsHex);
    }

    public static string FormatRawValue(long value, bool isHex)
    {
        if (!isHex)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        // Negative values print as 64-bit two's complement, e.g. -1 gives 0xFFFFFFFFFFFFFFFF.
        return $"0x{value:X}";
    }

    public static string FormatDisplayValue(ParameterDefinition definition, long value)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // The first option with an equal Value wins; with no options or no match, the raw text is
        // returned.
        return definition.Options?.FirstOrDefault(item => item.Value == value)?.DisplayText
            ?? FormatRawValue(definition, value);
    }

    public static bool TryParseValue(ParameterDefinition definition, string? valueText, out long value)
    {
        ArgumentNullException.ThrowIfNull(definition);
        value = 0;

        if (string.IsNullOrWhiteSpace(valueText))
        {
            return false;
        }

        var normalized = valueText.Trim();
        if (definition.Options is { Count: > 0 })
        {
            var option = definition.Options.FirstOrDefault(option =>
                string.Equals(option.DisplayText, normalized, StringComparison.OrdinalIgnoreCase)
                || string.Equals(option.Label, normalized, StringComparison.OrdinalIgnoreCase));
            if (option is not null)
            {
                value = option.Value;
                return true;
            }

            // Text such as "3: Stop" that matched no option is cut to "3"; the ASCII colon is
            // tried before the full-width one.
            var separatorIndex = normalized.IndexOf(':');
            if (separatorIndex < 0)
            {
                separatorIndex = normalized.IndexOf('：');
            }

            if (separatorIndex >= 0)
            {
                normalized = normalized[..separatorIndex].Trim();
            }
        }

        // No allowHexPrefix here, so "0x..." is rejected for decimal parameters even though the
        // lenient parsers accept it.
        return TryParseRawValue(normalized, definition.IsHex, out value);
    }

    public static long ParseRawValueOrDefault(string? valueText, bool isHex, long defaultValue = 0)
    {
        return TryParseRawValue(valueText, isHex, out var value, allowHexPrefix: true)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// Blank or unparseable text yields null rather than a substituted default.
    /// </summary>
    public static long? ParseOptionalRawValue(string? valueText, bool isHex)
    {
        if (string.IsNullOrWhiteSpace(valueText))
        {
            return null;
        }

        return TryParseRawValue(valueText, isHex, out var value, allowHexPrefix: true)
            ? value
            : null;
    }

    public static bool TryParseRawValue(string? valueText, bool isHex, out long value, bool allowHexPrefix = false)
    {
        value = 0;

        if (string.IsNullOrWhiteSpace(valueText))
        {
            return false;
        }

        var normalized = valueText.Trim();
        var hasHexPrefix = normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (hasHexPrefix)
        {
            // With allowHexPrefix, a decimal parameter's "0x1A" is parsed as hex and gives 26.
            if (!isHex && !allowHexPrefix)
            {
                return false;
            }

            normalized = normalized[2..];
        }

        // HexNumber accepts no sign or prefix, so "0x" alone or "0x-1" fails, and sixteen F digits
        // parse as -1.
        return isHex || hasHexPrefix
            ? long.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
            : long.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
