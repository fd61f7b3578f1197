/*
 * Chooses the oscilloscope channel list and the natural sampling frequency for a device session. A
 * session counts as servo only if it uses Modbus RTU and its series, model or catalog id starts
 * with DS, DM, DL or DF. Other sessions get the fixed standard list. For servo sessions, a
 * SampRegVal.xml file is parsed once into per-serial channel lists, and the longest serial found
 * inside the device identity picks one, with Other as the fallback.
 */
using System.IO;
using System.Xml.Linq;
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Sessions;

namespace Inverter.UI.Services.Oscilloscope;

public static class ServoCurveOscilloscopeCatalog
{
    private const string CatalogFileName = "SampRegVal.xml";

    /// <summary>
    /// Lazy runs LoadCatalogs at most once, on the first servo GetChannels call, and every later
    /// call shares that result; in the default mode, an exception thrown while loading is cached
    /// and rethrown on each access.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyList<RealOscilloscopeChannelDefinition>>> Catalogs =
        new(LoadCatalogs);

    public static bool IsServoCurveSession(IDeviceSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Only Modbus RTU sessions can be servo sessions, whatever their identity strings say.
        if (session.Profile.Protocol != DeviceProtocolKind.ModbusRtu)
            return false;

        return LooksLikeServoIdentity(session.DeviceIdentity);
    }

    public static IReadOnlyList<RealOscilloscopeChannelDefinition> GetChannels(IDeviceSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        if (!IsServoCurveSession(session))
            return RealOscilloscopeChannelCatalog.Channels;

        var catalogs = Catalogs.Value;
        var key = ResolveCatalogKey(session.DeviceIdentity, catalogs.Keys);
        if (key is not null && catalogs.TryGetValue(key, out var matchedChannels))
            return matchedChannels;

        // This is reached when no serial matched. If there is no Other entry, or no catalog file
        // at all, a servo session gets an empty list, not the standard one.
        return catalogs.TryGetValue("Other", out var otherChannels)
            ? otherChannels
            : Array.Empty<RealOscilloscopeChannelDefinition>();
    }

    /// <summary>
    /// This does not check for a servo session itself. The tests run in order, so DS5L2 must come
    /// before the DS5 rules: a model DS5L2-xx yields 20000, DS5P or DS5C1 yields 30000, a DS3 name
    /// that does not also contain DS5 yields 24000, and anything else yields 36000.
    /// </summary>
    public static int ResolveNaturalFrequency(IDeviceSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var normalized = (session.DeviceIdentity.ModelName + " " + session.DeviceIdentity.CatalogId).ToUpperInvariant();
        if (normalized.Contains("DS5L2", StringComparison.OrdinalIgnoreCase))
            return 20000;

        if (normalized.Contains("DS5P", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("DS5C1", StringComparison.OrdinalIgnoreCase))
        {
            return 30000;
        }

        if (normalized.Contains("DS3", StringComparison.OrdinalIgnoreCase) &&
            !normalized.Contains("DS5", StringComparison.OrdinalIgnoreCase))
        {
            return 24000;
        }

        return 36000;
    }

    private static bool LooksLikeServoIdentity(DeviceIdentity identity)
    {
        return LooksLikeServoValue(identity.Series) ||
               LooksLikeServoValue(identity.ModelName) ||
               LooksLikeServoValue(identity.CatalogId);
    }

    /// <summary>
    /// Null or whitespace counts as not servo; otherwise the trimmed, uppercased prefix decides, so
    /// " ds5 " matches through DS.
    /// </summary>
    internal static bool LooksLikeServoValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.Trim().ToUpperInvariant();
        return normalized.StartsWith("DS", StringComparison.Ordinal) ||
               normalized.StartsWith("DM", StringComparison.Ordinal) ||
               normalized.StartsWith("DL", StringComparison.Ordinal) ||
               normalized.StartsWith("DF", StringComparison.Ordinal);
    }

    /// <summary>
    /// Keys are tried longest first and matched as substrings of any identity value, so with keys
    /// DS5 and DS5L2 a model DS5L2-400 resolves to DS5L2. Other is skipped here because GetChannels
    /// applies it as the fallback; null means no key matched.
    /// </summary>
    private static string? ResolveCatalogKey(DeviceIdentity identity, IEnumerable<string> availableKeys)
    {
        var candidates = new[] { identity.ModelName, identity.Series, identity.CatalogId }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().ToUpperInvariant())
            .ToList();

        foreach (var key in availableKeys.Where(key => !string.Equals(key, "Other", StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(key => key.Length))
        {
            if (candidates.Any(candidate => candidate.Contains(key, StringComparison.OrdinalIgnoreCase)))
                return key;
        }

        return null;
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<RealOscilloscopeChannelDefinition>> LoadCatalogs()
    {
        var catalogPath = FindCatalogFile();
        if (catalogPath is null || !File.Exists(catalogPath))
        {
            // A missing file yields an empty dictionary, and the Lazy keeps it for the life of the
            // process, so a file added later is not picked up.
            return new Dictionary<string, IReadOnlyList<RealOscilloscopeChannelDefinition>>(StringComparer.OrdinalIgnoreCase);
        }

        var document = XDocument.Load(catalogPath);
        var results = new Dictionary<string, IReadOnlyList<RealOscilloscopeChannelDefinition>>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in document.Root?.Elements("EverySerial") ?? Enumerable.Empty<XElement>())
        {
            var serial = (entry.Element("Serial")?.Value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(serial))
                continue;

            // SingleVal entries that ParseChannel rejects are dropped. An entry with no Regs still
            // registers its serial, with an empty list.
            var channels = entry.Element("Regs")?
                .Elements("SingleVal")
                .Select(ParseChannel)
                .Where(channel => channel is not null)
                .Cast<RealOscilloscopeChannelDefinition>()
                .ToList()
                ?? new List<RealOscilloscopeChannelDefinition>();

            // Indexer assignment means that a serial repeated in the file keeps only its last
            // entry.
            results[serial.ToUpperInvariant()] = channels;
        }

        return results;
    }

    private static string? FindCatalogFile()
    {
        var roots = new[]
        {
            AppContext.BaseDirectory,
            Environment.CurrentDirectory
        };

        foreach (var root in roots.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var directory = new DirectoryInfo(root);
            // The base directory is searched before the current directory. Each is walked upward
            // through its parents, and the first ResConfig/config/SampRegVal.xml found is
            // returned, so the nearest copy wins.
            while (directory is not null)
            {
                var candidate = Path.Combine(directory.FullName, "ResConfig", "config", CatalogFileName);
                if (File.Exists(candidate))
                    return candidate;

                directory = directory.Parent;
            }
        }

        return null;
    }

    private static RealOscilloscopeChannelDefinition? ParseChannel(XElement element)
    {
        var name = (element.Element("Name")?.Value ?? string.Empty).Trim();
        var rawValue = (element.Element("Value")?.Value ?? element.Element("Val")?.Value ?? string.Empty).Trim();
        // The address must parse as a decimal from 0 to 65535, so hex text or an out-of-range
        // value drops the entry; Val is read only when Value is absent.
        if (string.IsNullOrWhiteSpace(name) || !ushort.TryParse(rawValue, out var address))
            return null;

        var displayName = name.Replace('_', ' ').Trim();
        var (unit, coefficient, minimum, maximum) = ResolveDisplayDefaults(displayName);

        // The address becomes the channel code, with no bit slice, parameter key or parameter
        // address, so Key takes the code branch; for example, address 4096 gives 1000:00:00
        // followed by the name.
        return new RealOscilloscopeChannelDefinition(
            "伺服曲线",
            displayName,
            address,
            unit,
            coefficient,
            minimum,
            maximum);
    }

    /// <summary>
    /// The first matching keyword wins, so a name containing both TEMPERATURE and POWER gets C with
    /// a 0 to 180 range. The coefficient is 1 in every case.
    /// </summary>
    private static (string Unit, double Coefficient, double Minimum, double Maximum) ResolveDisplayDefaults(string displayName)
    {
        var normalized = displayName.ToUpperInvariant();
        if (normalized.Contains("VOLTAGE", StringComparison.Ordinal))
            return ("V", 1d, 0d, 800d);
        if (normalized.Contains("TEMPERATURE", StringComparison.Ordinal))
            return ("C", 1d, 0d, 180d);
        if (normalized.Contains("POWER", StringComparison.Ordinal))
            return ("W", 1d, -5000d, 5000d);
        if (normalized.Contains("TORQUE", StringComparison.Ordinal) || normalized.Contains("CURRENT", StringComparison.Ordinal))
            return ("A", 1d, -50d, 50d);
        if (normalized.Contains("SPEED", StringComparison.Ordinal))
            return ("RPM", 1d, -5000d, 5000d);
        if (normalized.Contains("POSITION", StringComparison.Ordinal))
            return (string.Empty, 1d, -100000d, 100000d);

        return (string.Empty, 1d, -1000d, 1000d);
    }
}
