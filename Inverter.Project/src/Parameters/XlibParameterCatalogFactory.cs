/*
 * Builds parameter catalogs from a zip archive of XML files, handing work to an optional fallback
 * factory when the archive, a catalog or any discovered catalog is missing. The constructor
 * resolves the archive path once and lists its catalogs from entries at
 * "segment/firmware/AllPara.xml". CreateCatalog reopens the archive on every call. It turns each
 * XMLParaItem into a ParameterDefinition and splits the definitions into visible ones and hidden
 * details. The serial text of each item yields its group, its 16-bit address and its word length.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Inverter.Core.Parameters;

namespace Inverter.Project.Parameters;

public sealed class XlibParameterCatalogFactory : IParameterCatalogFactory
{
    /// <summary>
    /// Looked for in every directory from the application base directory up to the root, both
    /// directly and under a ResConfig subfolder.
    /// </summary>
    private const string LibraryArchiveFileName = "InverterLibFiles.xlib";
    /// <summary>
    /// NormalizeSerial rewrites ASCII tildes to this character, so the range parsing only has to
    /// split on this one form.
    /// </summary>
    private const string FullWidthTilde = "～";
    /// <summary>
    /// Any item whose group matches this, ignoring case, is dropped before a definition is built.
    /// </summary>
    private const string IgnoredParameterGroup = "A4";
    /// <summary>
    /// Swaps the serial's first letter for a hex digit, which then forms the high byte together
    /// with the digits that follow. For example "U3-05" becomes "73-05", giving address 0x7305.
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
    /// Used when the archive is absent, when it holds no catalogs, or when an entry a descriptor
    /// names is not in it.
    /// </summary>
    private readonly IParameterCatalogFactory? _fallbackFactory;
    private readonly string? _libraryArchivePath;
    /// <summary>
    /// Filled once in the constructor and never refreshed. It is empty when no archive was found.
    /// </summary>
    private readonly IReadOnlyList<ParameterCatalogDescriptor> _catalogs;

    public XlibParameterCatalogFactory(
        string? libraryArchivePath = null,
        IParameterCatalogFactory? fallbackFactory = null)
    {
        _fallbackFactory = fallbackFactory;
        // The path must be resolved before discovery, because DiscoverCatalogs reads the archive
        // found here.
        _libraryArchivePath = ResolveLibraryArchivePath(libraryArchivePath);
        _catalogs = DiscoverCatalogs(_libraryArchivePath);
    }

    public IParameterCatalog CreateDefaultCatalog()
    {
        // The first entry in the series, power segment and firmware sort order becomes the
        // default.
        var defaultDescriptor = _catalogs.FirstOrDefault();
        if (defaultDescriptor != null)
        {
            return CreateCatalog(defaultDescriptor);
        }

        if (_fallbackFactory != null)
        {
            return _fallbackFactory.CreateDefaultCatalog();
        }

        throw new InvalidOperationException("No xlib parameter catalog is available.");
    }

    public IReadOnlyList<ParameterCatalogDescriptor> GetAvailableCatalogs()
    {
        // Catalogs found in the archive replace the fallback's list entirely; the fallback is only
        // asked when none were found.
        return _catalogs.Count > 0
            ? _catalogs
            : _fallbackFactory?.GetAvailableCatalogs() ?? Array.Empty<ParameterCatalogDescriptor>();
    }

    public IParameterCatalog CreateCatalog(ParameterCatalogDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        // This is checked again on every call because the file can disappear after construction,
        // even though catalogs were listed then.
        if (string.IsNullOrWhiteSpace(_libraryArchivePath) || !File.Exists(_libraryArchivePath))
        {
            if (_fallbackFactory != null)
            {
                return _fallbackFactory.CreateCatalog(descriptor);
            }

            throw new FileNotFoundException("The xlib parameter library was not found.", _libraryArchivePath);
        }

        // Each call opens the archive and disposes of it when the method returns. XDocument.Load
        // therefore reads the whole entry before the stream closes.
        using var archive = ZipFile.OpenRead(_libraryArchivePath);
        var entry = archive.GetEntry(descriptor.LibraryFilePath);
        if (entry == null)
        {
            // A descriptor listed by the fallback has no entry here, so it goes back to the fallback.
            return _fallbackFactory?.CreateCatalog(descriptor)
                ?? throw new FileNotFoundException($"The catalog entry does not exist: {descriptor.LibraryFilePath}");
        }

        using var stream = entry.Open();
        var document = XDocument.Load(stream);
        // A document without a root or a Paras element yields no items, which ends in the
        // empty-catalog exception below.
        var elements = document.Root?.Element("Paras")?.Elements("XMLParaItem").ToArray()
            ?? Array.Empty<XElement>();
        // Visible items are those without Hide=true. Items whose keys are equal apart from case
        // collapse to the first one in document order.
        var definitions = elements
            .Where(element => !IsHidden(element))
            .Select(ParseDefinition)
            .Where(definition => definition != null)
            .Cast<ParameterDefinition>()
            .GroupBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        // Hidden items form a separate list with the same deduplication, so one key can appear in
        // both lists.
        var details = elements
            .Where(IsHidden)
            .Select(ParseDefinition)
            .Where(definition => definition != null)
            .Cast<ParameterDefinition>()
            .GroupBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        // Only the visible definitions pass through the compatibility step. The emptiness check
        // runs on its result.
        definitions = ParameterCatalogCompatibility.Apply(descriptor, definitions);

        if (definitions.Length == 0)
        {
            throw new InvalidOperationException(
                $"The catalog {descriptor.CatalogId} does not contain any usable parameters.");
        }

        return new ParameterCatalog(descriptor.CatalogId, definitions, details);
    }

    private static IReadOnlyList<ParameterCatalogDescriptor> DiscoverCatalogs(string? libraryArchivePath)
    {
        if (string.IsNullOrWhiteSpace(libraryArchivePath) || !File.Exists(libraryArchivePath))
        {
            return Array.Empty<ParameterCatalogDescriptor>();
        }

        using var archive = ZipFile.OpenRead(libraryArchivePath);
        // Every entry named AllPara.xml is considered, at any depth; CreateDescriptor keeps only
        // those exactly three segments deep.
        return archive.Entries
            .Where(entry => string.Equals(entry.Name, "AllPara.xml", StringComparison.OrdinalIgnoreCase))
            .Select(CreateDescriptor)
            .Where(descriptor => descriptor != null)
            .Cast<ParameterCatalogDescriptor>()
            .OrderBy(descriptor => descriptor.Series, StringComparer.OrdinalIgnoreCase)
            .ThenBy(descriptor => descriptor.PowerSegment, StringComparer.OrdinalIgnoreCase)
            .ThenBy(descriptor => descriptor.FirmwareVersion, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static ParameterCatalogDescriptor? CreateDescriptor(ZipArchiveEntry entry)
    {
        // Backslashes are normalised and empty segments are dropped, so "a\b\AllPara.xml" and
        // "/a/b/AllPara.xml" both split into three parts.
        var parts = entry.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !string.Equals(parts[2], "AllPara.xml", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only the first segment is URL-unescaped; the firmware segment is used exactly as stored.
        var versionSegment = Uri.UnescapeDataString(parts[0]);
        var firmwareVersion = parts[1];
        if (string.IsNullOrWhiteSpace(versionSegment) || string.IsNullOrWhiteSpace(firmwareVersion))
        {
            return null;
        }

        // For "S1-22K" the series is "S1" and the power segment is "22K". Without a hyphen after
        // the first character, both are the whole segment. A trailing hyphen, as in "S1-", gives
        // series "S1" with the power segment "S1-".
        var versionSeparator = versionSegment.IndexOf('-');
        var series = versionSeparator > 0 ? versionSegment[..versionSeparator] : versionSegment;
        var powerSegment = versionSeparator > 0 && versionSeparator < versionSegment.Length - 1
            ? versionSegment[(versionSeparator + 1)..]
            : versionSegment;
        // The id uses the unescaped segment, while LibraryFilePath keeps the raw entry name, so
        // that GetEntry in CreateCatalog finds it.
        var catalogId = $"{versionSegment}/{firmwareVersion}";
        return new ParameterCatalogDescriptor(series, powerSegment, firmwareVersion, catalogId, entry.FullName);
    }

    private static string? ResolveLibraryArchivePath(string? configuredPath)
    {
        // A configured path that does not exist is not an error; the search below runs instead.
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
        {
            return configuredPath;
        }

        // The nearest directory wins, and within it the direct file is checked before the
        // ResConfig copy. Null reaching the root leads DiscoverCatalogs to return nothing.
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current != null)
        {
            var candidate = Path.Combine(current.FullName, LibraryArchiveFileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }

            var resConfigCandidate = Path.Combine(current.FullName, "ResConfig", LibraryArchiveFileName);
            if (File.Exists(resConfigCandidate))
            {
                return resConfigCandidate;
            }

            current = current.Parent;
        }

        return null;
    }

    private static ParameterDefinition? ParseDefinition(XElement element)
    {
        // Items without a serial, or whose serial yields no group, produce null and are filtered
        // out by CreateCatalog.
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
        // Writable and unsigned default to true, and hex to false, when the element is missing or
        // unparseable.
        var writable = ParseBoolean(element.Element("IsWR")?.Value, defaultValue: true);
        var isHex = ParseBoolean(element.Element("IsHex")?.Value, defaultValue: false);
        var isUnsigned = ParseBoolean(element.Element("IsUnsigned")?.Value, defaultValue: true);
        // The IsHex flag is read first because the default, min and max values, and option values,
        // are parsed in that base.
        var defaultValue = ParseNumber(element.Element("DefaultValue")?.Value, isHex);
        var xmlMinimumValue = ParseOptionalNumber(element.Element("Min")?.Value, isHex);
        var xmlMaximumValue = ParseOptionalNumber(element.Element("Max")?.Value, isHex);
        // The minimum is normalised with the raw XML maximum in view, and the options below are
        // also given that raw maximum.
        var minimumValue = ParameterDefinitionCompatibility.NormalizeMinimumValue(
            serial,
            xmlMinimumValue,
            xmlMaximumValue);
        var maximumValue = ParameterDefinitionCompatibility.NormalizeMaximumValue(serial, xmlMaximumValue);
        var changeState = ParseChangeState(element.Element("ChangeState")?.Value);
        // Options come from ComBoxName when it has text, and otherwise from the description lines.
        var options = ParameterDefinitionCompatibility.NormalizeOptions(
            serial,
            xmlMaximumValue,
            ParseOptions(element.Element("ComBoxName")?.Value, description, isHex));
        var address = ParseAddress(serial);
        var wordLength = ParseWordLength(serial);

        return new ParameterDefinition(
            Key: serial,
            DisplayName: string.IsNullOrWhiteSpace(name) ? serial : name,
            Group: group,
            Address: address,
            WordLength: wordLength,
            DefaultValue: defaultValue,
            Access: writable ? ParameterAccess.ReadWrite : ParameterAccess.ReadOnly,
            ChangeState: changeState,
            Unit: unit,
            Description: description,
            IsHex: isHex,
            Options: options,
            MinimumValue: minimumValue,
            MaximumValue: maximumValue,
            IsUnsigned: isUnsigned);
    }

    private static bool IsHidden(XElement element)
    {
        // Values bool.TryParse rejects, such as "1", count as not hidden.
        return ParseBoolean(element.Element("Hide")?.Value, defaultValue: false);
    }

    private static string NormalizeSerial(string? serial)
    {
        return string.IsNullOrWhiteSpace(serial)
            ? string.Empty
            : serial.Trim().Replace("~", "～", StringComparison.Ordinal);
    }

    private static string ParseGroup(string serial)
    {
        // The group is the text before the first hyphen of the part ahead of any '.' or tilde. For
        // example "P0-12.3" gives "P0". No hyphen, or a hyphen first, gives an empty group, which
        // drops the item.
        var head = serial.Split(['.', '～'])[0];
        var separator = head.IndexOf('-');
        return separator <= 0 ? string.Empty : head[..separator];
    }

    private static bool IsIgnoredGroup(string group)
    {
        return string.Equals(group, IgnoredParameterGroup, StringComparison.OrdinalIgnoreCase);
    }

    private static ushort ParseAddress(string serial)
    {
        var head = serial.Split(['.', '～'])[0];
        if (string.IsNullOrWhiteSpace(head))
        {
            return 0;
        }

        // This check must run before the prefix map. Otherwise 'P' would map to '0', and "PE-7"
        // would parse as "0E-7", giving 0x0E07 instead of 0x2F07.
        if (head.Length > 3 &&
            (head[0] == 'P' || head[0] == 'p') &&
            (head[1] == 'E' || head[1] == 'e') &&
            head[2] == '-')
        {
            return ParsePeGroupAddress(head);
        }

        var prefix = char.ToUpperInvariant(head[0]);
        // A serial whose first letter is not in the map gets address 0.
        if (!AddressPrefixMap.TryGetValue(prefix, out var mappedPrefix))
        {
            return 0;
        }

        var parts = (mappedPrefix + head[1..]).Split('-', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
        {
            return 0;
        }

        // The high byte is read as hex, and the low byte below as decimal. For example "P10-12"
        // becomes "010" and "12", giving 0x100C.
        if (!byte.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var highByte))
        {
            return 0;
        }

        if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lowByte) ||
            lowByte < 0 || lowByte > 0xFF)
        {
            return 0;
        }

        return (ushort)((highByte << 8) + lowByte);
    }

    private static ushort ParsePeGroupAddress(string head)
    {
        var suffix = head[3..];
        // The suffix is decimal and limited to 0–255, so "PE-255" gives 0x2FFF. Anything else
        // gives 0.
        if (!int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ||
            index < 0 || index > 0xFF)
        {
            return 0;
        }

        return (ushort)(0x2F00 + index);
    }

    private static int ParseWordLength(string serial)
    {
        // Any serial containing '.' is treated as one word.
        if (serial.Contains('.', StringComparison.Ordinal))
        {
            return 1;
        }

        // Only a two-ended range counts. For example "P0-10～P0-13" spans 10 to 13, giving 4 words.
        // A missing, reversed or unparseable end gives 1.
        var parts = serial.Split(FullWidthTilde, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
        {
            return 1;
        }

        // Only the number after the last hyphen is compared, so the group of each end is not
        // checked.
        var start = ParseAddressIndex(parts[0]);
        var end = ParseAddressIndex(parts[1]);
        if (start < 0 || end < 0 || end < start)
        {
            return 1;
        }

        return end - start + 1;
    }

    private static int ParseAddressIndex(string serial)
    {
        var head = serial.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[0];
        var separator = head.LastIndexOf('-');
        if (separator < 0)
        {
            // An end without a hyphen is read as a bare decimal. For example "P0-10～13" still
            // gives 4.
            return int.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole)
                ? whole
                : -1;
        }

        return separator >= head.Length - 1
            ? -1
            : int.TryParse(head[(separator + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                ? index
                : -1;
    }

    private static IReadOnlyList<ParameterOption> ParseOptions(string? comboText, string? description, bool isHex)
    {
        var hasComboText = !string.IsNullOrWhiteSpace(comboText);
        // When falling back to the description, one range line discards every line. A description
        // mixing "0～100: ..." with "1: Forward" therefore yields no options.
        var source = hasComboText ? comboText : description;
        if (string.IsNullOrWhiteSpace(source))
        {
            return Array.Empty<ParameterOption>();
        }

        var lines = source
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (!hasComboText && lines.Any(IsRangeDescriptionLine))
        {
            return Array.Empty<ParameterOption>();
        }

        // Options with the same value keep the first line, and the result is ordered by numeric
        // value.
        return lines
            .Select(line => TryParseOptionLine(line, isHex))
            .Where(option => option != null)
            .Cast<ParameterOption>()
            .GroupBy(option => option.Value)
            .Select(group => group.First())
            .OrderBy(option => option.Value)
            .ToArray();
    }

    private static bool IsRangeDescriptionLine(string line)
    {
        // Matches two numbers joined by either tilde and followed by a hyphen or a colon, for
        // example "0~100: percent".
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

        var text = line.Trim();
        // Skips lines that begin with a serial range such as "A1-2～A1-5". The option pattern would
        // otherwise read "A1" as a hex value, because it is made of hex digits.
        if (Regex.IsMatch(text, @"^[A-Fa-f]\d+-\d+\s*[~～]", RegexOptions.CultureInvariant))
        {
            return null;
        }

        // The value token allows a minus sign, a 0x prefix and hex digits, and the label is
        // everything after the separator. For example "1: Forward" gives 1 and "Forward".
        var match = Regex.Match(
            text,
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
        // Whether a token such as "10" is read as hex is decided by ParameterValueTextHelper. A
        // token it rejects drops the line.
        return ParameterValueTextHelper.TryParseRawValue(valueText, isHex, out value);
    }

    private static ParameterChangeState ParseChangeState(string? value)
    {
        return ParameterChangeStateParser.Parse(value);
    }

    private static long ParseNumber(string? text, bool isHex)
    {
        // Passes 0 as the value for a missing or unparseable default.
        return ParameterValueTextHelper.ParseRawValueOrDefault(text, isHex, 0);
    }

    private static long? ParseOptionalNumber(string? text, bool isHex)
    {
        // Min and max may come back null, and the compatibility normalisers receive them that way.
        return ParameterValueTextHelper.ParseOptionalRawValue(text, isHex);
    }

    private static bool ParseBoolean(string? text, bool defaultValue)
    {
        return bool.TryParse(text, out var value)
            ? value
            : defaultValue;
    }

    private static string NormalizeUnit(string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
        {
            return string.Empty;
        }

        var trimmed = unit.Trim();
        // The text is trimmed first, so a unit written as " - " also becomes empty.
        return trimmed == "-" ? string.Empty : trimmed;
    }
}
