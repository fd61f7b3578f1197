/*
 * Holds a named set of parameter values captured without a device. A blank name becomes "Offline
 * Snapshot" and a null collection becomes an empty array.
 */
namespace Inverter.Core.Parameters;

public sealed class OfflineParameterSnapshot
{
    public OfflineParameterSnapshot(string? snapshotName, IReadOnlyCollection<ParameterValue>? values)
    {
        SnapshotName = string.IsNullOrWhiteSpace(snapshotName)
            ? "Offline Snapshot"
            : snapshotName;
        Values = values ?? Array.Empty<ParameterValue>();
    }

    public string SnapshotName { get; }

    public IReadOnlyCollection<ParameterValue> Values { get; }
}
