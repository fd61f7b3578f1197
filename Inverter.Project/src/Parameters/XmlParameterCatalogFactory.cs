/*
 * Builds a parameter catalog from one XML library file and hands work to an optional fallback
 * factory when that file is not available. At construction the library root is resolved, either
 * from the configured path or by searching upward for a LibFiles folder, and at most one
 * descriptor is discovered for a fixed model and firmware subfolder. CreateCatalog repairs broken
 * closing tags, parses the text and turns each XMLParaItem into a ParameterDefinition. The serial
 * number of each item decides its group, bus address and word length, and items in group A4 or
 * without a usable group are dropped.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Inverter.Core.Parameters;

namespace Inverter.Project.Parameters;

public sealed class XmlParameterCatalogFactory(string? libraryRoot = null, IParameterCatalogFactory? fallbackFactory = null) : IParameterCatalogFactory
{
    private const string FixedSeries = "DS5C2";
    private const string FixedPowerSegment = "22P6-PTA";
    private const string FixedModelKey = "DS5C2-22P6-PTA";
    private const string FixedFirmwareVersion = "4230";
    private const string IgnoredParameterGroup = "A4";
    private readonly IParameterCatalogFactory? _fallbackFactory = fallbackFactory;
    /// <summary>
    /// Computed once when the factory is constructed, so a library file added or removed afterwards
    /// is not noticed by this instance.
    /// </summary>
    private readonly IReadOnlyList<ParameterCatalogDescriptor> _catalogs = DiscoverFixedCatalogs(ResolveLibraryRoot(libraryRoot));

    /// <summary>
    /// Swaps the leading letter of a serial for a hex digit so the first part parses as a hex high
    /// byte. For example, "F1-05" becomes "21-05", which gives 0x21 &lt;&lt; 8 plus 5, that is
    /// 0x2105.
    /// </summary>
    private static readonly Dictionary<char, char> AddressPrefixMap = new()
    {
        ['P'] = '0',
        ['U'] = '1',
        ['F'] = '2',
    };

    public IParameterCatalog CreateDefaultCatalog()
    {
        // Only the discovered descriptor is used, and there is at most one. The fallback factory
        // is consulted only when no XML file was found.
        var fallback = _catalogs.FirstOrDefault();
        if (fallback is not null)
        {
            return CreateCatalog(fallback);
        }

        if (_fallbackFactory is not null)
        {
            return _fallbackFactory.CreateDefaultCatalog();
        }

        throw new InvalidOperationException("未找到指定的 XML 参数文件，无法创建默认参数目录。");
    }

    /// <summary>
    /// The local list wins whenever it is non-empty. Otherwise the fallback's list is returned, or
    /// an empty list when there is no fallback.
    /// </summary>
    public IReadOnlyList<ParameterCatalogDescriptor> GetAvailableCatalogs()
        => _catalogs.Count > 0
            ? _catalogs
            : _fallbackFactory?.GetAvailableCatalogs() ?? [];

    public IParameterCatalog CreateCatalog(ParameterCatalogDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        // A descriptor with no file path is passed to the fallback. Without a fallback this
        // becomes a FileNotFoundException.
        if (string.IsNullOrWhiteSpace(descriptor.LibraryFilePath))
        {
            if (_fallbackFactory is not null)
            {
                return _fallbackFactory.CreateCatalog(descriptor);
            }

            throw new FileNotFoundException($"参数目录 {descriptor.CatalogId} 没有可用的 XML 文件路径。");
        }

        // A path that is set but missing throws at once and is not handed to the fallback.
        if (!File.Exists(descriptor.LibraryFilePath))
        {
            throw new FileNotFoundException($"未找到参数文件: {descriptor.LibraryFilePath}", descriptor.LibraryFilePath);
        }

        var fileText = File.ReadAllText(descriptor.LibraryFilePath);
        // The tags are repaired before parsing because XDocument.Parse rejects malformed closing
        // tags. Whitespace-only text becomes an empty string, which Parse also rejects.
        var sanitizedText = RepairMalformedClosingTags(fileText);
        var document = XDocument.Parse(sanitizedText);
        // A missing root or Paras element gives an empty array, which ends in the exception below.
        var paras = document.Root?.Element("Paras");
        var definitions = paras?.Elements("XMLParaItem")
            .Select(ParseDefinition)
            .Where(static definition => definition is not null)
            .Cast<ParameterDefinition>()
            .ToArray() ?? [];
        // The compatibility pass runs before the emptiness check, so the check applies to its
        // result.
        definitions = ParameterCatalogCompatibility.Apply(descriptor, definitions);

        if (definitions.Length == 0)
        {
            throw new InvalidOperationException($"参数文件 {descriptor.LibraryFilePath} 中没有可用的参数定义。");
        }

        return new ParameterCatalog(
            descriptor.CatalogId,
            definitions);
    }

    /// <summary>
    /// Two passes are made. The first turns "?/Name&gt;" into "&lt;/Name&gt;", dropping the
    /// question mark. The second adds the missing "&lt;" to any "/Name&gt;" not already preceded by
    /// one, so "&lt;Min&gt;5/Min&gt;" becomes "&lt;Min&gt;5&lt;/Min&gt;". Self-closing "/&gt;" is
    /// left alone because a letter must follow the slash.
    /// </summary>
    private static string RepairMalformedClosingTags(string xmlText)
    {
        if (string.IsNullOrWhiteSpace(xmlText))
        {
            return string.Empty;
        }

        var repaired = Regex.Replace(
            xmlText,
            @"\?/([A-Za-z][A-Za-z0-9]*)>",
            "</$1>");

        return Regex.Replace(
            repaired,
            @"(?<!<)/([A-Za-z][A-Za-z0-9]*)>",
            "</$1>");
    }

    /// <summary>
    /// The only path probed is root/DS5C2-22P6-PTA/4230/AllPara.xml, with catalog id
    /// "DS5C2-22P6-PTA/4230". The result is empty when the root or the file is absent.
    /// </summary>
    private static IReadOnlyList<ParameterCatalogDescriptor> DiscoverFixedCatalogs(string? libraryRoot)
    {
        if (string.IsNullOrWhiteSpace(libraryRoot) || !Directory.Exists(libraryRoot))
        {
            return [];
        }

        var filePath = Path.Combine(libraryRoot, FixedModelKey, FixedFirmwareVersion, "AllPara.xml");
        return File.Exists(filePath)
            ? [
                new ParameterCatalogDescriptor(
                    FixedSeries,
                    FixedPowerSegment,
                    FixedFirmwareVersion,
                    $"{FixedModelKey}/{FixedFirmwareVersion}",
                    filePath),
            ]
            : [];
    }

    /// <summary>
    /// A configured path is used only if the directory exists. Otherwise the search walks from the
    /// application base directory up to the filesystem root and takes the first folder that
    /// contains a LibFiles subdirectory, returning null if none does.
    /// </summary>
    private static string? ResolveLibraryRoot(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && Directory.Exists(configuredPath))
        {
            return configuredPath;
        }

        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current is not null)
        {
            var candidate = Path.Combine(current.FullName, "LibFiles");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }

            current = current.Parent;
        }

        return null;
    }

    /// <summary>
    /// Returns null for items with no serial, no group, or group A4, and CreateCatalog filters
    /// those nulls out.
    /// </summary>
    private static ParameterDefinition? ParseDefinition(XElement element)
    {
        var serial = NormalizeSerial(element.Element("SerialNumber")?.Value);
        if (string.IsNullOrWhiteSpace(serial))
        {
            return null;
        }

        var group = ParseGroup(serial);
        if (string.IsNullOrWhiteSpace(group) || IsIgnoredGroup(group))
        {
            return null;
        }

        var name = element.Element("Name")?.Value?.Trim();
        var description = element.Element("Description")?.Value?.Trim() ?? string.Empty;
        var unit = NormalizeUnit(element.Element("Unit")?.Value);
        // When a flag is missing or not parsable, IsWR defaults to true, IsHex to false and
        // IsUnsigned to true. IsHex is read first because it controls how the default, limits and
        // option values are parsed.
        var isWriteable = ParseBoolean(element.Element("IsWR")?.Value, defaultValue: true);
        var isHex = ParseBoolean(element.Element("IsHex")?.Value, defaultValue: false);
        var isUnsigned = ParseBoolean(element.Element("IsUnsigned")?.Value, defaultValue: true);
        var defaultValue = ParseNumber(element.Element("DefaultValue")?.Value, isHex);
        var minimumValue = ParseOptionalNumber(element.Element("Min")?.Value, isHex);
        var maximumValue = ParseOptionalNumber(element.Element("Max")?.Value, isHex);
        // The minimum is normalized against the maximum as read from the file, before the maximum
        // itself is normalized. The options are then normalized against the normalized maximum.
        minimumValue = ParameterDefinitionCompatibility.NormalizeMinimumValue(serial, minimumValue, maximumValue);
        maximumValue = ParameterDefinitionCompatibility.NormalizeMaximumValue(serial, maximumValue);
        var changeState = ParseChangeState(element.Element("ChangeState")?.Value);
        var options = ParameterDefinitionCompatibility.NormalizeOptions(
            serial,
            maximumValue,
            ParseOptions(element.Element("ComBoxName")?.Value, description, isHex));
        var address = ParseAddress(serial);
        var wordLength = ParseWordLength(serial);

        return new ParameterDefinition(
            serial,
            string.IsNullOrWhiteSpace(name) ? serial : name,
            group,
            address,
            wordLength,
            defaultValue,
            isWriteable ? ParameterAccess.ReadWrite : ParameterAccess.ReadOnly,
            changeState,
            unit,
            description,
            isHex,
            options,
            minimumValue,
            maximumValue,
            isUnsigned);
    }

    /// <summary>
    /// ComBoxName text is preferred and Description is the backup. Description text that contains a
    /// range line such as "0~100: ..." yields no options. Duplicate values keep their first label,
    /// and the result is sorted by value, so "0:Off / 1:On / 0-Stop" gives 0 Off and 1 On.
    /// </summary>
    private static IReadOnlyList<ParameterOption> ParseOptions(string? comboText, string description, bool isHex)
    {
        var candidateText = !string.IsNullOrWhiteSpace(comboText)
            ? comboText
            : description;
        if (string.IsNullOrWhiteSpace(candidateText))
        {
            return [];
        }

        var lines = candidateText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var isComboText = !string.IsNullOrWhiteSpace(comboText);
        if (!isComboText && lines.Any(IsRangeDescriptionLine))
        {
            return [];
        }

        return lines
            .Select(line => TryParseOptionLine(line, isHex))
            .Where(static option => option is not null)
            .Cast<ParameterOption>()
            .GroupBy(static option => option.Value)
            .Select(static group => group.First())
            .OrderBy(static option => option.Value)
            .ToArray();
    }

    /// <summary>
    /// Matches lines like "0~65535: text" or "0x00～0xFF-text", using an ASCII or full-width tilde
    /// and a "-", ":" or full-width colon separator.
    /// </summary>
    private static bool IsRangeDescriptionLine(string line)
        => Regex.IsMatch(line.Trim(), @"^-?(?:0x)?[0-9A-Fa-f]+\s*[~～]\s*-?(?:0x)?[0-9A-Fa-f]+\s*[-:：]", RegexOptions.CultureInvariant);

    private static ParameterOption? TryParseOptionLine(string line, bool isHex)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        var trimmed = line.Trim();
        // Lines such as "F0-01~..." that begin with a serial-like range are not options.
        if (Regex.IsMatch(trimmed, @"^[A-Fa-f]\d+-\d+\s*[~～]", RegexOptions.CultureInvariant))
        {
            return null;
        }

        // The value is matched as decimal or hex digits with an optional sign and 0x. Whether it
        // is accepted depends on isHex through the value helper, so "10-Fast" yields value text
        // "10" and label "Fast".
        var match = Regex.Match(
            trimmed,
            @"^(?<value>-?(?:0x)?[0-9A-Fa-f]+)\s*[-:：]\s*(?<label>.+)$",
            RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return null;
        }

        var valueText = match.Groups["value"].Value;
        var label = match.Groups["label"].Value.Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            return null;
        }

        if (!TryParseOptionValue(valueText, isHex, out var value))
        {
            return null;
        }

        return new ParameterOption(value, label);
    }

    private static bool TryParseOptionValue(string valueText, bool isHex, out long value)
        => ParameterValueTextHelper.TryParseRawValue(valueText, isHex, out value);

    private static ParameterChangeState ParseChangeState(string? value)
        => ParameterChangeStateParser.Parse(value);

    /// <summary>
    /// Converts ASCII tildes to full-width ones so later splits only need '～'. For example,
    /// "P0-01~P0-04" becomes "P0-01～P0-04".
    /// </summary>
    private static string NormalizeSerial(string? serial)
        => string.IsNullOrWhiteSpace(serial)
            ? string.Empty
            : serial.Trim().Replace("~", "～", StringComparison.Ordinal);

    /// <summary>
    /// Uses the text before the first '.' or '～' and keeps what comes before the first dash, so
    /// "P0-01.3" gives "P0". No dash, or a dash at index 0, gives an empty group.
    /// </summary>
    private static string ParseGroup(string serial)
    {
        var normalized = serial.Split('.', '～')[0];
        var dashIndex = normalized.IndexOf('-');
        return dashIndex <= 0 ? string.Empty : normalized[..dashIndex];
    }

    private static bool IsIgnoredGroup(string group)
        => string.Equals(group, IgnoredParameterGroup, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only P, U and F prefixes map to an address. Any other prefix, or a bad part, returns 0. The
    /// low byte is decimal, so "P0-300" overflows the byte parse and gives 0. For a range, only the
    /// first serial is used.
    /// </summary>
    private static ushort ParseAddress(string serial)
    {
        var normalized = serial.Split('.', '～')[0];
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return 0;
        }

        var prefix = char.ToUpperInvariant(normalized[0]);
        if (!AddressPrefixMap.TryGetValue(prefix, out var mappedPrefix))
        {
            return 0;
        }

        var hexPart = $"{mappedPrefix}{normalized[1..]}";
        var piece = hexPart.Split('-', 2, StringSplitOptions.RemoveEmptyEntries);
        if (piece.Length != 2)
        {
            return 0;
        }

        if (!byte.TryParse(piece[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var highByte))
        {
            return 0;
        }

        return !byte.TryParse(piece[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lowByte)
            ? (ushort)0
            : (ushort)((highByte << 8) + lowByte);
    }

    /// <summary>
    /// A dotted serial always counts as one word. A range "P0-01～P0-04" gives indices 1 and 4, so 4
    /// - 1 + 1 = 4 words. A bad or reversed range falls back to 1.
    /// </summary>
    private static int ParseWordLength(string serial)
    {
        if (serial.Contains('.', StringComparison.Ordinal))
        {
            return 1;
        }

        var parts = serial.Split('～', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
        {
            return 1;
        }

        var start = ParseAddressIndex(parts[0]);
        var end = ParseAddressIndex(parts[1]);
        if (start < 0 || end < 0 || end < start)
        {
            return 1;
        }

        return end - start + 1;
    }

    /// <summary>
    /// Takes the text before any '.' and parses the decimal number after the last dash. With no
    /// dash the whole text is parsed, and a trailing dash or non-number gives -1.
    /// </summary>
    private static int ParseAddressIndex(string serial)
    {
        var normalized = serial.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[0];
        var dashIndex = normalized.LastIndexOf('-');
        if (dashIndex < 0)
        {
            return int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var plainIndex)
                ? plainIndex
                : -1;
        }

        return dashIndex >= normalized.Length - 1
            ? -1
            : int.TryParse(normalized[(dashIndex + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                ? index
                : -1;
    }

    /// <summary>
    /// Passes 0 as the fallback for a missing or unparsable default value.
    /// </summary>
    private static long ParseNumber(string? text, bool isHex)
        => ParameterValueTextHelper.ParseRawValueOrDefault(text, isHex, 0);

    private static long? ParseOptionalNumber(string? text, bool isHex)
        => ParameterValueTextHelper.ParseOptionalRawValue(text, isHex);

    private static bool ParseBoolean(string? text, bool defaultValue)
        => bool.TryParse(text, out var parsed) ? parsed : defaultValue;

    /// <summary>
    /// A lone "-" in the file means no unit and is stored as an empty string.
    /// </summary>
    private static string NormalizeUnit(string? unit)
        => string.IsNullOrWhiteSpace(unit)
            ? string.Empty
            : unit.Trim() switch
            {
                "-" => string.Empty,
                var value => value,
            };
}
