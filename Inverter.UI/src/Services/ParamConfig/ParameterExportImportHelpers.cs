/*
 * Converts a device's parameter catalog to and from CSV for export and import. ParameterCsvHelper
 * writes escaped rows and reads a key-to-value map from a file by locating header columns. The
 * export and import snapshot builders walk the session catalog's function-group definitions, group
 * and sort them by address, and build per-parameter snapshots. Each snapshot uses the runtime
 * value from ParameterRuntimeValueResolver and display text from the localization service. The
 * import builder keeps only definitions whose key appears in the file, and for each one decides
 * whether the text parsed, is in range, is writable and differs from the current value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Localization;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.ParamConfig;

internal static class ParameterCsvHelper
{
    /// <summary>
    /// Every line, the header included, is built by escaping each cell and joining with commas, and
    /// ends with AppendLine's environment newline. Rows are not checked against the header count,
    /// so a short or long row is written as it is.
    /// </summary>
    public static string BuildCsvContent(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine(string.Join(",", headers.Select(EscapeCell)));
        foreach (var values in rows)
        {
            builder.AppendLine(string.Join(",", values.Select(EscapeCell)));
        }

        return builder.ToString();
    }

    /// <summary>
    /// The whole file is read and split with ReadAllLines, so a quoted cell holding a line break is
    /// split across two lines and each half is parsed as its own row. A missing file throws from
    /// File.ReadAllLines, which is not caught here. The returned map compares keys
    /// case-insensitively, and an unusable file gives an empty map rather than an error.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadEntries(
        string filePath,
        IReadOnlyList<string> keyHeaderCandidates,
        IReadOnlyList<string> valueHeaderCandidates)
    {
        var lines = File.ReadAllLines(filePath, System.Text.Encoding.UTF8);
        // Zero lines, or only a header line, leaves no data rows to read.
        if (lines.Length <= 1)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var header = SplitCsvLine(lines[0]);
        var keyIndex = FindColumnIndex(header, keyHeaderCandidates);
        var valueIndex = FindColumnIndex(header, valueHeaderCandidates);
        // If either column is missing from the header, the whole file is ignored.
        if (keyIndex < 0 || valueIndex < 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var lineIndex = 1; lineIndex < lines.Length; lineIndex++)
        {
            if (string.IsNullOrWhiteSpace(lines[lineIndex]))
            {
                continue;
            }

            var cells = SplitCsvLine(lines[lineIndex]);
            // A row needs more cells than the larger index. For example, with the key in column 0
            // and the value in column 3, a row with fewer than 4 cells is skipped.
            if (cells.Count <= Math.Max(keyIndex, valueIndex))
            {
                continue;
            }

            var key = cells[keyIndex].Trim();
            var value = cells[valueIndex].Trim();
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // A repeated key, matched case-insensitively, overwrites the earlier one, so the last
            // row wins.
            entries[key] = value;
        }

        return entries;
    }

    /// <summary>
    /// Null or empty text becomes an empty cell. Quotes are doubled first, and the cell is wrapped
    /// in quotes only if it contains a comma, quote, CR or LF. For example, a"b becomes a""b, which
    /// contains a quote and is written as "a""b".
    /// </summary>
    public static string EscapeCell(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var escaped = text.Replace("\"", "\"\"", StringComparison.Ordinal);
        return escaped.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? escaped
            : $"\"{escaped}\"";
    }

    /// <summary>
    /// The outer loop runs over the header, so the leftmost matching column wins regardless of
    /// candidate order. For example, with the header CurrentValue,ImportValue and ImportValue
    /// listed first among the candidates, index 0 is returned. Cells are trimmed and compared
    /// case-insensitively, and -1 means no match.
    /// </summary>
    private static int FindColumnIndex(IReadOnlyList<string> header, IReadOnlyList<string> candidates)
    {
        for (var index = 0; index < header.Count; index++)
        {
            var value = header[index].Trim();
            foreach (var candidate in candidates)
            {
                if (string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// A quote toggles quoted mode and is not kept, and a comma outside quotes ends a cell. The
    /// result always has at least one cell, and a trailing comma adds an empty last cell. For
    /// example, a,"b,""c""" gives the cells a and b,"c".
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var cells = new List<string>();
        var builder = new System.Text.StringBuilder();
        var insideQuotes = false;

        for (var index = 0; index < line.Length; index++)
        {
            var current = line[index];
            if (current == '"')
            {
                // A doubled quote counts as one literal quote only inside quotes. Outside quotes,
                // the pair toggles twice and adds nothing.
                if (insideQuotes && index + 1 < line.Length && line[index + 1] == '"')
                {
                    builder.Append('"');
                    index++;
                    continue;
                }

                insideQuotes = !insideQuotes;
                continue;
            }

            if (current == ',' && !insideQuotes)
            {
                cells.Add(builder.ToString());
                builder.Clear();
                continue;
            }

            builder.Append(current);
        }

        cells.Add(builder.ToString());
        return cells;
    }
}

internal static class ParameterExportNameHelper
{
    /// <summary>
    /// A blank device name is replaced by a fixed placeholder. The timestamp uses local time to the
    /// second, so two exports in the same second get the same name.
    /// </summary>
    public static string BuildAllGroupsFileName(string deviceDisplayName)
    {
        var safeName = string.IsNullOrWhiteSpace(deviceDisplayName) ? "未命名设备" : deviceDisplayName;
        var sanitized = SanitizeFileName(safeName);
        return $"{sanitized}_ExportInfo_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
    }

    public static string BuildGroupDisplayName(string group)
    {
        return ParameterLocalizationService.Instance.GetGroupDisplayTitle(group);
    }

    /// <summary>
    /// Each character in Path.GetInvalidFileNameChars becomes an underscore, so the length is kept.
    /// A blank result falls back to the same placeholder.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(fileName
            .Select(character => invalidChars.Contains(character) ? '_' : character)
            .ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "未命名设备" : sanitized;
    }
}

internal static class ParameterExportSnapshotBuilder
{
    /// <summary>
    /// Every function-group definition is exported, and the checked keys only set a flag on each
    /// snapshot. Groups are ordered by their lowest address, then by group key, and parameters
    /// within a group by address, then by key. A null session yields an empty list.
    /// </summary>
    public static IReadOnlyList<ParamExportGroupSnapshot> Build(IDeviceSession session, IEnumerable<string> checkedParameterKeys)
    {
        if (session is null)
        {
            return Array.Empty<ParamExportGroupSnapshot>();
        }

        // The case-insensitive set lets checked keys match definitions whatever their casing.
        var checkedKeys = checkedParameterKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return session.Catalog.Definitions
            .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group))
            .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Min(definition => definition.Address))
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ParamExportGroupSnapshot(
                group.Key,
                ParameterExportNameHelper.BuildGroupDisplayName(group.Key),
                group.OrderBy(definition => definition.Address)
                    .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(definition => BuildParameterSnapshot(session, definition, checkedKeys))
                    .ToArray()))
            .ToArray();
    }

    private static ParamExportParameterSnapshot BuildParameterSnapshot(
        IDeviceSession session,
        ParameterDefinition definition,
        IReadOnlySet<string> checkedKeys)
    {
        // This uses the key-only overload, so the value is the pending one, else the actual one,
        // else 0, not definition.DefaultValue.
        var currentValue = ParameterRuntimeValueResolver.GetCurrentValueOrDefault(
            session,
            definition.Key);

        // The modified flag compares raw numbers with the default, not display strings.
        return new ParamExportParameterSnapshot(
            definition.Key,
            definition.Group,
            ParameterLocalizationService.Instance.GetDisplayName(definition),
            ParameterLocalizationService.Instance.GetDisplayValue(definition, currentValue),
            ParameterLocalizationService.Instance.GetDisplayValue(definition, definition.DefaultValue),
            currentValue != definition.DefaultValue,
            checkedKeys.Contains(definition.Key));
    }
}

internal static class ParameterImportSnapshotBuilder
{
    /// <summary>
    /// Returns empty for a null session or a file that yields no entries. File keys absent from the
    /// catalog are dropped without notice, and catalog keys match file keys case-insensitively
    /// through the entry map's comparer. Ordering is the same as in the export builder.
    /// </summary>
    public static IReadOnlyList<ParamImportGroupSnapshot> Build(
        IDeviceSession session,
        string filePath)
    {
        if (session is null)
        {
            return Array.Empty<ParamImportGroupSnapshot>();
        }

        var importEntries = ReadImportEntries(filePath);
        if (importEntries.Count == 0)
        {
            return Array.Empty<ParamImportGroupSnapshot>();
        }

        return session.Catalog.Definitions
            .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group) && importEntries.ContainsKey(definition.Key))
            .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Min(definition => definition.Address))
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ParamImportGroupSnapshot(
                group.Key,
                ParameterExportNameHelper.BuildGroupDisplayName(group.Key),
                group.OrderBy(definition => definition.Address)
                    .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(definition => BuildParameterSnapshot(session, definition, importEntries[definition.Key]))
                    .ToArray()))
            .Where(group => group.Parameters.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// The key column is found from three header names and the value column from five. If a file
    /// has both an import-value column and a current-value column, the leftmost one is used.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadImportEntries(string filePath)
    {
        return ParameterCsvHelper.ReadEntries(
            filePath,
            ["参数", "Key", "Parameter"],
            ["导入值", "当前值", "ImportValue", "CurrentValue", "Current Value"]);
    }

    private static ParamImportParameterSnapshot BuildParameterSnapshot(
        IDeviceSession session,
        ParameterDefinition definition,
        string importValueText)
    {
        var currentValue = ParameterRuntimeValueResolver.GetCurrentValueOrDefault(
            session,
            definition.Key);

        var currentValueText = ParameterLocalizationService.Instance.GetDisplayValue(definition, currentValue);
        var parsedImportValue = ParameterLocalizationService.Instance.TryParseDisplayValue(definition, importValueText, out var candidateValue);

        // Writability and range are checked only when the text parsed, and a write is allowed only
        // if both pass.
        var isWritable = parsedImportValue && definition.Access != ParameterAccess.ReadOnly;
        var isWithinRange = parsedImportValue && IsWithinRange(definition, candidateValue);
        var canWrite = isWritable && isWithinRange;
        // Parsed text is re-rendered through GetDisplayValue, so it shows in the same form as the
        // current value. Unparsed text is kept as given.
        var normalizedImportValue = parsedImportValue
            ? ParameterLocalizationService.Instance.GetDisplayValue(definition, candidateValue)
            : importValueText;
        // A parsed value is compared with the raw current value. Unparsed text is compared with
        // the current display text, ignoring case.
        var isModified = parsedImportValue
            ? candidateValue != currentValue
            : !string.Equals(importValueText, currentValueText, StringComparison.OrdinalIgnoreCase);

        return new ParamImportParameterSnapshot(
            definition.Key,
            definition.Group,
            ParameterLocalizationService.Instance.GetDisplayName(definition),
            normalizedImportValue,
            currentValueText,
            parsedImportValue ? candidateValue : null,
            isModified,
            canWrite,
            canWrite && isModified);
    }

    /// <summary>
    /// Bounds are inclusive, and a missing bound leaves that side open. For example, with a minimum
    /// of 0 and a maximum of 100, 100 passes and 101 fails.
    /// </summary>
    private static bool IsWithinRange(ParameterDefinition definition, long value)
    {
        if (definition.MinimumValue.HasValue && value < definition.MinimumValue.Value)
        {
            return false;
        }

        if (definition.MaximumValue.HasValue && value > definition.MaximumValue.Value)
        {
            return false;
        }

        return true;
    }
}
