using System.Collections.Concurrent;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Services.Faults;

namespace Inverter.UI.Services.Monitoring;

/// <summary>
/// Polls the current fault code (U0-33) of every online session and keeps one snapshot per
/// session. SnapshotChanged is raised, on a pool thread, whenever a snapshot changes; the fault
/// history recorder hears of each fault that appears and of each that clears.
/// </summary>
public sealed class AlarmMonitorBackgroundService : PollingBackgroundService, IDisposable
{
    private const string CurrentFaultParameterKey = "U0-33";

    /// <summary>
    /// The cadence at which SelfLearningViewModel polls U0-33 (MonitorInterval).
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(800);

    private readonly ConcurrentDictionary<string, AlarmMonitorSnapshot> _snapshots = new(StringComparer.OrdinalIgnoreCase);
    private IDeviceSessionManager? _sessionManager;

    public AlarmMonitorBackgroundService()
        : base(PollInterval)
    {
    }

    public event EventHandler<AlarmMonitorSnapshotChangedEventArgs>? SnapshotChanged;

    public FaultHistoryRecorderService? FaultHistoryRecorder { get; set; }

    public void AttachSessionManager(IDeviceSessionManager sessionManager)
    {
        ArgumentNullException.ThrowIfNull(sessionManager);
        _sessionManager = sessionManager;
        StartLoop();
    }

    /// <summary>
    /// A session not polled yet reports its online state and no alarm.
    /// </summary>
    public AlarmMonitorSnapshot GetSnapshot(string sessionId)
    {
        return _snapshots.TryGetValue(sessionId, out var snapshot)
            ? snapshot
            : new AlarmMonitorSnapshot(sessionId, _sessionManager?.GetSession(sessionId)?.IsOnline == true);
    }

    /// <summary>
    /// The code as the fault catalogs print it: "Err" and at least two digits, so 5 gives "Err05".
    /// </summary>
    public static string ResolveAlarmCode(long faultCode)
    {
        return $"Err{faultCode:00}";
    }

    public void Dispose()
    {
        StopLoop();
    }

    protected override async Task PollAsync(CancellationToken cancellationToken)
    {
        var sessions = _sessionManager?.Sessions.ToArray() ?? [];
        foreach (var removedId in _snapshots.Keys.Except(sessions.Select(session => session.SessionId), StringComparer.OrdinalIgnoreCase))
        {
            _snapshots.TryRemove(removedId, out _);
        }

        foreach (var session in sessions)
        {
            var previous = _snapshots.GetValueOrDefault(session.SessionId) ?? new AlarmMonitorSnapshot(session.SessionId, false);
            var current = await ReadSnapshotAsync(session, previous, cancellationToken).ConfigureAwait(false);
            if (current != previous)
            {
                Publish(session, previous, current);
            }
        }
    }

    /// <summary>
    /// The fault fields change only after a read of U0-33 succeeded; a skipped or failed read keeps
    /// the last ones, so a value left from before the connection is never taken as current.
    /// </summary>
    private static async Task<AlarmMonitorSnapshot> ReadSnapshotAsync(
        IDeviceSession session,
        AlarmMonitorSnapshot previous,
        CancellationToken cancellationToken)
    {
        if (!session.IsOnline)
        {
            return new AlarmMonitorSnapshot(session.SessionId, false);
        }

        if (!session.Catalog.TryGetDefinition(CurrentFaultParameterKey, out var definition)
            || !await TryReadAsync(session, definition, cancellationToken).ConfigureAwait(false)
            || !session.Runtime.TryGetActualValue(CurrentFaultParameterKey, out var faultCode))
        {
            return previous with { IsOnline = true };
        }

        if (faultCode == 0)
        {
            return new AlarmMonitorSnapshot(session.SessionId, true);
        }

        // The same fault keeps the time it was first seen.
        if (previous.HasAlarm && previous.FaultCode == faultCode)
        {
            return previous with { IsOnline = true };
        }

        var faultText = definition.Options?.FirstOrDefault(option => option.Value == faultCode)?.Label
            ?? (FaultCodeCatalog.TryGet(faultCode, out var fault) ? fault.Name : string.Empty);
        return new AlarmMonitorSnapshot(session.SessionId, true, true, faultCode, faultText, DateTime.Now, definition.Key);
    }

    private static async Task<bool> TryReadAsync(IDeviceSession session, ParameterDefinition definition, CancellationToken cancellationToken)
    {
        try
        {
            return await session.TryRefreshAsync([definition], cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Marking a silent drive offline is the online-state monitor's work.
            return false;
        }
    }

    private void Publish(IDeviceSession session, AlarmMonitorSnapshot previous, AlarmMonitorSnapshot current)
    {
        _snapshots[session.SessionId] = current;
        SnapshotChanged?.Invoke(this, new AlarmMonitorSnapshotChangedEventArgs(current));
        if (current.HasAlarm && (!previous.HasAlarm || previous.FaultCode != current.FaultCode))
        {
            FaultHistoryRecorder?.RecordOnlineFault(
                session,
                current.FaultCode,
                current.FunctionCode,
                current.FaultText,
                current.AlarmRaisedAt ?? DateTime.Now);
        }
        else if (previous.HasAlarm && !current.HasAlarm)
        {
            FaultHistoryRecorder?.MarkFaultCleared(session);
        }
    }
}
