namespace Inverter.UI.Services.Monitoring;

/// <summary>
/// The alarm state of one session as the alarm monitor last saw it. FaultText is the fault's
/// option label from the catalog, untranslated; FunctionCode is the key of the parameter the code
/// was read from.
/// </summary>
public sealed record AlarmMonitorSnapshot(
    string SessionId,
    bool IsOnline,
    bool HasAlarm = false,
    long FaultCode = 0,
    string FaultText = "",
    DateTime? AlarmRaisedAt = null,
    string FunctionCode = "");

public sealed class AlarmMonitorSnapshotChangedEventArgs(AlarmMonitorSnapshot snapshot) : EventArgs
{
    public AlarmMonitorSnapshot Snapshot { get; } = snapshot;
}
