/*
 * Translates parameter names, descriptions, units, option labels and group titles into the current
 * UI language, and converts option values to and from display text. Text requests go through
 * TranslateExact, which asks XmlLanguageTextProvider for English while English display is active
 * and otherwise UiLanguageService. TranslateCompositeDescription first tries the whole text, then
 * splits it on line breaks and semicolons and translates each piece, including "number: label"
 * option pieces and "prefix: suffix" pieces. Group titles come from ParameterLanguagePack.xml,
 * which the lazy loaders read into dictionaries on first use. Each loader returns an empty
 * dictionary if the file is missing or cannot be read.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Inverter.Core.Parameters;

namespace Inverter.UI.Localization
{
    public sealed class ParameterLocalizationService
    {
        /// <summary>
        /// All three loaders look up this one file name through ResolveConfigFilePath, and each of
        /// them reads and parses the file on its own.
        /// </summary>
        private const string ParameterLanguagePackFileName = "ParameterLanguagePack.xml";

        /// <summary>
        /// Matches option text such as "3: Run" or "0x1F：Stop", with either an ASCII or a
        /// full-width colon. For "0x1F: a", the decimal branch first matches only "0" and then
        /// fails at 'x', so the regex falls back to the hex branch. The label group is lazy, and
        /// the trailing \s* drops end spaces from it.
        /// </summary>
        private static readonly Regex OptionPrefixPattern = new(
            "^\\s*(?<number>[+-]?\\d+|0[xX][0-9a-fA-F]+)\\s*[:：]\\s*(?<label>.+?)\\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Keyed by the parameter Key attribute, ignoring case. Each entry holds per-language
        /// display names, descriptions and option labels.
        /// </summary>
        private readonly Lazy<IReadOnlyDictionary<string, ParameterLocalizationEntry>> _parameterEntries;
        /// <summary>
        /// Maps a group Key, ignoring case, to its per-language title values from the Groups/Group
        /// elements.
        /// </summary>
        private readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> _groupEntries;
        /// <summary>
        /// Maps Chinese source text, compared ordinally, to its zh-CN, zh-CHS and en-US strings
        /// taken from the LanguagePackage items.
        /// </summary>
        private readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> _termEntries;

        /// <summary>
        /// Only sets up the Lazy loaders, so no file is touched until a dictionary is first needed.
        /// The default Lazy mode runs each loader once, even if several threads ask for it at the
        /// same moment.
        /// </summary>
        private ParameterLocalizationService()
        {
            _parameterEntries = new Lazy<IReadOnlyDictionary<string, ParameterLocalizationEntry>>(LoadParameterEntries);
            _groupEntries = new Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>>(LoadGroupEntries);
            _termEntries = new Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>>(LoadTermEntries);
        }

        /// <summary>
        /// The private constructor makes this the only instance, so all callers share the same
        /// cached dictionaries.
        /// </summary>
        public static ParameterLocalizationService Instance { get; } = new();

        /// <summary>
        /// A non-null fallbackText wins over the definition's DisplayName. Both values go through
        /// exact translation only and are never split into pieces.
        /// </summary>
        public string GetDisplayName(ParameterDefinition? definition, string? fallbackText = null)
        {
            return TranslateExact(fallbackText ?? definition?.DisplayName);
        }

        /// <summary>
        /// Descriptions use composite translation, so multi-line or semicolon-separated text is
        /// translated piece by piece. A null or blank input gives an empty string when not in
        /// English mode, and also gives one in English mode.
        /// </summary>
        public string GetDescription(ParameterDefinition? definition, string? fallbackText = null)
        {
            return TranslateCompositeDescription(fallbackText ?? definition?.Description);
        }

        /// <summary>
        /// A blank or null unit returns an empty string.
        /// </summary>
        public string GetUnit(ParameterDefinition? definition, string? fallbackText = null)
        {
            var text = fallbackText ?? definition?.Unit;
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Each line of the trimmed unit is translated on its own. The lines are then joined
            // with the platform newline, so "A\r\nB" and "A\nB" give the same output.
            var lines = Regex.Split(text.Trim(), @"\r\n|\n")
                .Select(TranslateExact)
                .ToArray();
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Looks the value up among the localized options. When several options share a value, the
        /// first one wins. With no match, the helper's raw formatting is used.
        /// </summary>
        public string GetDisplayValue(ParameterDefinition definition, long value)
        {
            ArgumentNullException.ThrowIfNull(definition);

            // The options are re-localized on every call, so the result follows any change of
            // display language.
            var option = LocalizeOptions(definition).FirstOrDefault(candidate => candidate.Value == value);
            return option?.DisplayText ?? ParameterValueTextHelper.FormatRawValue(definition, value);
        }

        /// <summary>
        /// Tries the trimmed text against each localized option first, then hands the untouched
        /// valueText to ParameterValueTextHelper.TryParseValue. That handler also receives null or
        /// blank input.
        /// </summary>
        public bool TryParseDisplayValue(ParameterDefinition definition, string? valueText, out long value)
        {
            ArgumentNullException.ThrowIfNull(definition);

            if (!string.IsNullOrWhiteSpace(valueText))
            {
                var normalizedText = valueText.Trim();
                // Accepts either the option's DisplayText or its Label, ignoring case. So both the
                // localized label and the full display form parse back to the same value.
                var option = LocalizeOptions(definition)
                    .FirstOrDefault(candidate => string.Equals(candidate.DisplayText, normalizedText, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.Label, normalizedText, StringComparison.OrdinalIgnoreCase));
                if (option != null)
                {
                    value = option.Value;
                    return true;
                }
            }

            return ParameterValueTextHelper.TryParseValue(definition, valueText, out value);
        }

        /// <summary>
        /// Returns new ParameterOption objects that keep Value and ValueText and carry a translated
        /// Label; the source list is left unchanged. The result depends only on options. A null or
        /// empty list gives an empty array.
        /// </summary>
        public IReadOnlyList<ParameterOption> LocalizeOptions(
            string? parameterKey,
            IReadOnlyList<ParameterOption>? options,
            string? parameterSourceText = null)
        {
            if (options == null || options.Count == 0)
            {
                return Array.Empty<ParameterOption>();
            }

            // Labels go through composite description translation. A label like "1: a; 2: b" is
            // translated per segment, and option-prefix handling applies to each segment.
            return options
                .Select(option => new ParameterOption(option.Value, TranslateCompositeDescription(option.Label), option.ValueText))
                .ToArray();
        }

        /// <summary>
        /// An explicit options list replaces the definition's own Options. With a null definition
        /// and no options, the result is empty.
        /// </summary>
        public IReadOnlyList<ParameterOption> LocalizeOptions(ParameterDefinition? definition, IReadOnlyList<ParameterOption>? options = null)
        {
            return LocalizeOptions(parameterKey: null, options: options ?? definition?.Options, parameterSourceText: null);
        }

        /// <summary>
        /// In English display mode, the XML provider's en-US result is used only when it differs
        /// from the trimmed source. Otherwise the text falls through to
        /// UiLanguageService.Translate, which is also the only path in other languages.
        /// </summary>
        private static string TranslateExact(string? sourceText)
        {
            if (!string.IsNullOrWhiteSpace(sourceText) && IsEnglishDisplayLanguage())
            {
                var xmlEnglishText = XmlLanguageTextProvider.Instance.Translate(sourceText, "en-US");
                // An unchanged result means "no English entry", so the comparison is ordinal
                // against the trimmed source rather than against the raw input.
                if (!string.Equals(xmlEnglishText, sourceText.Trim(), StringComparison.Ordinal))
                {
                    return xmlEnglishText;
                }
            }

            return UiLanguageService.Instance.Translate(sourceText);
        }

        /// <summary>
        /// English mode is on if the UI service says so, or if the operating system's UI culture is
        /// English, even when the UI service is set to another language.
        /// </summary>
        private static bool IsEnglishDisplayLanguage()
        {
            return UiLanguageService.Instance.IsEnglish
                || string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "en", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries these in order: translating the label alone and keeping the number prefix,
        /// translating the whole text, then four colon spellings of "number colon label". It
        /// returns the trimmed input if none of them changes. For "0：A" where A translates to B,
        /// the result is "0: B", rebuilt with an ASCII colon.
        /// </summary>
        private static string TranslateOptionLabel(string sourceText)
        {
            var normalizedText = sourceText?.Trim() ?? string.Empty;
            var prefixMatch = OptionPrefixPattern.Match(normalizedText);

            if (prefixMatch.Success)
            {
                var label = prefixMatch.Groups["label"].Value.Trim();
                var translatedLabel = TranslateExact(label);
                if (!string.Equals(translatedLabel, label, StringComparison.Ordinal))
                {
                    return $"{prefixMatch.Groups["number"].Value}: {translatedLabel}";
                }
            }

            // Reached when there is no prefix match or the label alone did not translate. A pack
            // entry keyed by the full text, prefix included, is still found here.
            var wholeTranslated = TranslateExact(normalizedText);
            if (!string.Equals(wholeTranslated, normalizedText, StringComparison.Ordinal))
            {
                return wholeTranslated;
            }

            // Without a prefix match, wholeTranslated is equal to normalizedText at this point, so
            // the trimmed input comes back.
            if (!prefixMatch.Success)
            {
                return wholeTranslated;
            }

            var anchoredLabel = prefixMatch.Groups["label"].Value.Trim();
            var anchoredNumber = prefixMatch.Groups["number"].Value;
            // The pack may key the same option with a full-width or ASCII colon, with or without a
            // space. Each spelling is tried until one translates.
            var anchoredCandidates = new[]
            {
                $"{anchoredNumber} ：{anchoredLabel}",
                $"{anchoredNumber}：{anchoredLabel}",
                $"{anchoredNumber}: {anchoredLabel}",
                $"{anchoredNumber}:{anchoredLabel}"
            };

            foreach (var candidate in anchoredCandidates)
            {
                var translated = TranslateExact(candidate);
                if (!string.Equals(translated, candidate, StringComparison.Ordinal))
                {
                    return translated;
                }
            }

            return normalizedText;
        }

        /// <summary>
        /// Outside English mode, the input is only trimmed, so non-English displays never receive
        /// split or rejoined text.
        /// </summary>
        private static string TranslateCompositeDescription(string? sourceText)
        {
            if (string.IsNullOrWhiteSpace(sourceText) || !IsEnglishDisplayLanguage())
            {
                return sourceText?.Trim() ?? string.Empty;
            }

            var normalizedText = sourceText.Trim();
            var wholeTranslated = TranslateExact(normalizedText);
            if (!string.Equals(wholeTranslated, normalizedText, StringComparison.Ordinal))
            {
                return wholeTranslated;
            }

            // The capturing group makes Regex.Split keep each separator as its own array element.
            // "\r\n" is listed first so it is not split into two breaks. For example, "a;b\nc"
            // becomes ["a", ";", "b", "\n", "c"].
            var segments = Regex.Split(normalizedText, @"(\r\n|\n|；|;)");
            for (var index = 0; index < segments.Length; index++)
            {
                var segment = segments[index];
                // Separators are normalised. Either semicolon becomes "; " and either line break
                // becomes Environment.NewLine, so "a；b" comes out as "A; B".
                if (segment is "\r\n" or "\n" or "；" or ";")
                {
                    segments[index] = segment is "；" or ";" ? "; " : Environment.NewLine;
                    continue;
                }

                segments[index] = TranslateDescriptionSegment(segment);
            }

            // Whitespace-only segments became empty strings. The final Trim removes separator
            // spacing or newlines left at the ends.
            return string.Concat(segments).Trim();
        }

        /// <summary>
        /// Tries option-label translation first, then exact translation. After that it splits at
        /// the first ASCII or full-width colon and translates the prefix and suffix separately.
        /// </summary>
        private static string TranslateDescriptionSegment(string sourceText)
        {
            var normalizedText = sourceText.Trim();
            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                return string.Empty;
            }

            var translatedSegment = TranslateOptionLabel(normalizedText);
            if (!string.Equals(translatedSegment, normalizedText, StringComparison.Ordinal))
            {
                return translatedSegment;
            }

            var translated = TranslateExact(normalizedText);
            if (!string.Equals(translated, normalizedText, StringComparison.Ordinal))
            {
                return translated;
            }

            // A result of 0 (a leading colon) is treated like -1 (no colon), so the segment is
            // returned unchanged instead of being split with an empty prefix.
            var separatorIndex = normalizedText.IndexOfAny(['：', ':']);
            if (separatorIndex <= 0)
            {
                return normalizedText;
            }

            // For "X：Y", the prefix "X" and suffix "Y" are translated independently and joined as
            // "X': Y'" with an ASCII colon. A trailing colon with nothing after it gives "X':".
            var prefix = normalizedText[..separatorIndex].Trim();
            var suffix = normalizedText[(separatorIndex + 1)..].Trim();
            var localizedPrefix = TranslateExact(prefix);
            if (string.IsNullOrWhiteSpace(suffix))
            {
                return $"{localizedPrefix}:";
            }

            var localizedSuffix = TranslateExact(suffix);
            return $"{localizedPrefix}: {localizedSuffix}";
        }

        /// <summary>
        /// Tries, in order: a term whose Chinese key starts with the group code followed by "组 ",
        /// then a dedicated Groups entry, then a built-in title in English or Chinese.
        /// </summary>
        public string GetGroupDisplayTitle(string? group)
        {
            // The code is trimmed and upper-cased, so "p0" and " P0 " both look up "P0".
            var normalizedGroup = string.IsNullOrWhiteSpace(group) ? string.Empty : group.Trim().ToUpperInvariant();
            var currentLanguageCode = UiLanguageService.Instance.CurrentLanguageCode;
            var groupSourcePrefix = normalizedGroup + "组 ";

            // The term dictionary is a plain Dictionary, so "first" follows its enumeration order.
            // With an empty group, the prefix is just "组 ", and a term starting with it can still
            // match.
            var sourceEntry = _termEntries.Value.FirstOrDefault(entry =>
                entry.Key.StartsWith(groupSourcePrefix, StringComparison.OrdinalIgnoreCase));
            // A default KeyValuePair has a null Key, which this check uses to detect that no term
            // matched.
            if (!string.IsNullOrWhiteSpace(sourceEntry.Key)
                && TryResolveLocalizedValue(sourceEntry.Value, currentLanguageCode, out var sourceLocalizedText))
            {
                return sourceLocalizedText;
            }

            if (!string.IsNullOrWhiteSpace(normalizedGroup)
                && _groupEntries.Value.TryGetValue(normalizedGroup, out var dedicatedValues)
                && TryResolveLocalizedValue(dedicatedValues, currentLanguageCode, out var localizedText))
            {
                return localizedText;
            }

            // A blank group skips the dedicated lookup above and gets a generic title chosen only
            // by the language code's "en" prefix.
            if (string.IsNullOrWhiteSpace(normalizedGroup))
            {
                return currentLanguageCode.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                    ? "Parameter Group"
                    : "参数组";
            }

            return currentLanguageCode.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                ? normalizedGroup + " Parameter Group"
                : normalizedGroup + "组 参数组";
        }

        /// <summary>
        /// Lookup order is: the per-parameter entry (only when the source text matches), then the
        /// term dictionary by exact trimmed fallback, then the XML provider. A blank fallback stops
        /// after the first step and returns an empty string.
        /// </summary>
        private string ResolveParameterText(
            string? parameterKey,
            string? parameterSourceText,
            string? fallbackText,
            Func<ParameterLocalizationEntry, IReadOnlyDictionary<string, string>> selector)
        {
            var normalizedFallback = string.IsNullOrWhiteSpace(fallbackText) ? string.Empty : fallbackText.Trim();
            var currentLanguageCode = UiLanguageService.Instance.CurrentLanguageCode;
            if (!string.IsNullOrWhiteSpace(parameterKey)
                && _parameterEntries.Value.TryGetValue(parameterKey, out var entry)
                && EntryMatchesSource(entry, parameterSourceText)
                && TryResolveLocalizedValue(selector(entry), currentLanguageCode, out var localizedText))
            {
                return localizedText;
            }

            if (string.IsNullOrWhiteSpace(normalizedFallback))
            {
                return string.Empty;
            }

            if (_termEntries.Value.TryGetValue(normalizedFallback, out var termValues)
                && TryResolveLocalizedValue(termValues, currentLanguageCode, out var termText))
            {
                return termText;
            }

            return XmlLanguageTextProvider.Instance.Translate(normalizedFallback, currentLanguageCode);
        }

        /// <summary>
        /// Same order as ResolveParameterText, keyed by the option's numeric value. There is no
        /// early return on a blank fallback. The term dictionary never holds blank keys, so such a
        /// fallback goes straight to the XML provider.
        /// </summary>
        private string ResolveOptionLabel(
            string? parameterKey,
            string? parameterSourceText,
            long optionValue,
            string? fallbackLabel)
        {
            var normalizedFallback = string.IsNullOrWhiteSpace(fallbackLabel) ? string.Empty : fallbackLabel.Trim();
            var currentLanguageCode = UiLanguageService.Instance.CurrentLanguageCode;
            if (!string.IsNullOrWhiteSpace(parameterKey)
                && _parameterEntries.Value.TryGetValue(parameterKey, out var entry)
                && EntryMatchesSource(entry, parameterSourceText)
                && entry.OptionLabels.TryGetValue(optionValue, out var labelValues)
                && TryResolveLocalizedValue(labelValues, currentLanguageCode, out var localizedText))
            {
                return localizedText;
            }

            if (_termEntries.Value.TryGetValue(normalizedFallback, out var termValues)
                && TryResolveLocalizedValue(termValues, currentLanguageCode, out var termText))
            {
                return termText;
            }

            return XmlLanguageTextProvider.Instance.Translate(normalizedFallback, currentLanguageCode);
        }

        /// <summary>
        /// An entry without SourceText, or a call without source text, always matches. Otherwise
        /// the trimmed caller text must equal the stored text exactly, case included.
        /// </summary>
        private static bool EntryMatchesSource(ParameterLocalizationEntry entry, string? parameterSourceText)
        {
            if (string.IsNullOrWhiteSpace(entry.SourceText) || string.IsNullOrWhiteSpace(parameterSourceText))
            {
                return true;
            }

            var normalizedSourceText = parameterSourceText.Trim();
            return string.Equals(entry.SourceText, normalizedSourceText, StringComparison.Ordinal);
        }

        /// <summary>
        /// Resolves in three steps: the exact code, then the code's language family, then a
        /// case-insensitive scan of the keys. Blank values count as missing at every step. For
        /// example, "en-GB" with only an "en-US" value resolves through the second step.
        /// </summary>
        private static bool TryResolveLocalizedValue(
            IReadOnlyDictionary<string, string> values,
            string languageCode,
            out string localizedText)
        {
            if (values.TryGetValue(languageCode, out var exactValue) && !string.IsNullOrWhiteSpace(exactValue))
            {
                localizedText = exactValue;
                return true;
            }

            // Any "zh…" code maps to "zh-CN" and any "en…" code maps to "en-US". Other languages
            // have no family fallback.
            var normalizedLanguageCode = languageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? "zh-CN"
                : languageCode.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                    ? "en-US"
                    : string.Empty;

            if (!string.IsNullOrWhiteSpace(normalizedLanguageCode)
                && values.TryGetValue(normalizedLanguageCode, out var normalizedValue)
                && !string.IsNullOrWhiteSpace(normalizedValue))
            {
                localizedText = normalizedValue;
                return true;
            }

            // This scan covers dictionaries built with a case-sensitive comparer, where the first
            // lookup would miss "EN-us" against "en-US".
            var entry = values.FirstOrDefault(pair => string.Equals(pair.Key, languageCode, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(pair.Value));
            if (!string.IsNullOrWhiteSpace(entry.Value))
            {
                localizedText = entry.Value;
                return true;
            }

            localizedText = string.Empty;
            return false;
        }

        /// <summary>
        /// Any exception while loading discards entries already read and yields an empty
        /// dictionary, so a malformed file acts like a missing one.
        /// </summary>
        private static IReadOnlyDictionary<string, ParameterLocalizationEntry> LoadParameterEntries()
        {
            var filePath = ResolveConfigFilePath(ParameterLanguagePackFileName);
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return new Dictionary<string, ParameterLocalizationEntry>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                var document = XDocument.Load(filePath);
                var entries = new Dictionary<string, ParameterLocalizationEntry>(StringComparer.OrdinalIgnoreCase);
                // Parameters without a non-blank Key are skipped. A repeated key replaces the
                // earlier entry.
                foreach (var parameterElement in document.Root?.Elements("Parameter") ?? Enumerable.Empty<XElement>())
                {
                    var key = parameterElement.Attribute("Key")?.Value?.Trim();
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    var optionLabels = new Dictionary<long, IReadOnlyDictionary<string, string>>();
                    foreach (var optionElement in parameterElement.Elements("Option"))
                    {
                        // Options whose Value does not parse as a long, such as hex text, are
                        // dropped. A repeated value keeps its last labels.
                        if (!long.TryParse(optionElement.Attribute("Value")?.Value?.Trim(), out var optionValue))
                        {
                            continue;
                        }

                        optionLabels[optionValue] = LoadLocalizedValues(optionElement);
                    }

                    entries[key] = new ParameterLocalizationEntry(
                        ResolveSourceText(parameterElement),
                        LoadLocalizedValues(parameterElement.Element("DisplayName")),
                        LoadLocalizedValues(parameterElement.Element("Description")),
                        optionLabels);
                }

                return entries;
            }
            catch
            {
                return new Dictionary<string, ParameterLocalizationEntry>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Uses the Source attribute if present. Otherwise it uses the zh-CN DisplayName text,
        /// otherwise an empty string, which EntryMatchesSource treats as matching any caller.
        /// </summary>
        private static string ResolveSourceText(XElement parameterElement)
        {
            var sourceText = parameterElement.Attribute("Source")?.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(sourceText))
            {
                return sourceText;
            }

            return parameterElement.Element("DisplayName")?
                .Elements("Text")
                .FirstOrDefault(element => string.Equals(element.Attribute("Lang")?.Value, "zh-CN", StringComparison.OrdinalIgnoreCase))
                ?.Value.Trim()
                ?? string.Empty;
        }

        /// <summary>
        /// Reads Group elements under a Groups child of the root. The keys ignore case, and a
        /// repeated key keeps the last element.
        /// </summary>
        private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LoadGroupEntries()
        {
            var filePath = ResolveConfigFilePath(ParameterLanguagePackFileName);
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                var document = XDocument.Load(filePath);
                var groupEntries = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var groupElement in document.Root?.Element("Groups")?.Elements("Group") ?? Enumerable.Empty<XElement>())
                {
                    var group = groupElement.Attribute("Key")?.Value?.Trim();
                    if (string.IsNullOrWhiteSpace(group))
                    {
                        continue;
                    }

                    groupEntries[group] = LoadLocalizedValues(groupElement);
                }

                return groupEntries;
            }
            catch
            {
                return new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Only LanguagePackage items with both CH_String and EN_String non-blank are kept. A
        /// repeated Chinese string keeps the last pair.
        /// </summary>
        private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LoadTermEntries()
        {
            var filePath = ResolveConfigFilePath(ParameterLanguagePackFileName);
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
            }

            try
            {
                var document = XDocument.Load(filePath);
                var termEntries = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
                foreach (var item in document.Root?.Elements("LanguagePackage") ?? Enumerable.Empty<XElement>())
                {
                    var chineseText = item.Element("CH_String")?.Value?.Trim();
                    var englishText = item.Element("EN_String")?.Value?.Trim();
                    if (string.IsNullOrWhiteSpace(chineseText) || string.IsNullOrWhiteSpace(englishText))
                    {
                        continue;
                    }

                    // Both zh-CN and zh-CHS point at the Chinese text, so either Chinese code
                    // resolves in the first step of TryResolveLocalizedValue.
                    termEntries[chineseText] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["zh-CN"] = chineseText,
                        ["zh-CHS"] = chineseText,
                        ["en-US"] = englishText
                    };
                }

                return termEntries;
            }
            catch
            {
                return new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Collects Text children into a case-insensitive language-to-text map. A missing container
        /// gives an empty map. Blank codes or values are skipped, and a repeated Lang overwrites
        /// the earlier value.
        /// </summary>
        private static IReadOnlyDictionary<string, string> LoadLocalizedValues(XElement? container)
        {
            if (container == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var textElement in container.Elements("Text"))
            {
                var languageCode = textElement.Attribute("Lang")?.Value?.Trim();
                var value = textElement.Value?.Trim();
                if (!string.IsNullOrWhiteSpace(languageCode) && !string.IsNullOrWhiteSpace(value))
                {
                    result[languageCode] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks config under the application base directory first. It then walks from that
        /// directory up through each parent, looking for ResConfig/config. It returns null when
        /// nothing is found at the root.
        /// </summary>
        private static string? ResolveConfigFilePath(string fileName)
        {
            var currentDirectoryPath = Path.Combine(AppContext.BaseDirectory, "config", fileName);
            if (File.Exists(currentDirectoryPath))
            {
                return currentDirectoryPath;
            }

            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (directory != null)
            {
                var repoResConfigPath = Path.Combine(directory.FullName, "ResConfig", "config", fileName);
                if (File.Exists(repoResConfigPath))
                {
                    return repoResConfigPath;
                }

                directory = directory.Parent;
            }

            return null;
        }

        /// <summary>
        /// SourceText guards per-parameter lookups through EntryMatchesSource. The dictionaries map
        /// language codes to text, and OptionLabels is keyed by numeric option value.
        /// </summary>
        private sealed record ParameterLocalizationEntry(
            string SourceText,
            IReadOnlyDictionary<string, string> DisplayNames,
            IReadOnlyDictionary<string, string> Descriptions,
            IReadOnlyDictionary<long, IReadOnlyDictionary<string, string>> OptionLabels);
    }
}
