/*
 * Describes a saved inverter project as plain mutable classes whose properties all start at usable
 * defaults and whose lists start empty, not null. A root document names the project, records the
 * current device, holds oscilloscope settings and indexes devices. Separate documents hold a
 * device's settings, parameter values, fault records, modification history, modification counts
 * and oscilloscope channels. The root and most record documents carry their own Version of 1 and a
 * SavedAt stamp.
 */
using Inverter.Core.Connections;
using Inverter.Core.Parameters;

namespace Inverter.Project.Projects;

public sealed class InverterProjectDocument
{
    public int Version { get; set; } = 1;
    public string ProjectName { get; set; } = string.Empty;
    /// <summary>
    /// Both stamps take the local clock time at construction, so a fresh document shows CreatedAt
    /// and SavedAt moments apart until a caller overwrites them.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime SavedAt { get; set; } = DateTime.Now;
    public string? CurrentDeviceName { get; set; }
    public InverterProjectOscilloscopeSettings Oscilloscope { get; set; } = new();
    public List<InverterProjectDeviceIndex> Devices { get; set; } = [];
}

public sealed class InverterProjectOscilloscopeSettings
{
    public bool AutoSave { get; set; } = true;
    public string SavePath { get; set; } = string.Empty;
    public bool CursorValueVisible { get; set; } = true;
    public int FileCount { get; set; } = 100;
    public int TriggerStopTime { get; set; } = 1;
}

public sealed class InverterProjectDeviceIndex
{
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Keeps the displayed name apart from the directory name, so a device can be renamed for
    /// display without changing DirectoryName.
    /// </summary>
    public string DirectoryName { get; set; } = string.Empty;
}

public sealed class InverterProjectDeviceDocument
{
    public string DisplayName { get; set; } = string.Empty;
    public string CatalogId { get; set; } = string.Empty;
    public ParameterCatalogDescriptor? CatalogDescriptor { get; set; }
    /// <summary>
    /// Each default is a separate offline profile from the same call. Keeping two profiles lets a
    /// device hold an offline profile in use while its configured profile keeps another kind, as
    /// DeviceSessionManager does for offline sessions.
    /// </summary>
    public ConnectionProfile Profile { get; set; } = ConnectionProfile.CreateOffline("Device", "offline");
    public ConnectionProfile ConfiguredProfile { get; set; } = ConnectionProfile.CreateOffline("Device", "offline");
    public List<string> AttentionFunctionCodes { get; set; } = [];
}

public sealed class InverterProjectParameterDocument
{
    /// <summary>
    /// Actual and pending values sit in two unkeyed lists, so nothing here prevents duplicate keys
    /// or one key appearing in both.
    /// </summary>
    public List<InverterProjectParameterValue> ActualValues { get; set; } = [];
    public List<InverterProjectParameterValue> PendingValues { get; set; } = [];
}

public sealed class InverterProjectParameterValue
{
    public string Key { get; set; } = string.Empty;
    public long Value { get; set; }
}

public sealed class InverterProjectFaultRecordDocument
{
    public int Version { get; set; } = 1;
    public DateTime SavedAt { get; set; } = DateTime.Now;
    public List<InverterProjectFaultRecordValue> Records { get; set; } = [];
}

public sealed class InverterProjectFaultRecordValue
{
    /// <summary>
    /// Only the fault code is numeric; every other field, including frequency, current and voltage
    /// readings, is stored as text with no numeric type enforced.
    /// </summary>
    public long RawFaultCode { get; set; }
    public string DateTimeText { get; set; } = string.Empty;
    public string FunctionCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string FaultReason { get; set; } = string.Empty;
    public string Solution { get; set; } = string.Empty;
    public string RecordName { get; set; } = string.Empty;
    public string FaultType { get; set; } = string.Empty;
    public string RunningFrequency { get; set; } = string.Empty;
    public string OutputCurrent { get; set; } = string.Empty;
    public string BusVoltage { get; set; } = string.Empty;
    public string InputTerminalState { get; set; } = string.Empty;
    public string OutputTerminalState { get; set; } = string.Empty;
    public string DriveState { get; set; } = string.Empty;
    public string PowerOnTime { get; set; } = string.Empty;
    public string RunningTime { get; set; } = string.Empty;
    public string PositionInfo { get; set; } = string.Empty;
}

public sealed class InverterProjectParameterModificationRecordDocument
{
    public int Version { get; set; } = 1;
    public DateTime SavedAt { get; set; } = DateTime.Now;
    public List<InverterProjectParameterModificationRecordValue> Records { get; set; } = [];
}

public sealed class InverterProjectParameterModificationRecordValue
{
    public string FunctionCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string NewValue { get; set; } = string.Empty;
    public string OldValue { get; set; } = string.Empty;
    public string DefaultValue { get; set; } = string.Empty;
    public string MinimumValue { get; set; } = string.Empty;
    public string MaximumValue { get; set; } = string.Empty;
    /// <summary>
    /// The modification date is text, unlike the DateTime SavedAt stamp of the enclosing document.
    /// </summary>
    public string ModifiedDateText { get; set; } = string.Empty;
}

public sealed class InverterProjectFrequentModificationDocument
{
    public int Version { get; set; } = 1;
    public DateTime SavedAt { get; set; } = DateTime.Now;
    public List<InverterProjectFrequentModificationValue> Records { get; set; } = [];
}

public sealed class InverterProjectFrequentModificationValue
{
    public string FunctionCode { get; set; } = string.Empty;
    /// <summary>
    /// Count starts at 0. There is one tally per function code only if callers avoid duplicate
    /// entries, because the list does not enforce it.
    /// </summary>
    public int Count { get; set; }
    public string ModifiedDateText { get; set; } = string.Empty;
}

public sealed class InverterProjectOscilloscopeChannelDocument
{
    public int Version { get; set; } = 1;
    public DateTime SavedAt { get; set; } = DateTime.Now;
    public List<InverterProjectOscilloscopeChannel> Channels { get; set; } = [];
}

public sealed class InverterProjectOscilloscopeChannel
{
    /// <summary>
    /// Order is a plain field; the Channels list keeps its own sequence, and nothing here keeps the
    /// two in step.
    /// </summary>
    public int Order { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string ChannelKey { get; set; } = string.Empty;
    public string RawChannelKey { get; set; } = string.Empty;
    public string ChannelName { get; set; } = string.Empty;
    public string AliasName { get; set; } = string.Empty;
    public ushort ChannelCode { get; set; }
    public string ParameterKey { get; set; } = string.Empty;
    public ushort ParameterAddress { get; set; }
    public string Unit { get; set; } = string.Empty;
    /// <summary>
    /// UnitCoefficient defaults to 1 and the Y range to 0 through 1, so a new channel starts with a
    /// non-empty axis range.
    /// </summary>
    public double UnitCoefficient { get; set; } = 1;
    public double YMinimum { get; set; }
    public double YMaximum { get; set; } = 1;
    public string Color { get; set; } = string.Empty;
    public bool IsSelected { get; set; } = true;
    public int BitStart { get; set; }
    public int BitLength { get; set; }
    public bool IsInverted { get; set; }
    public string YAxisSide { get; set; } = "Left";
    public double VerticalOffset { get; set; }
}
