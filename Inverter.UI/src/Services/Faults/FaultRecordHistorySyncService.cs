/*
 * Reads the drive's three most recent fault slots from parameter group P7 and turns them into
 * project fault records. Each slot map names a fault type key and nine detail keys, and a slot is
 * used only when the session catalog defines at least one of its keys. Raw values are turned into
 * text through option localization or unit scaling, and fault names, reasons and solutions come
 * from the fault code catalog, with fallbacks when it has no entry. The recorder service uses
 * these helpers for the full sync on connect and for building and merging single live records.
 */
using System.Globalization;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Projects;
using Inverter.UI.Localization;

namespace Inverter.UI.Services.Faults;

internal static class FaultRecordHistorySyncService
{
    /// <summary>
    /// Each entry is a record name and ten parameter keys; the order of the entries sets the order
    /// of the records built from them.
    /// </summary>
    private static readonly FaultRecordParameterMap[] FaultRecordMaps =
    [
        new FaultRecordParameterMap("最近1次", "P7-00", "P7-03", "P7-04", "P7-05", "P7-06", "P7-07", "P7-08", "P7-09", "P7-10", "P7-11"),
        new FaultRecordParameterMap("最近2次", "P7-01", "P7-13", "P7-14", "P7-15", "P7-16", "P7-17", "P7-18", "P7-19", "P7-20", "P7-21"),
        new FaultRecordParameterMap("最近3次", "P7-02", "P7-23", "P7-24", "P7-25", "P7-26", "P7-27", "P7-28", "P7-29", "P7-30", "P7-31")
    ];

    /// <summary>
    /// The union of all slot keys, deduplicated case-insensitively.
    /// </summary>
    internal static IReadOnlyList<string> SnapshotParameterKeys { get; } =
        FaultRecordMaps.SelectMany(map => map.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Only the first slot's keys, which are all a live append needs to refresh.
    /// </summary>
    internal static IReadOnlyList<string> LatestSnapshotParameterKeys { get; } = FaultRecordMaps[0].Keys;

    /// <summary>
    /// True when some slot with a catalog definition already has an actual value for its fault type
    /// key, meaning the drive's fault slots have been read at least once.
    /// </summary>
    internal static bool HasDriveSnapshotValue(IDeviceSession session)
    {
        return FaultRecordMaps.Where(map => HasAnyDefinition(session, map))
            .Any(map => session.Runtime.TryGetActualValue(map.FaultTypeKey, out _));
    }

    /// <summary>
    /// Fills the identity and description fields only; the measurement fields stay unset until
    /// MergeSnapshotFields copies them from a snapshot.
    /// </summary>
    internal static InverterProjectFaultRecordValue BuildOnlineAppendRecord(
        IDeviceSession session,
        long faultCode,
        string functionCode,
        string faultText,
        DateTime alarmRaisedAt)
    {
        var fault = ResolveFaultTypeText(faultCode, faultText);
        var (reason, solution) = ResolveFaultDescription(faultCode, fault);
        return new InverterProjectFaultRecordValue
        {
            DateTimeText = alarmRaisedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            FunctionCode = functionCode,
            Name = ResolveFaultName(faultCode, faultText, "当前故障"),
            Value = fault,
            Unit = string.Empty,
            FaultReason = reason,
            Solution = solution,
            RawFaultCode = faultCode,
            RecordName = "在线追加",
            FaultType = fault
        };
    }

    /// <summary>
    /// Builds a new record and mutates neither input: identity, timestamp and description come from
    /// the live record, and the nine measurement fields come from the snapshot.
    /// </summary>
    internal static InverterProjectFaultRecordValue MergeSnapshotFields(
        InverterProjectFaultRecordValue baseRecord,
        InverterProjectFaultRecordValue snapshotRecord)
    {
        return new InverterProjectFaultRecordValue
        {
            DateTimeText = baseRecord.DateTimeText,
            FunctionCode = baseRecord.FunctionCode,
            Name = baseRecord.Name,
            Value = baseRecord.Value,
            Unit = baseRecord.Unit,
            FaultReason = baseRecord.FaultReason,
            Solution = baseRecord.Solution,
            RawFaultCode = baseRecord.RawFaultCode,
            RecordName = baseRecord.RecordName,
            FaultType = baseRecord.FaultType,
            RunningFrequency = snapshotRecord.RunningFrequency,
            OutputCurrent = snapshotRecord.OutputCurrent,
            BusVoltage = snapshotRecord.BusVoltage,
            InputTerminalState = snapshotRecord.InputTerminalState,
            OutputTerminalState = snapshotRecord.OutputTerminalState,
            DriveState = snapshotRecord.DriveState,
            PowerOnTime = snapshotRecord.PowerOnTime,
            RunningTime = snapshotRecord.RunningTime,
            PositionInfo = snapshotRecord.PositionInfo
        };
    }

    /// <summary>
    /// Replaces the stored records for the session with the drive's current slots; when the
    /// preconditions fail it returns false and leaves errorMessage null, so only a storage failure
    /// reports an error.
    /// </summary>
    public static bool TrySynchronizeOnlineHistory(
        IDeviceSession session,
        InverterProjectStorageService storageService,
        out string errorMessage)
    {
        errorMessage = null;
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(storageService);

        if (!session.IsOnline || !session.HasLoadedActualParameters)
        {
            return false;
        }

        if (!HasDriveSnapshotValue(session))
        {
            return false;
        }

        var records = ReadDriveHistoryRecords(session);
        return storageService.TrySetFaultRecords(session.SessionId, records, out errorMessage);
    }

    /// <summary>
    /// Slots whose fault code is 0 are dropped, and a missing value reads as 0, so unread slots are
    /// dropped as well.
    /// </summary>
    internal static IReadOnlyList<InverterProjectFaultRecordValue> ReadDriveHistoryRecords(IDeviceSession session)
    {
        return FaultRecordMaps
            .Where(map => HasAnyDefinition(session, map))
            .Select(map => BuildHistoryFaultRecord(session, map))
            .Where(record => !IsNoFault(record.RawFaultCode))
            .ToArray();
    }

    private static InverterProjectFaultRecordValue BuildHistoryFaultRecord(IDeviceSession session, FaultRecordParameterMap map)
    {
        var rawFaultCode = ReadRawValue(session, map.FaultTypeKey);
        var faultTypeDefinition = TryGetDefinition(session, map.FaultTypeKey);

        // The formatted parameter text is only a fallback, used when the fault code catalog has no
        // entry for the code.
        var faultTypeText = ResolveFaultTypeText(rawFaultCode, FormatValue(session, map.FaultTypeKey));
        var faultDescription = ResolveFaultDescription(rawFaultCode, faultTypeText);

        return new InverterProjectFaultRecordValue
        {
            DateTimeText = string.Empty,
            FunctionCode = map.FaultTypeKey,
            Name = ResolveFaultName(rawFaultCode, faultTypeText, faultTypeDefinition?.DisplayName ?? map.RecordName),
            Value = faultTypeText,
            Unit = faultTypeDefinition?.Unit ?? string.Empty,
            FaultReason = faultDescription.Reason,
            Solution = faultDescription.Solution,
            RawFaultCode = rawFaultCode,
            RecordName = map.RecordName,
            FaultType = faultTypeText,
            RunningFrequency = FormatValue(session, map.RunningFrequencyKey),
            OutputCurrent = FormatValue(session, map.OutputCurrentKey),
            BusVoltage = FormatValue(session, map.BusVoltageKey),
            InputTerminalState = FormatValue(session, map.InputTerminalStateKey),
            OutputTerminalState = FormatValue(session, map.OutputTerminalStateKey),
            DriveState = FormatValue(session, map.DriveStateKey),
            PowerOnTime = FormatValue(session, map.PowerOnTimeKey),
            RunningTime = FormatValue(session, map.RunningTimeKey),
            PositionInfo = FormatValue(session, map.PositionInfoKey)
        };
    }

    private static bool HasAnyDefinition(IDeviceSession session, FaultRecordParameterMap map)
    {
        return map.Keys.Any(key => session.Catalog.TryGetDefinition(key, out _));
    }

    private static ParameterDefinition TryGetDefinition(IDeviceSession session, string key)
    {
        return session.Catalog.TryGetDefinition(key, out var definition) ? definition : null;
    }

    /// <summary>
    /// A value that has not been read yields 0, the same as "no fault".
    /// </summary>
    private static long ReadRawValue(IDeviceSession session, string key)
    {
        return session.Runtime.TryGetActualValue(key, out var value) ? value : 0;
    }

    /// <summary>
    /// Returns an empty string when the key has no definition or no value; parameters with options
    /// show the localized option text instead of a number.
    /// </summary>
    private static string FormatValue(IDeviceSession session, string key)
    {
        var definition = TryGetDefinition(session, key);
        if (definition == null)
        {
            return string.Empty;
        }

        if (!session.Runtime.TryGetActualValue(key, out var value))
        {
            return string.Empty;
        }

        if (definition.Options?.Count > 0)
        {
            return ParameterLocalizationService.Instance.GetDisplayValue(definition, value);
        }

        return FormatScaledValue(definition, value);
    }

    /// <summary>
    /// Scales by the unit prefix: with unit "0.01", 1234 gives "12.34" and 1200 gives "12"; with
    /// "0.1", 505 gives "50.5"; any other unit uses the localized display value.
    /// </summary>
    private static string FormatScaledValue(ParameterDefinition definition, long value)
    {
        var unit = definition.Unit.Trim();
        if (unit.StartsWith("0.01", StringComparison.OrdinalIgnoreCase))
        {
            return (value / 100m).ToString("0.##", CultureInfo.InvariantCulture);
        }

        if (unit.StartsWith("0.1", StringComparison.OrdinalIgnoreCase))
        {
            return (value / 10m).ToString("0.#", CultureInfo.InvariantCulture);
        }

        return ParameterLocalizationService.Instance.GetDisplayValue(definition, value);
    }

    private static bool IsNoFault(long faultCode)
    {
        return faultCode == 0;
    }

    /// <summary>
    /// The reason falls back from the catalog reason to the fallback text, then to "故障码" followed
    /// by the code. The solution is the catalog countermeasure, or empty when the catalog has no
    /// entry.
    /// </summary>
    private static (string Reason, string Solution) ResolveFaultDescription(long faultCode, string fallbackText)
    {
        if (FaultCodeCatalog.TryGet(faultCode, out var definition))
        {
            // 优先使用解析目录里的“原因/排查措施”，确保与右侧解析一致。
            return (
                string.IsNullOrWhiteSpace(definition.Reason) ? (string.IsNullOrWhiteSpace(fallbackText) ? $"故障码{faultCode}" : fallbackText) : definition.Reason,
                definition.Countermeasure);
        }

        return (string.IsNullOrWhiteSpace(fallbackText) ? $"故障码{faultCode}" : fallbackText, string.Empty);
    }

    /// <summary>
    /// Prefers the catalog name, then the fallback text, then the default name supplied by the
    /// caller.
    /// </summary>
    private static string ResolveFaultName(long faultCode, string fallbackText, string defaultName)
    {
        if (FaultCodeCatalog.TryGet(faultCode, out var definition) && !string.IsNullOrWhiteSpace(definition.Name))
        {
            return definition.Name;
        }

        if (!string.IsNullOrWhiteSpace(fallbackText))
        {
            return fallbackText;
        }

        return defaultName;
    }

    /// <summary>
    /// Joins the catalog code with its name by a hyphen. A missing catalog code becomes "Err"
    /// padded to two digits, so code 5 with no code or name gives "Err05", and with a name N gives
    /// "Err05-N". With no catalog entry, the fallback text is used first.
    /// </summary>
    private static string ResolveFaultTypeText(long faultCode, string fallbackText)
    {
        if (FaultCodeCatalog.TryGet(faultCode, out var definition))
        {
            var code = string.IsNullOrWhiteSpace(definition.FaultCode) ? $"Err{faultCode:00}" : definition.FaultCode;
            return string.IsNullOrWhiteSpace(definition.Name) ? code : code + "-" + definition.Name;
        }

        if (!string.IsNullOrWhiteSpace(fallbackText))
        {
            return fallbackText;
        }

        return $"Err{faultCode:00}";
    }
}
