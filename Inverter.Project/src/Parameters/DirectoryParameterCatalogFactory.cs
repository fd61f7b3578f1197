/*
 * Builds parameter catalogs from a folder tree of inverter library XML files, with an optional
 * second factory used when the tree is missing or a file is absent. The constructor finds the
 * library root and scans it once, so the descriptor list is fixed for the object's lifetime.
 * CreateCatalog loads one AllPara.xml and turns each XMLParaItem into a ParameterDefinition.
 * Register address, word length and group are all derived from the item's serial text, and option
 * lists come from the ComBoxName text or, failing that, from the description.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Inverter.Core.Parameters;

namespace Inverter.Project.Parameters;

public sealed class DirectoryParameterCatalogFactory : IParameterCatalogFactory
{
    /// <summary>
    /// Folder searched for in the base directory and each of its parents when no usable root is
    /// configured.
    /// </summary>
    private const string LibraryDirectoryName = "InverterLibFiles";
    private const string ModelInfoFileName = "ModelInfo.xml";
    /// <summary>
    /// Serials are normalized to use this full-width tilde for ranges, so the parsers below only
    /// split on it and on '.'.
    /// </summary>
    private const string FullWidthTilde = "～";
    /// <summary>
    /// Definitions whose group equals this text, compared without case, are dropped during parsing.
    /// </summary>
    private const string IgnoredParameterGroup = "A4";
    private readonly IParameterCatalogFactory? _fallbackFactory;
    private readonly IReadOnlyList<ParameterCatalogDescriptor> _catalogs;

    /// <summary>
    /// Maps a serial's first letter to the first hex digit of the high address byte; for example,
    /// 'P' turns "P3-05" into "03-05" before parsing. A letter not listed here gives address 0.
    /// </summary>
    private static readonly Dictionary<char, char> AddressPrefixMap = new()
    {
        ['P'] = '0',
        ['U'] = '7',
        ['A'] = 'A',
        ['B'] = 'B',
        ['C'] = 'C'
    };

    /// <summary>
    /// The library is discovered here, so folders added later are not seen by this instance.
    /// </summary>
    public DirectoryParameterCatalogFactory(string? libraryRoot = null, IParameterCatalogFactory? fallbackFactory = null)
    {
        _fallbackFactory = fallbackFactory;
        _catalogs = DiscoverCatalogs(ResolveLibraryRoot(libraryRoot));
    }

    /// <summary>
    /// Returns the first descriptor after DiscoverCatalogs' sort by series, power segment and
    /// firmware, and only uses the fallback when discovery found nothing.
    /// </summary>
    public IParameterCatalog CreateDefaultCatalog()
    {
        var defaultDescriptor = _catalogs.FirstOrDefault();
        if (defaultDescriptor is not null)
        {
            return CreateCatalog(defaultDescriptor);
        }

        if (_fallbackFactory is not null)
        {
            return _fallbackFactory.CreateDefaultCatalog();
        }

        throw new InvalidOperationException("No directory-based inverter parameter catalog is available.");
    }

    /// <summary>
    /// The fallback's list is used only when discovery found nothing; the two lists are never
    /// merged.
    /// </summary>
    public IReadOnlyList<ParameterCatalogDescriptor> GetAvailableCatalogs()
    {
        if (_catalogs.Count > 0)
        {
            return _catalogs;
        }

        return _fallbackFactory?.GetAvailableCatalogs()
            ?? Array.Empty<ParameterCatalogDescriptor>();
    }

    /// <summary>
    /// Missing or blank file paths go to the fallback when one exists, so descriptors the fallback
    /// produced can be passed here too.
    /// </summary>
    public IParameterCatalog CreateCatalog(ParameterCatalogDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        if (string.IsNullOrWhiteSpace(descriptor.LibraryFilePath) || !File.Exists(descriptor.LibraryFilePath))
        {
            if (_fallbackFactory is not null)
            {
                return _fallbackFactory.CreateCatalog(descriptor);
            }

            throw new FileNotFoundException("The directory-based inverter parameter catalog was not found.", descriptor.LibraryFilePath);
        }

        var document = XDocument.Load(descriptor.LibraryFilePath);
        // A missing root or Paras element gives an empty item list, which then ends in the "no
        // usable parameters" exception.
        var paraItems = document.Root?.Element("Paras")?.Elements("XMLParaItem").ToArray() ?? Array.Empty<XElement>();
        // Visible and hidden items are parsed separately; within each set, items with a duplicate
        // Key (any case) keep only the first in file order, and unparsable items are dropped.
        var visibleDefinitions = paraItems
            .Where(element => !IsHidden(element))
            .Select(ParseDefinition)
            .Where(definition => definition is not null)
            .Cast<ParameterDefinition>()
            .GroupBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        var hiddenDefinitions = paraItems
            .Where(IsHidden)
            .Select(ParseDefinition)
            .Where(definition => definition is not null)
            .Cast<ParameterDefinition>()
            .GroupBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        // Only the visible set goes through the compatibility step; hidden definitions are passed
        // on as parsed.
        visibleDefinitions = ParameterCatalogCompatibility.Apply(descriptor, visibleDefinitions);

        // An empty hidden set is allowed, but a catalog with no visible definitions after the
        // compatibility step is rejected.
        if (visibleDefinitions.Length == 0)
        {
            throw new InvalidOperationException($"The catalog {descriptor.CatalogId} does not contain any usable parameters.");
        }

        return new ParameterCatalog(
            descriptor.CatalogId,
            visibleDefinitions,
            hiddenDefinitions);
    }

    /// <summary>
    /// Expects root/&lt;model folder&gt;/&lt;firmware folder&gt;/AllPara.xml. Model folders are
    /// URL-unescaped to give the model key, firmware folders without that file are skipped, and the
    /// catalog id is "modelKey/firmware".
    /// </summary>
    private static IReadOnlyList<ParameterCatalogDescriptor> DiscoverCatalogs(string? libraryRoot)
    {
        if (string.IsNullOrWhiteSpace(libraryRoot) || !Directory.Exists(libraryRoot))
        {
            return Array.Empty<ParameterCatalogDescriptor>();
        }

        // Read once per scan; an absent ModelInfo.xml just means every series name comes from the
        // model key.
        var modelToSeriesMap = LoadModelSeriesMap(libraryRoot);
        var descriptors = new List<ParameterCatalogDescriptor>();
        foreach (var seriesDir in Directory.GetDirectories(libraryRoot))
        {
            var seriesFolderName = Path.GetFileName(seriesDir);
            // Skips a directory that carries the model info file's name, so it is not read as a
            // model folder.
            if (string.Equals(seriesFolderName, ModelInfoFileName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var modelKey = Uri.UnescapeDataString(seriesFolderName);
            if (string.IsNullOrWhiteSpace(modelKey))
            {
                continue;
            }

            foreach (var firmwareDir in Directory.GetDirectories(seriesDir))
            {
                var firmwareVersion = Path.GetFileName(firmwareDir)?.Trim();
                if (string.IsNullOrWhiteSpace(firmwareVersion))
                {
                    continue;
                }

                var filePath = Path.Combine(firmwareDir, "AllPara.xml");
                if (!File.Exists(filePath))
                {
                    continue;
                }

                var seriesName = ResolveSeriesName(modelToSeriesMap, modelKey);
                var powerSegment = ParsePowerSegment(modelKey);
                descriptors.Add(new ParameterCatalogDescriptor(
                    seriesName,
                    powerSegment,
                    firmwareVersion,
                    $"{modelKey}/{firmwareVersion}",
                    filePath));
            }
        }

        // Duplicate ids (case-insensitive) keep the first found. Sorting is textual, so firmware
        // "10" sorts before "9".
        return descriptors
            .GroupBy(descriptor => descriptor.CatalogId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(descriptor => descriptor.Series, StringComparer.OrdinalIgnoreCase)
            .ThenBy(descriptor => descriptor.PowerSegment, StringComparer.OrdinalIgnoreCase)
            .ThenBy(descriptor => descriptor.FirmwareVersion, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Reads Root/ProductList/ProductSeries entries, pairing each DriverModelInfo/ModelName with
    /// that series' Series text. Series with a blank name and models with a blank name are left
    /// out; a model listed under several series maps to the first one.
    /// </summary>
    private static Dictionary<string, string> LoadModelSeriesMap(string libraryRoot)
    {
        var modelInfoPath = Path.Combine(libraryRoot, ModelInfoFileName);
        if (!File.Exists(modelInfoPath))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var document = XDocument.Load(modelInfoPath);
        var productListElement = document.Root?.Element("ProductList");
        if (productListElement is null)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        return productListElement.Elements("ProductSeries")
            .SelectMany(seriesElement =>
            {
                var seriesName = seriesElement.Element("Series")?.Value?.Trim();
                if (string.IsNullOrWhiteSpace(seriesName))
                {
                    return Array.Empty<(string ModelName, string SeriesName)>();
                }

                return seriesElement.Element("ModelInfos")?.Elements("DriverModelInfo")
                    .Select<XElement, (string ModelName, string SeriesName)>(modelElement => new(
                        modelElement.Element("ModelName")?.Value?.Trim() ?? string.Empty,
                        seriesName)).Where(item => !string.IsNullOrWhiteSpace(item.ModelName))
                    .ToArray()
                    ?? Array.Empty<(string ModelName, string SeriesName)>();
            })
            .GroupBy(item => item.ModelName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().SeriesName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back to the text before the first '-' when the model is not mapped; for example,
    /// "ABC-15" gives "ABC", while "ABC" or "-15" is returned whole.
    /// </summary>
    private static string ResolveSeriesName(IReadOnlyDictionary<string, string> modelToSeriesMap, string modelKey)
    {
        if (modelToSeriesMap.TryGetValue(modelKey, out var seriesName) && !string.IsNullOrWhiteSpace(seriesName))
        {
            return seriesName;
        }

        var separatorIndex = modelKey.IndexOf('-', StringComparison.Ordinal);
        return separatorIndex > 0 ? modelKey[..separatorIndex] : modelKey;
    }

    /// <summary>
    /// Returns the text after the first '-', e.g. "ABC-15" gives "15"; a key with no '-', or with
    /// '-' first or last, is returned unchanged.
    /// </summary>
    private static string ParsePowerSegment(string modelKey)
    {
        if (string.IsNullOrWhiteSpace(modelKey))
        {
            return string.Empty;
        }

        var separatorIndex = modelKey.IndexOf('-', StringComparison.Ordinal);
        return separatorIndex <= 0 || separatorIndex >= modelKey.Length - 1
            ? modelKey
            : modelKey[(separatorIndex + 1)..];
    }

    /// <summary>
    /// A configured path that does not exist is ignored rather than rejected, and the search then
    /// starts from the application's base directory. A null result leads to an empty catalog list.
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
            var candidate = Path.Combine(current.FullName, LibraryDirectoryName);
            if (Directory.Exists(candidate))
            {
                return candidate;
            }

            current = current.Parent;
        }

        return null;
    }

    /// <summary>
    /// Returns null when the serial is blank, has no group, or belongs to the ignored group; every
    /// other field has a default, so any other item yields a definition.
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

        // The name falls back to the serial when empty.
        var chineseName = element.Element("Name")?.Value?.Trim();
        var description = element.Element("Description")?.Value?.Trim() ?? string.Empty;
        var unit = NormalizeUnit(element.Element("Unit")?.Value);
        // bool.TryParse accepts only "true"/"false" in any case, so values such as "1" or "0" fall
        // back to these defaults: writable, not hex, unsigned.
        var isWritable = ParseBoolean(element.Element("IsWR")?.Value, true);
        var isHex = ParseBoolean(element.Element("IsHex")?.Value, false);
        var isUnsigned = ParseBoolean(element.Element("IsUnsigned")?.Value, true);
        var defaultValue = ParseNumber(element.Element("DefaultValue")?.Value, isHex);
        // The raw limits are kept because the minimum and the option list are normalized using the
        // raw maximum, not the normalized one.
        var rawMinimumValue = ParseOptionalNumber(element.Element("Min")?.Value, isHex);
        var rawMaximumValue = ParseOptionalNumber(element.Element("Max")?.Value, isHex);
        var minimumValue = ParameterDefinitionCompatibility.NormalizeMinimumValue(serial, rawMinimumValue, rawMaximumValue);
        var maximumValue = ParameterDefinitionCompatibility.NormalizeMaximumValue(serial, rawMaximumValue);
        var changeState = ParseChangeState(element.Element("ChangeState")?.Value);
        var options = ParameterDefinitionCompatibility.NormalizeOptions(
            serial,
            rawMaximumValue,
            ParseOptions(element.Element("ComBoxName")?.Value, description, isHex));
        var address = ParseAddress(serial);
        var length = ParseWordLength(serial);

        return new ParameterDefinition(
            serial,
            string.IsNullOrWhiteSpace(chineseName) ? serial : chineseName,
            group,
            address,
            length,
            defaultValue,
            isWritable ? ParameterAccess.ReadWrite : ParameterAccess.ReadOnly,
            changeState,
            unit,
            description,
            isHex,
            options,
            minimumValue,
            maximumValue,
            isUnsigned);
    }

    private static bool IsHidden(XElement element)
    {
        return ParseBoolean(element.Element("Hide")?.Value, false);
    }

    private static string NormalizeSerial(string? serial)
    {
        // ASCII '~' is turned into the full-width form so ranges written either way parse the
        // same.
        return string.IsNullOrWhiteSpace(serial)
            ? string.Empty
            : serial.Trim().Replace("~", FullWidthTilde, StringComparison.Ordinal);
    }

    /// <summary>
    /// Takes the text before any '.' or tilde, then the part before its first '-': "P3-05.1" gives
    /// "P3". A '-' at index 0 or no '-' gives an empty group, which rejects the item.
    /// </summary>
    private static string ParseGroup(string serial)
    {
        var head = serial.Split(['.', FullWidthTilde[0]])[0];
        var separatorIndex = head.IndexOf('-');
        return separatorIndex <= 0 ? string.Empty : head[..separatorIndex];
    }

    private static bool IsIgnoredGroup(string group)
    {
        return string.Equals(group, IgnoredParameterGroup, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the address from the first serial segment: the mapped prefix digit plus the remaining
    /// text before '-' form the high byte in hex, and the number after '-' is the low byte in
    /// decimal. "P3-05" gives 0x0305 and "U1-10" gives 0x710A. Any parse failure returns 0.
    /// </summary>
    private static ushort ParseAddress(string serial)
    {
        var head = serial.Split(['.', FullWidthTilde[0]])[0];
        if (string.IsNullOrWhiteSpace(head))
        {
            return 0;
        }

        // "PE-" serials use their own fixed block; the length check needs at least one character
        // after the dash.
        if (head.Length > 3 && (head[0] == 'P' || head[0] == 'p') && (head[1] == 'E' || head[1] == 'e') && head[2] == '-')
        {
            return ParsePeGroupAddress(head);
        }

        var prefix = char.ToUpperInvariant(head[0]);
        if (!AddressPrefixMap.TryGetValue(prefix, out var highByte))
        {
            return 0;
        }

        // char plus string concatenates, so the mapped digit replaces the letter.
        var normalized = highByte + head[1..];
        var segments = normalized.Split('-', 2, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 2)
        {
            return 0;
        }

        if (!byte.TryParse(segments[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var high))
        {
            return 0;
        }

        if (!int.TryParse(segments[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var low) || low is < 0 or > 255)
        {
            return 0;
        }

        return (ushort)((high << 8) + low);
    }

    /// <summary>
    /// "PE-12" gives 0x2F00 + 12 = 0x2F0C; offsets outside 0..255 or non-numeric return 0.
    /// </summary>
    private static ushort ParsePeGroupAddress(string head)
    {
        var tail = head[3..];
        if (!int.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset) || offset is < 0 or > 255)
        {
            return 0;
        }

        return (ushort)(0x2F00 + offset);
    }

    /// <summary>
    /// A serial with '.' always counts as one word. A tilde range counts the words between its
    /// ends, inclusive: "P3-05～P3-07" uses suffixes 5 and 7 to give 3. Unparsable or reversed
    /// ranges give 1.
    /// </summary>
    private static int ParseWordLength(string serial)
    {
        if (serial.Contains('.', StringComparison.Ordinal))
        {
            return 1;
        }

        var segments = serial.Split(FullWidthTilde, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 2)
        {
            return 1;
        }

        var startIndex = ParseAddressIndex(segments[0]);
        var endIndex = ParseAddressIndex(segments[1]);
        if (startIndex < 0 || endIndex < 0 || endIndex < startIndex)
        {
            return 1;
        }

        return endIndex - startIndex + 1;
    }

    /// <summary>
    /// Uses only the decimal number after the last '-' and ignores the group, so both ends of a
    /// range are assumed to share a group.
    /// </summary>
    private static int ParseAddressIndex(string serial)
    {
        var head = serial.Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)[0];
        var separatorIndex = head.LastIndexOf('-');
        if (separatorIndex < 0)
        {
            return int.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out var directValue)
                ? directValue
                : -1;
        }

        return separatorIndex < head.Length - 1
            && int.TryParse(head[(separatorIndex + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var suffixValue)
            ? suffixValue
            : -1;
    }

    /// <summary>
    /// Explicit ComBoxName text wins over the description. Each line in "value: label" or "value -
    /// label" form becomes an option; duplicate values keep the first, and the result is sorted by
    /// value.
    /// </summary>
    private static IReadOnlyList<ParameterOption> ParseOptions(string? comboText, string description, bool isHex)
    {
        var hasExplicitOptions = !string.IsNullOrWhiteSpace(comboText);
        var optionText = hasExplicitOptions
            ? comboText
            : description;

        if (string.IsNullOrWhiteSpace(optionText))
        {
            return Array.Empty<ParameterOption>();
        }

        var lines = optionText.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        // When options would come from the description, a line such as "0～100: ..." marks that
        // description as explaining a range, so no options are taken from it at all.
        if (!hasExplicitOptions && lines.Any(IsRangeDescriptionLine))
        {
            return Array.Empty<ParameterOption>();
        }

        return lines
            .Select(line => TryParseOptionLine(line, isHex))
            .Where(option => option is not null)
            .Cast<ParameterOption>()
            .GroupBy(option => option.Value)
            .Select(group => group.First())
            .OrderBy(option => option.Value)
            .ToArray();
    }

    private static bool IsRangeDescriptionLine(string line)
    {
        // Matches a number, a tilde (either width), a second number and then a separator, so
        // "0～100: speed" matches but "0: off" does not.
        return Regex.IsMatch(
            line.Trim(),
            @"^-?(?:0x)?[0-9A-Fa-f]+\s*[~～]\s*-?(?:0x)?[0-9A-Fa-f]+\s*[-:：]",
            RegexOptions.CultureInvariant);
    }

    private static ParameterOption? TryParseOptionLine(string line, bool isHex)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        var normalized = line.Trim();
        // Skips lines that begin with a serial-style range such as "A3-01～", which would otherwise
        // match the option pattern as value "A3".
        if (Regex.IsMatch(normalized, @"^[A-Fa-f]\d+-\d+\s*[~～]", RegexOptions.CultureInvariant))
        {
            return null;
        }

        // The value group accepts hex digits even for decimal parameters; TryParseOptionValue then
        // rejects text that does not suit isHex, and such lines are dropped.
        var match = Regex.Match(
            normalized,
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
    {
        return ParameterValueTextHelper.TryParseRawValue(
            valueText,
            isHex,
            out value,
            allowHexPrefix: true);
    }

    private static ParameterChangeState ParseChangeState(string? value)
    {
        return ParameterChangeStateParser.Parse(value);
    }

    private static long ParseNumber(string? text, bool isHex)
    {
        return ParameterValueTextHelper.ParseRawValueOrDefault(text, isHex);
    }

    private static long? ParseOptionalNumber(string? text, bool isHex)
    {
        return ParameterValueTextHelper.ParseOptionalRawValue(text, isHex);
    }

    private static bool ParseBoolean(string? text, bool defaultValue)
    {
        return bool.TryParse(text, out var parsed) ? parsed : defaultValue;
    }

    /// <summary>
    /// A lone "-" in the file means no unit and is stored as empty.
    /// </summary>
    private static string NormalizeUnit(string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
        {
            return string.Empty;
        }

        var trimmed = unit.Trim();
        return trimmed == "-" ? string.Empty : trimmed;
    }

}
