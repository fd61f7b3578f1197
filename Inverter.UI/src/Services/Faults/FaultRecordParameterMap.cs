/*
 * Record listing the parameter keys that make up one fault record. Keys returns the ten field keys
 * in declaration order and leaves out RecordName.
 */
namespace Inverter.UI.Services.Faults;


internal sealed record FaultRecordParameterMap(
    string RecordName,
    string FaultTypeKey,
    string RunningFrequencyKey,
    string OutputCurrentKey,
    string BusVoltageKey,
    string InputTerminalStateKey,
    string OutputTerminalStateKey,
    string DriveStateKey,
    string PowerOnTimeKey,
    string RunningTimeKey,
    string PositionInfoKey)
{
    /// <summary>
    /// A new array is built on every read, so callers can change it without affecting the record or
    /// other readers.
    /// </summary>
    public string[] Keys =>
    [
        FaultTypeKey,
        RunningFrequencyKey,
        OutputCurrentKey,
        BusVoltageKey,
        InputTerminalStateKey,
        OutputTerminalStateKey,
        DriveStateKey,
        PowerOnTimeKey,
        RunningTimeKey,
        PositionInfoKey
    ];
}
