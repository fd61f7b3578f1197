/*
 * Loads inverter model definitions once, from the ModelInfo.xml entry of a zip library, and
 * answers lookups against that fixed list. The constructor picks the archive path and fails if
 * there is none. It then parses each ProductSeries into one definition per named model. Catalog
 * ids are split into model name and suffix, then matched by name through the alias table: an exact
 * match first, then a substring match. Lookups by numeric code prefer a concrete series entry. All
 * lookups scan the list in library order, so earlier entries win ties.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Inverter.Core.Devices;

namespace Inverter.Project.Devices;

public sealed class LegacyInverterModelCatalog : IInverterModelCatalog
{
    private const string LibraryArchiveFileName = "InverterLibFiles.xlib";
    private const string ModelInfoFileName = "ModelInfo.xml";

    /// <summary>
    /// Replaces only a whole trimmed name. "VH6-40P7" therefore finds the VH5 entry and reports its
    /// VH5 model name, while "VH6-40P7-X" is not aliased.
    /// </summary>
    private static readonly Dictionary<string, string> ModelAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VH6-40P7"] = "VH5-40P7",
        ["VH6-41P5"] = "VH5-41P5",
        ["VH6-42P2"] = "VH5-42P2",
        ["VH6-40P7-B"] = "VH5-40P7-B",
        ["VH6-41P5-B"] = "VH5-41P5-B",
        ["VH6-42P2-B"] = "VH5-42P2-B",
    };

    private readonly IReadOnlyList<InverterModelDefinition> _definitions;

    /// <summary>
    /// Does file I/O. It throws FileNotFoundException when no archive is found and
    /// InvalidOperationException when the entry is missing. XML errors pass through unchanged.
    /// </summary>
    public LegacyInverterModelCatalog(string? libraryArchivePath = null)
    {
        _definitions = LoadDefinitionsFromArchive(ResolveLibraryArchivePath(libraryArchivePath));
    }

    public DeviceIdentity ResolveFromCatalogId(string? catalogId)
    {
        if (string.IsNullOrWhiteSpace(catalogId))
        {
            return new DeviceIdentity("未知系列", "未识别型号", string.Empty, string.Empty, null, null, null);
        }

        var normalizedCatalogId = catalogId.Trim();
        // Splits at the last slash. For example, "VH5-40P7/AB" gives model "VH5-40P7" and suffix
        // "AB", "VH5-40P7/" gives an empty suffix, and an id with no slash is all model name.
        var slashIndex = normalizedCatalogId.LastIndexOf('/');
        var modelName = slashIndex >= 0 ? normalizedCatalogId[..slashIndex] : normalizedCatalogId;
        var suffix = slashIndex >= 0 && slashIndex < normalizedCatalogId.Length - 1
            ? normalizedCatalogId[(slashIndex + 1)..]
            : string.Empty;

        // The definition supplies the series, the canonical model name and the codes, while the
        // suffix and trimmed id come from the input.
        if (TryFindByModelName(modelName, out var definition))
        {
            return new DeviceIdentity(
                definition.SeriesName,
                definition.ModelName,
                suffix,
                normalizedCatalogId,
                definition.ProductCode,
                definition.ModelCode,
                definition.PowerSection);
        }

        // For an unknown model, the series is guessed from the text and the codes stay null.
        return new DeviceIdentity(ParseSeriesName(modelName), modelName, suffix, normalizedCatalogId, null, null, null);
    }

    public bool TryFindByCodes(
        ushort modelCode,
        ushort powerSection,
        ushort productCode,
        out InverterModelDefinition? definition)
    {
        // All three codes must match. The array keeps one candidate set for both the preference
        // check and the fallback.
        var candidates = _definitions
            .Where(item => item.ModelCode == modelCode
                           && item.PowerSection == powerSection
                           && item.ProductCode == productCode)
            .ToArray();

        if (candidates.Length == 0)
        {
            definition = null;
            return false;
        }

        var preferred = ResolveConcreteSeriesDefinition(candidates) ?? candidates[0];
        definition = preferred;
        return true;
    }

    private static InverterModelDefinition? ResolveConcreteSeriesDefinition(
        IReadOnlyList<InverterModelDefinition> candidates)
    {
        // The series name must contain no slash and must prefix the model name with a hyphen.
        // Series "VH5" with model "VH5-40P7" qualifies; series "VH5/VH6" never does.
        return candidates.FirstOrDefault(item =>
            !item.SeriesName.Contains('/', StringComparison.Ordinal)
            && item.ModelName.StartsWith(item.SeriesName + "-", StringComparison.OrdinalIgnoreCase));
    }

    public bool TryFindByModelName(string? modelName, out InverterModelDefinition? definition)
    {
        definition = null;
        if (string.IsNullOrWhiteSpace(modelName))
        {
            return false;
        }

        var normalizedName = NormalizeModelName(modelName);

        // An exact name wins; otherwise this falls back to a substring match, so a short name such
        // as "40P7" returns the first model containing it in library order.
        var match = _definitions.FirstOrDefault(item => string.Equals(item.ModelName, normalizedName, StringComparison.OrdinalIgnoreCase))
                    ?? _definitions.FirstOrDefault(item => item.ModelName.Contains(normalizedName, StringComparison.OrdinalIgnoreCase));

        if (match is null)
        {
            return false;
        }

        definition = match;
        return true;
    }

    private static IReadOnlyList<InverterModelDefinition> LoadDefinitionsFromArchive(string libraryArchivePath)
    {
        // ParseSeriesDefinitions is lazy, so the ToArray below must run while the archive and
        // stream are still open.
        using var archive = ZipFile.OpenRead(libraryArchivePath);
        var entry = archive.GetEntry(ModelInfoFileName)
                    ?? throw new InvalidOperationException(
                        $"The model library '{libraryArchivePath}' does not contain '{ModelInfoFileName}'.");

        using var stream = entry.Open();
        var root = XDocument.Load(stream).Root;
        var definitions = root?.Element("ProductList")?
            .Elements("ProductSeries")
            .SelectMany(ParseSeriesDefinitions)
            .ToArray();

        // A missing root or ProductList gives an empty catalog rather than an error.
        return definitions ?? [];
    }

    private static IEnumerable<InverterModelDefinition> ParseSeriesDefinitions(XElement seriesElement)
    {
        // A series without a name is skipped together with all its models.
        var seriesName = seriesElement.Element("Series")?.Value?.Trim();
        if (string.IsNullOrWhiteSpace(seriesName))
        {
            yield break;
        }

        var modelInfos = seriesElement.Element("ModelInfos")?.Elements("DriverModelInfo") ?? [];
        foreach (var modelInfo in modelInfos)
        {
            var modelName = modelInfo.Element("ModelName")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(modelName))
            {
                continue;
            }

            // Codes that are missing or not numeric become 0. The model code comes from the
            // "Model" element.
            yield return new InverterModelDefinition(
                seriesName,
                ParseInt(modelInfo.Element("ProductCode")?.Value),
                modelName,
                ParseInt(modelInfo.Element("Model")?.Value),
                ParseInt(modelInfo.Element("PowerSection")?.Value));
        }
    }

    private static string ResolveLibraryArchivePath(string? configuredPath)
    {
        // A configured path is used only if it exists and its file name is the library name.
        // Otherwise the search falls back to the executable's folder without reporting it.
        if (IsLibraryArchivePath(configuredPath) && File.Exists(configuredPath))
        {
            return configuredPath!;
        }

        var nearExecutable = Path.Combine(AppContext.BaseDirectory, LibraryArchiveFileName);
        if (File.Exists(nearExecutable))
        {
            return nearExecutable;
        }

        throw new FileNotFoundException(
            $"The required model library '{LibraryArchiveFileName}' was not found near '{AppContext.BaseDirectory}'.");
    }

    private static bool IsLibraryArchivePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return string.Equals(Path.GetFileName(path), LibraryArchiveFileName, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeModelName(string modelName)
    {
        var normalized = modelName.Trim();
        return ModelAliases.TryGetValue(normalized, out var aliased)
            ? aliased
            : normalized;
    }

    private static string ParseSeriesName(string modelName)
    {
        if (string.IsNullOrWhiteSpace(modelName))
        {
            return "未知系列";
        }

        // Takes the text before the first hyphen, so "VH5-40P7" gives "VH5". A leading hyphen, as
        // in "-X", keeps the whole name.
        var separatorIndex = modelName.IndexOf('-');
        return separatorIndex > 0
            ? modelName[..separatorIndex]
            : modelName;
    }

    private static int ParseInt(string? value)
    {
        // Null, empty or non-numeric text yields 0, so a stored 0 cannot be told apart from a
        // missing value.
        return int.TryParse(value, out var parsed) ? parsed : 0;
    }
}
