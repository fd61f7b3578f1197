/*
 * Reads recipe parameters from an .xlsx workbook by opening its zip parts directly and groups the
 * rows into devices. Read copies the file into memory and resolves the shared-string table. It
 * then turns the sheet1 worksheet part into dense rows of cell text and maps normalized header
 * names to column indexes. Each data row that has a function code is keyed by station/IP, device
 * name, model and firmware. Rows with the same key feed one builder, which keeps one parameter per
 * code. Devices are returned in the order their first row appears.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace Inverter.UI.Services.RecipeExport;

internal static class MultiRecipeExportWorkbookReader
{
    private static readonly XNamespace SpreadsheetNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public static IReadOnlyList<MultiRecipeRecipeDevice> Read(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!File.Exists(filePath))
            throw new FileNotFoundException("配方文件不存在。", filePath);

        // The share flags let the file be opened even while another program holds it open for
        // writing. Copying into a MemoryStream gives ZipArchive a seekable stream to read from.
        using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var memory = new MemoryStream();
        fileStream.CopyTo(memory);
        memory.Position = 0;

        using var archive = new ZipArchive(memory, ZipArchiveMode.Read, leaveOpen: false);
        IReadOnlyList<string> sharedStrings = ReadSharedStrings(archive);
        IReadOnlyList<IReadOnlyList<string>> rows = ReadWorksheetRows(OpenWorksheet(archive), sharedStrings);
        // A sheet that is empty or holds only a header row returns no devices before any column
        // check runs. Such a file never throws for missing columns.
        if (rows.Count <= 1)
            return Array.Empty<MultiRecipeRecipeDevice>();

        Dictionary<string, int> headerMap = BuildHeaderMap(rows[0]);
        // Every candidate goes through NormalizeHeader, so headers that differ only in spaces or
        // letter case still match.
        int stationOrIpIndex = ResolveRequiredColumnIndex(headerMap, ["从站号/ip", "从站号/ip地址", "从站号/ip "], "从站号/IP");
        int deviceNameIndex = ResolveRequiredColumnIndex(headerMap, ["设备名称"], "设备名称");
        int modelColumnIndex = ResolveRequiredColumnIndex(headerMap, ["驱动器型号", "驱动器型号/固件版本"], "驱动器型号");
        int codeIndex = ResolveRequiredColumnIndex(headerMap, ["功能码"], "功能码");
        int nameIndex = ResolveRequiredColumnIndex(headerMap, ["功能码名称"], "功能码名称");
        int valueIndex = ResolveRequiredColumnIndex(headerMap, ["参数值"], "参数值");
        // Firmware and remark columns are optional. When a column is absent, its value is an empty
        // string for every row.
        int? firmwareIndex = TryResolveColumnIndex(headerMap, ["固件版本"]);
        int? remarkIndex = TryResolveColumnIndex(headerMap, ["备注"]);

        var builders = new List<MultiRecipeRecipeDeviceBuilder>();
        // The lookup ignores case, so rows whose identity text differs only in case merge into one
        // device. The builders list preserves first-seen order for the result.
        var lookup = new Dictionary<string, MultiRecipeRecipeDeviceBuilder>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows.Skip(1))
        {
            // Rows with a blank function code are skipped, which also drops fully empty rows.
            string key = GetCell(row, codeIndex);
            if (string.IsNullOrWhiteSpace(key))
                continue;

            string rawModel = GetCell(row, modelColumnIndex);
            string rawFirmware = firmwareIndex is null ? string.Empty : GetCell(row, firmwareIndex.Value);
            // With no firmware cell, a model cell of "ABC/1.2" yields model "ABC" and firmware
            // "1.2". Such a row groups with rows that carry those values in separate columns.
            var (modelName, firmwareVersion) = ParseIdentity(rawModel, rawFirmware);
            string deviceMapKey = string.Join(
                "|",
                GetCell(row, stationOrIpIndex),
                GetCell(row, deviceNameIndex),
                modelName,
                firmwareVersion);

            if (!lookup.TryGetValue(deviceMapKey, out var builder))
            {
                // Identity text is taken from the first row of each group. Later rows that differ
                // only in case keep that row's casing.
                builder = new MultiRecipeRecipeDeviceBuilder(
                    GetCell(row, stationOrIpIndex),
                    GetCell(row, deviceNameIndex),
                    modelName,
                    firmwareVersion);
                lookup[deviceMapKey] = builder;
                builders.Add(builder);
            }

            // A repeated function code within one device replaces the earlier parameter's values
            // but keeps its original position.
            builder.UpsertParameter(new MultiRecipeRecipeParameter(
                key,
                GetCell(row, nameIndex),
                GetCell(row, valueIndex),
                remarkIndex is null ? string.Empty : GetCell(row, remarkIndex.Value)));
        }

        return builders.Select(builder => builder.Device).ToArray();
    }

    private static IReadOnlyList<string> ReadSharedStrings(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
            return Array.Empty<string>();

        using var stream = entry.Open();
        XDocument document = XDocument.Load(stream);
        // Items are kept in document order, because cells of type "s" refer to them by zero-based
        // position.
        return document.Root?.Elements(SpreadsheetNamespace + "si")
            .Select(ReadStringItem)
            .ToArray() ?? Array.Empty<string>();
    }

    private static XDocument OpenWorksheet(ZipArchive archive)
    {
        // A workbook without this part throws, instead of being treated as empty.
        var entry = archive.GetEntry("xl/worksheets/sheet1.xml")
                    ?? throw new InvalidOperationException("配方文件缺少工作表数据。");
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    private static IReadOnlyList<IReadOnlyList<string>> ReadWorksheetRows(XDocument worksheet, IReadOnlyList<string> sharedStrings)
    {
        var rows = new List<IReadOnlyList<string>>();
        XElement? sheetData = worksheet.Root?.Element(SpreadsheetNamespace + "sheetData");
        if (sheetData is null)
            return rows;

        foreach (var row in sheetData.Elements(SpreadsheetNamespace + "row"))
        {
            // Cells can be sparse, so values are first collected by column. They are then expanded
            // into an array where gaps are empty strings, which keeps header indexes aligned. For
            // example, cells in A and C give ["a", "", "c"].
            Dictionary<int, string> values = new Dictionary<int, string>();
            int maxColumn = 0;
            foreach (var cell in row.Elements(SpreadsheetNamespace + "c"))
            {
                // A cell with no reference attribute is treated as column 0.
                int columnIndex = ParseColumnIndex((string?)cell.Attribute("r"));
                maxColumn = Math.Max(maxColumn, columnIndex);
                values[columnIndex] = ReadCellValue(cell, sharedStrings);
            }

            // A row with no cells still produces a one-element array holding an empty string.
            string[] materialized = new string[maxColumn + 1];
            for (int i = 0; i <= maxColumn; i++)
                materialized[i] = values.TryGetValue(i, out string? value) ? value : string.Empty;
            rows.Add(materialized);
        }

        return rows;
    }

    private static Dictionary<string, int> BuildHeaderMap(IReadOnlyList<string> headerRow)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < headerRow.Count; i++)
        {
            // If two header cells normalize to the same text, the later column's index wins.
            string normalized = NormalizeHeader(headerRow[i]);
            if (!string.IsNullOrWhiteSpace(normalized))
                map[normalized] = i;
        }

        return map;
    }

    private static int ResolveRequiredColumnIndex(
        IReadOnlyDictionary<string, int> headerMap,
        IReadOnlyList<string> candidates,
        string displayName)
    {
        int? index = TryResolveColumnIndex(headerMap, candidates);
        if (index is null)
            throw new InvalidOperationException($"配方文件缺少“{displayName}”列。");

        return index.Value;
    }

    private static int? TryResolveColumnIndex(IReadOnlyDictionary<string, int> headerMap, IReadOnlyList<string> candidates)
    {
        foreach (string candidate in candidates)
        {
            // Candidates are tried in order, and the first one present in the header decides the
            // column.
            if (headerMap.TryGetValue(NormalizeHeader(candidate), out int index))
                return index;
        }

        return null;
    }

    /// <summary>
    /// Only the ASCII space is removed. For example, " 参数 值 " becomes "参数值".
    /// </summary>
    private static string NormalizeHeader(string? header)
        => (header ?? string.Empty).Trim().Replace(" ", string.Empty, StringComparison.Ordinal).ToLowerInvariant();

    /// <summary>
    /// An index past the end of a short row yields an empty string, not an exception.
    /// </summary>
    private static string GetCell(IReadOnlyList<string> row, int index)
        => index < 0 || index >= row.Count ? string.Empty : row[index].Trim();

    private static (string ModelName, string FirmwareVersion) ParseIdentity(string rawModel, string rawFirmware)
    {
        string model = rawModel.Trim();
        string firmware = rawFirmware.Trim();
        if (!string.IsNullOrWhiteSpace(firmware))
            return (model, firmware);

        // A slash at the first or last position does not split the text. For example, "/1.0" and
        // "ABC/" stay whole as the model with empty firmware.
        int slash = model.IndexOf('/');
        if (slash <= 0 || slash >= model.Length - 1)
            return (model, string.Empty);

        return (model[..slash].Trim(), model[(slash + 1)..].Trim());
    }

    /// <summary>
    /// All text runs inside the item are joined, so rich-text strings become one plain string.
    /// </summary>
    private static string ReadStringItem(XElement stringItem)
        => string.Concat(stringItem.Descendants(SpreadsheetNamespace + "t").Select(node => node.Value));

    private static string ReadCellValue(XElement cell, IReadOnlyList<string> sharedStrings)
    {
        string type = (string?)cell.Attribute("t") ?? string.Empty;
        // Inline strings and shared-string references are resolved to text. Any other type returns
        // the raw stored value text, or empty if there is none.
        return type switch
        {
            "inlineStr" => string.Concat(cell.Descendants(SpreadsheetNamespace + "t").Select(node => node.Value)),
            "s" => TryReadSharedString(cell, sharedStrings),
            _ => cell.Element(SpreadsheetNamespace + "v")?.Value ?? string.Empty
        };
    }

    private static string TryReadSharedString(XElement cell, IReadOnlyList<string> sharedStrings)
    {
        string raw = cell.Element(SpreadsheetNamespace + "v")?.Value ?? string.Empty;
        // An unparsable or out-of-range index yields an empty string.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
               && index >= 0
               && index < sharedStrings.Count
            ? sharedStrings[index]
            : string.Empty;
    }

    private static int ParseColumnIndex(string? cellReference)
    {
        if (string.IsNullOrWhiteSpace(cellReference))
            return 0;

        int value = 0;
        foreach (char ch in cellReference)
        {
            if (!char.IsLetter(ch))
                break;

            // Letters are read as base-26 digits with A=1, and lowercase letters are accepted. For
            // example, "AB12": A gives 1, then B gives 1*26+2=28. The final step makes it
            // zero-based, giving 27.
            value = value * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }

        return Math.Max(value - 1, 0);
    }
}

/// <summary>
/// Holds the current immutable device record and replaces it with a new record on each parameter
/// upsert. The dictionary maps each function code, ignoring case, to its position in the parameter
/// list.
/// </summary>
internal sealed class MultiRecipeRecipeDeviceBuilder
{
    private readonly Dictionary<string, int> _parameterIndexes = new(StringComparer.OrdinalIgnoreCase);

    public MultiRecipeRecipeDeviceBuilder(string stationOrIp, string deviceName, string modelName, string firmwareVersion)
    {
        Device = new MultiRecipeRecipeDevice(
            stationOrIp,
            deviceName,
            modelName,
            firmwareVersion,
            Array.Empty<MultiRecipeRecipeParameter>());
    }

    public MultiRecipeRecipeDevice Device { get; private set; }

    public void UpsertParameter(MultiRecipeRecipeParameter parameter)
    {
        // A fresh list is built on each call, so a Device value read earlier keeps its old
        // parameter list.
        var parameters = Device.Parameters.ToList();
        if (_parameterIndexes.TryGetValue(parameter.Key, out int index))
        {
            parameters[index] = parameter;
        }
        else
        {
            _parameterIndexes[parameter.Key] = parameters.Count;
            parameters.Add(parameter);
        }

        // The record is rebuilt with a with expression. Only Parameters changes, and the identity
        // fields stay as constructed.
        Device = Device with { Parameters = parameters };
    }
}

public sealed record MultiRecipeRecipeDevice(
    string StationOrIp,
    string DeviceName,
    string ModelName,
    string FirmwareVersion,
    IReadOnlyList<MultiRecipeRecipeParameter> Parameters)
{
    /// <summary>
    /// Joins model and firmware with a slash, the same form ParseIdentity splits. For example,
    /// "ABC" and "1.2" give "ABC/1.2".
    /// </summary>
    public string IdentityText => string.IsNullOrWhiteSpace(FirmwareVersion)
        ? ModelName
        : $"{ModelName}/{FirmwareVersion}";

    /// <summary>
    /// Appends the device name in full-width parentheses when one is present.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(DeviceName)
        ? IdentityText
        : $"{IdentityText}（{DeviceName}）";
}

/// <summary>
/// Values are kept as the text read from the sheet, with no numeric parsing.
/// </summary>
public sealed record MultiRecipeRecipeParameter(
    string Key,
    string Name,
    string ValueText,
    string Remark);
