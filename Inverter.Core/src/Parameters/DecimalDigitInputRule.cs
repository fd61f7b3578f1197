/*
 * Builds a typing rule from a parameter's option list when every option is spelled as a
 * fixed-width run of digits. It then checks typed text against those exact spellings and formats
 * values back into them. TryCreate must succeed before any other member is used, and the rule's
 * sets do not change after that.
 */
using System.Globalization;

namespace Inverter.Core.Parameters;

public sealed class DecimalDigitInputRule
{
    private readonly HashSet<long> _allowedValues;
    private readonly HashSet<string> _allowedTexts;
    /// <summary>
    /// Maps each allowed value to its padded spelling, so with option text "05" and Value 5 the
    /// value 5 maps to "05".
    /// </summary>
    private readonly IReadOnlyDictionary<long, string> _displayTexts;

    private DecimalDigitInputRule(
        int length,
        HashSet<long> allowedValues,
        HashSet<string> allowedTexts,
        IReadOnlyDictionary<long, string> displayTexts)
    {
        Length = length;
        _allowedValues = allowedValues;
        _allowedTexts = allowedTexts;
        _displayTexts = displayTexts;
    }

    public int Length { get; }

    /// <summary>
    /// Returns false for a null or empty list. It also returns false if any option's trimmed text
    /// is blank, holds a non-digit, differs in width from the first option's text, overflows long,
    /// or parses to a number other than that option's Value. For example, texts "01" and "10" with
    /// Values 1 and 10 give a Length of 2.
    /// </summary>
    public static bool TryCreate(IReadOnlyList<ParameterOption>? options, out DecimalDigitInputRule? rule)
    {
        rule = null;
        if (options is null || options.Count == 0)
        {
            return false;
        }

        string? firstText = options[0].ValueText?.Trim();
        if (string.IsNullOrWhiteSpace(firstText) || firstText.Any(character => !char.IsDigit(character)))
        {
            return false;
        }

        int length = firstText.Length;
        HashSet<long> allowedValues = [];
        HashSet<string> allowedTexts = new(StringComparer.Ordinal);
        Dictionary<long, string> displayTexts = [];
        foreach (ParameterOption option in options)
        {
            string? valueText = option.ValueText?.Trim();
            if (string.IsNullOrWhiteSpace(valueText) ||
                valueText.Length != length ||
                valueText.Any(character => !char.IsDigit(character)) ||
                !long.TryParse(valueText, NumberStyles.None, CultureInfo.InvariantCulture, out long parsedValue) ||
                parsedValue != option.Value)
            {
                return false;
            }

            allowedValues.Add(option.Value);
            allowedTexts.Add(valueText);
            displayTexts[option.Value] = valueText;
        }

        rule = new DecimalDigitInputRule(length, allowedValues, allowedTexts, displayTexts);
        return true;
    }

    /// <summary>
    /// Accepts only an exact allowed spelling after trimming. With option text "05", the input "5"
    /// is rejected even though it parses as a number.
    /// </summary>
    public bool TryParse(string? text, out long value)
    {
        value = 0;
        string? normalized = text?.Trim();
        return !string.IsNullOrWhiteSpace(normalized) &&
               _allowedTexts.Contains(normalized) &&
               long.TryParse(normalized, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Checks text while it is still being typed. Empty text passes, and so does any digit prefix
    /// of an allowed spelling: with "05" allowed, "0" passes and "6" fails.
    /// </summary>
    public bool IsPotentialText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        return text.Length <= Length &&
               text.All(char.IsDigit) &&
               _allowedTexts.Any(valueText => valueText.StartsWith(text, StringComparison.Ordinal));
    }

    public bool IsValidValue(long value) => _allowedValues.Contains(value);

    /// <summary>
    /// Values outside the option list fall back to plain invariant-culture digits with no padding.
    /// </summary>
    public string Format(long value) =>
        _displayTexts.TryGetValue(value, out string? displayText)
            ? displayText
            : value.ToString(CultureInfo.InvariantCulture);
}
