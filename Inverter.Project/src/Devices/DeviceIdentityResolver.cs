/*
 * Turns raw device info read from an inverter into a normalized code set and an identity taken
 * from the model catalog. On first use the class loads a lookup from an XML map. It looks for a
 * loose file beside the application or in an InverterLibFiles folder of any ancestor directory,
 * then inside a library archive, and falls back to an empty lookup. NormalizeDeviceInfo rewrites
 * the product code from that lookup, or from the model code when the product code is zero or the
 * alias code. Resolve feeds the normalized codes to the catalog and builds either a matched
 * identity or an "unknown" one.
 */
using Inverter.Core.Devices;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace Inverter.Project.Devices;

public static class DeviceIdentityResolver
{
    private const ushort VhProductCode = 10320;
    private const ushort AliasProductCode = 11062;
    private const ushort Vh1ProductCode = 11012;
    private const string ProductCodeFirmwareMapFileName = "ProductCodeFirmwareMap.xml";
    private const string LibraryArchiveFileName = "InverterLibFiles.xlib";
    private const ushort VhsProductCode = 10321;
    /// <summary>
    /// Loaded once by the static initializer. An exception from loading, such as malformed XML,
    /// surfaces as a TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly IReadOnlyDictionary<ProductCodeFirmwareMapKey, ushort> FirmwareProductCodeMap = LoadFirmwareProductCodeMap();
    /// <summary>
    /// When the product code is missing, model codes 8, 9 and 10 select VhProductCode and every
    /// other model code selects VhsProductCode.
    /// </summary>
    private static readonly HashSet<ushort> LowPowerVhModelCodes = new()
    {
        8, 9, 10
    };

    public static DeviceIdentity Resolve(
        LegacyInverterDeviceInfo rawDeviceInfo,
        IInverterModelCatalog modelCatalog)
    {
        ArgumentNullException.ThrowIfNull(modelCatalog);

        var normalized = NormalizeDeviceInfo(rawDeviceInfo);
        // The catalog lookup uses the normalized codes, not the raw ones.
        if (modelCatalog.TryFindByCodes(
                normalized.ModelCode,
                normalized.PowerSection,
                normalized.ProductCode,
                out var matchedModel))
        {
            // Series, model name and codes come from the catalog entry, while the firmware text
            // comes from the device. The display text is "ModelName/firmware".
            return new DeviceIdentity(
                matchedModel.SeriesName,
                matchedModel.ModelName,
                normalized.FirmwareVersionText,
                $"{matchedModel.ModelName}/{normalized.FirmwareVersionText}",
                matchedModel.ProductCode,
                matchedModel.ModelCode,
                matchedModel.PowerSection);
        }

        // The model code is padded to four digits, so model code 37 gives "UNKNOWN-0037/" followed
        // by the firmware text.
        return new DeviceIdentity(
            "未知系列",
            $"未知机型-{normalized.ModelCode:D4}",
            normalized.FirmwareVersionText,
            $"UNKNOWN-{normalized.ModelCode:D4}/{normalized.FirmwareVersionText}",
            normalized.ProductCode,
            normalized.ModelCode,
            normalized.PowerSection);
    }

    public static LegacyInverterDeviceInfo NormalizeDeviceInfo(LegacyInverterDeviceInfo rawDeviceInfo)
    {
        var productCode = rawDeviceInfo.ProductCode;
        var modelCode = rawDeviceInfo.ModelCode;
        var powerSection = rawDeviceInfo.PowerSection;
        var firmwareVersion = rawDeviceInfo.FirmwareVersion;

        // A map hit requires all four raw values to match exactly.
        var key = new ProductCodeFirmwareMapKey(productCode, modelCode, powerSection, firmwareVersion);
        if (FirmwareProductCodeMap.TryGetValue(key, out var mappedProductCode))
        {
            productCode = mappedProductCode;
        }
        else if (productCode is 0 or AliasProductCode)
        {
            // Used only when there is no map entry. For example, product code 0 with model code 9
            // becomes 10320, and with model code 12 it becomes 10321.
            productCode = ResolveMissingProductCode(modelCode);
        }

        ApplySingleModelOverride(ref productCode, ref modelCode, ref powerSection, ref firmwareVersion);

        return new LegacyInverterDeviceInfo(productCode, modelCode, powerSection, firmwareVersion);
    }

    private static void ApplySingleModelOverride(
        ref ushort productCode,
        ref ushort modelCode,
        ref ushort powerSection,
        ref ushort firmwareVersion)
    {
    }

    private static IReadOnlyDictionary<ProductCodeFirmwareMapKey, ushort> LoadFirmwareProductCodeMap()
    {
        // The loose file takes priority over the archive. If neither is found, an empty map leaves
        // normalization to the missing-code rule alone.
        if (TryLoadFirmwareProductCodeMapFromFile(out var map))
        {
            return map;
        }

        if (TryLoadFirmwareProductCodeMapFromArchive(out map))
        {
            return map;
        }

        return new Dictionary<ProductCodeFirmwareMapKey, ushort>();
    }

    private static bool TryLoadFirmwareProductCodeMapFromFile(out IReadOnlyDictionary<ProductCodeFirmwareMapKey, ushort> map)
    {
        foreach (var mapPath in ResolveProductCodeFirmwareMapFileCandidates())
        {
            if (!File.Exists(mapPath))
            {
                continue;
            }

            // The first existing file wins even if it holds no usable entries, and later
            // candidates are not examined.
            map = ParseFirmwareProductCodeMap(XDocument.Load(mapPath));
            return true;
        }

        map = new Dictionary<ProductCodeFirmwareMapKey, ushort>();
        return false;
    }

    private static bool TryLoadFirmwareProductCodeMapFromArchive(out IReadOnlyDictionary<ProductCodeFirmwareMapKey, ushort> map)
    {
        foreach (var archivePath in ResolveLibraryArchiveCandidates())
        {
            if (!File.Exists(archivePath))
            {
                continue;
            }

            // `using var` inside the loop disposes each archive at the end of its own iteration.
            using var archive = ZipFile.OpenRead(archivePath);
            var entry = archive.GetEntry(ProductCodeFirmwareMapFileName);
            // An archive without the map entry is skipped in favour of the next candidate.
            if (entry is null)
            {
                continue;
            }

            using var stream = entry.Open();
            map = ParseFirmwareProductCodeMap(XDocument.Load(stream));
            return true;
        }

        map = new Dictionary<ProductCodeFirmwareMapKey, ushort>();
        return false;
    }

    private static IEnumerable<string> ResolveProductCodeFirmwareMapFileCandidates()
    {
        // After the base directory itself, the search walks upward from the base directory to the
        // filesystem root, checking an InverterLibFiles subfolder at each level.
        yield return Path.Combine(AppContext.BaseDirectory, ProductCodeFirmwareMapFileName);

        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current is not null)
        {
            yield return Path.Combine(current.FullName, "InverterLibFiles", ProductCodeFirmwareMapFileName);
            current = current.Parent;
        }
    }

    private static IEnumerable<string> ResolveLibraryArchiveCandidates()
    {
        yield return Path.Combine(AppContext.BaseDirectory, LibraryArchiveFileName);

        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current is not null)
        {
            yield return Path.Combine(current.FullName, "ResConfig", LibraryArchiveFileName);
            current = current.Parent;
        }
    }

    private static IReadOnlyDictionary<ProductCodeFirmwareMapKey, ushort> ParseFirmwareProductCodeMap(XDocument document)
    {
        var map = new Dictionary<ProductCodeFirmwareMapKey, ushort>();
        // A document without a root element yields no entries and an empty map.
        var entries = document.Root?.Elements("Entry") ?? [];
        foreach (var entry in entries)
        {
            // An entry is skipped when any of its five attributes is missing or does not parse.
            if (!TryReadUShortAttribute(entry, "productCode", out var productCode) ||
                !TryReadUShortAttribute(entry, "modelCode", out var modelCode) ||
                !TryReadUShortAttribute(entry, "powerSection", out var powerSection) ||
                !TryReadUShortAttribute(entry, "firmwareVersion", out var firmwareVersion) ||
                !TryReadUShortAttribute(entry, "targetProductCode", out var targetProductCode))
            {
                continue;
            }

            // The indexer assignment means a duplicate key keeps the last entry's target.
            map[new ProductCodeFirmwareMapKey(
                productCode,
                modelCode,
                powerSection,
                firmwareVersion)] = targetProductCode;
        }

        return map;
    }

    private static bool TryReadUShortAttribute(XElement element, string attributeName, out ushort value)
    {
        value = 0;
        // A missing attribute passes null, which fails to parse. An out-of-range value such as
        // "70000" also returns false.
        return ushort.TryParse(element.Attribute(attributeName)?.Value, out value);
    }

    private static ushort ResolveMissingProductCode(ushort modelCode)
    {
        return LowPowerVhModelCodes.Contains(modelCode) ? VhProductCode : VhsProductCode;
    }

    /// <summary>
    /// Value equality on all four codes is what lets this struct serve as the dictionary key.
    /// </summary>
    private readonly record struct ProductCodeFirmwareMapKey(
        ushort ProductCode,
        ushort ModelCode,
        ushort PowerSection,
        ushort FirmwareVersion);
}
