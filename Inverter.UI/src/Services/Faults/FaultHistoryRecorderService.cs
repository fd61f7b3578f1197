/*
 * Keeps a per-session fault history in project storage in step with what each connected drive
 * reports. Attaching a session manager subscribes to its session list and to each session's update
 * event, so a per-session state entry and a subscription are added together. When a session is
 * online and its actual parameters have loaded, one full history sync replaces the stored records
 * with the drive's fault slots. Only after that sync succeeds does RecordOnlineFault accept live
 * faults; it queues an append that waits for a matching snapshot before inserting the record.
 * Shared state is guarded by one lock, and storage and events run through the WPF dispatcher.
 */
using Inverter.Core.Sessions;
using Inverter.Project.Projects;

namespace Inverter.UI.Services.Faults;

public sealed class FaultHistoryRecorderService : IDisposable
{
    /// <summary>
    /// Waits before each snapshot read attempt; the delays add up, so the last attempt starts about
    /// 1.6 s after the fault, plus the time taken by earlier refreshes.
    /// </summary>
    private static readonly TimeSpan[] SnapshotReadDelays =
    [
        TimeSpan.FromMilliseconds(300),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromMilliseconds(800)
    ];

    private readonly object _locker = new();
    /// <summary>
    /// Holds one entry per subscribed session, keyed case-insensitively by session id.
    /// </summary>
    private readonly Dictionary<string, SessionFaultState> _sessionStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds "sessionId:functionCode:faultCode" keys for faults already appended or in flight, so a
    /// repeated report of the same fault is appended once until the key is released.
    /// </summary>
    private readonly HashSet<string> _appendSignatures = new(StringComparer.OrdinalIgnoreCase);
    private IDeviceSessionManager _sessionManager;

    public event EventHandler<string> FaultHistoryChanged;

    /// <summary>
    /// Detaches any previous manager first, so its subscriptions and cached state are dropped
    /// before the new manager's sessions are picked up.
    /// </summary>
    public void AttachSessionManager(IDeviceSessionManager sessionManager)
    {
        ArgumentNullException.ThrowIfNull(sessionManager);

        DetachSessionManager();
        _sessionManager = sessionManager;
        _sessionManager.SessionsChanged += SessionManager_SessionsChanged;
        RefreshSessions();
    }

    /// <summary>
    /// Reconciles the tracked sessions with the manager's current list: ids no longer listed lose
    /// their state, and newly listed sessions gain state and a subscription.
    /// </summary>
    private void RefreshSessions()
    {
        var manager = _sessionManager;
        if (manager == null)
        {
            return;
        }

        var sessions = manager.Sessions.ToArray();
        var sessionIds = sessions.Select(session => session.SessionId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var detachedSessions = new List<IDeviceSession>();

        lock (_locker)
        {
            // Materialized with ToArray because the dictionary is modified inside the loop.
            foreach (var removedId in _sessionStates.Keys.Where(id => !sessionIds.Contains(id)).ToArray())
            {
                // A removed session is unsubscribed only if the manager still returns it for that
                // id.
                var session = manager.GetSession(removedId);
                if (session != null)
                {
                    detachedSessions.Add(session);
                }

                _sessionStates.Remove(removedId);
            }

            foreach (var session in sessions)
            {
                if (_sessionStates.ContainsKey(session.SessionId))
                {
                    continue;
                }

                _sessionStates[session.SessionId] = new SessionFaultState();
                session.SessionUpdated += Session_SessionUpdated;
            }
        }

        // Unsubscribing happens after the lock is released, so event handlers are not touched
        // while the lock is held.
        foreach (var session in detachedSessions)
        {
            session.SessionUpdated -= Session_SessionUpdated;
        }
    }

    private void SessionManager_SessionsChanged(object sender, EventArgs e) => RefreshSessions();

    private void Session_SessionUpdated(object sender, EventArgs e)
    {
        if (sender is not IDeviceSession session)
        {
            return;
        }

        HandleSessionUpdated(session);
    }

    /// <summary>
    /// Decides under the lock whether to start a sync, and marks the sync as in progress, so
    /// overlapping updates start at most one sync per session.
    /// </summary>
    private void HandleSessionUpdated(IDeviceSession session)
    {
        var shouldSynchronizeHistory = false;
        lock (_locker)
        {
            var isOnline = session.IsOnline;
            if (!_sessionStates.TryGetValue(session.SessionId, out var state))
            {
                state = new SessionFaultState();
                _sessionStates[session.SessionId] = state;
            }

            // Going offline resets both flags and releases this session's append keys, so a
            // reconnect triggers a fresh sync and the same faults can be appended again.
            if (!isOnline)
            {
                state.HasSynchronizedHistory = false;
                state.IsSynchronizingHistory = false;
                var prefix = session.SessionId + ":";
                foreach (var signature in _appendSignatures.Where(item =>
                             item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray())
                {
                    _appendSignatures.Remove(signature);
                }

                return;
            }

            // A sync starts only when parameters have finished loading, no sync has succeeded yet,
            // and none is already running.
            shouldSynchronizeHistory = !session.IsActualParameterLoading &&
                                       session.HasLoadedActualParameters &&
                                       !state.HasSynchronizedHistory &&
                                       !state.IsSynchronizingHistory;
            if (shouldSynchronizeHistory)
            {
                state.IsSynchronizingHistory = true;
            }
        }

        if (shouldSynchronizeHistory)
        {
            RunOnUi(() => _ = SynchronizeHistoryOnConnectionAsync(session));
        }
    }

    /// <summary>
    /// Drops the fault when the initial sync has not yet succeeded, or when the same signature is
    /// already recorded; for example, a second report of code 12 on P7-00 for session "S1" hits the
    /// existing key "S1:P7-00:12" and returns.
    /// </summary>
    public void RecordOnlineFault(
        IDeviceSession session,
        long faultCode,
        string functionCode,
        string faultText,
        DateTime alarmRaisedAt)
    {
        ArgumentNullException.ThrowIfNull(session);

        var signature = $"{session.SessionId}:{functionCode}:{faultCode}";
        lock (_locker)
        {
            if (!_sessionStates.TryGetValue(session.SessionId, out var state) || !state.HasSynchronizedHistory)
            {
                // 上电首轮历史比对尚未通过时，延后处理（由 HandleSessionUpdated 自动触发）。
                return;
            }

            if (!_appendSignatures.Add(signature))
            {
                return;
            }
        }

        RunOnUi(() => _ = AppendOnlineFaultAsync(
            session,
            faultCode,
            functionCode,
            faultText,
            alarmRaisedAt,
            signature));
    }

    /// <summary>
    /// Releases every append key for the session, so faults that are raised again afterwards are
    /// appended again.
    /// </summary>
    public void MarkFaultCleared(IDeviceSession session)
    {
        if (session == null)
        {
            return;
        }

        lock (_locker)
        {
            var prefix = session.SessionId + ":";
            foreach (var signature in _appendSignatures.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                _appendSignatures.Remove(signature);
            }
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; the finally block always clears the
    /// in-progress flag, so a failed or skipped attempt can be retried on a later update.
    /// </summary>
    private Task SynchronizeHistoryOnConnectionAsync(IDeviceSession session)
    {
        // Creates the state and a subscription if the session was not tracked yet.
        var state = GetOrCreateState(session);
        try
        {
            // Rechecks the conditions, because the session may have changed between the update and
            // the dispatcher running this.
            if (!session.IsOnline ||
                session.IsActualParameterLoading ||
                !session.HasLoadedActualParameters)
            {
                return Task.CompletedTask;
            }

            if (!FaultRecordHistorySyncService.HasDriveSnapshotValue(session))
            {
                // 只有现场板已读到过可识别快照，才进行首轮历史合并。
                return Task.CompletedTask;
            }

            if (!FaultRecordHistorySyncService.TrySynchronizeOnlineHistory(
                    session,
                    ResolveStorageService(),
                    out var setError))
            {
                if (!string.IsNullOrWhiteSpace(setError))
                {
                    // 首轮读取/对比失败不置位，保证后续会继续尝试。
                }

                return Task.CompletedTask;
            }

            // The flag is set only after storage accepted the records, so a failed sync leaves
            // live faults blocked and lets the next update retry.
            lock (_locker)
            {
                state.HasSynchronizedHistory = true;
            }

            if (!FaultHistoryArchiveService.TryRemoveDriveHistorySnapshots(out var removeError) &&
                !string.IsNullOrWhiteSpace(removeError))
            {
                // 旧快照清理失败不影响新历史数据有效性。
            }

            RaiseFaultHistoryChanged(session.SessionId);
            return Task.CompletedTask;
        }
        finally
        {
            lock (_locker)
            {
                state.IsSynchronizingHistory = false;
            }
        }
    }

    /// <summary>
    /// Builds the record from the reported fault, then enriches it with snapshot fields read from
    /// the drive; if no matching snapshot arrives or storage rejects the write, the key is released
    /// so a later report can retry.
    /// </summary>
    private async Task AppendOnlineFaultAsync(
        IDeviceSession session,
        long faultCode,
        string functionCode,
        string faultText,
        DateTime alarmRaisedAt,
        string signature)
    {
        var baseRecord = FaultRecordHistorySyncService.BuildOnlineAppendRecord(
            session,
            faultCode,
            functionCode,
            faultText,
            alarmRaisedAt);

        var snapshotRecord = await TryCaptureLatestSnapshotAsync(session, faultCode);

        if (snapshotRecord == null)
        {
            ReleaseAppendSignature(signature);
            return;
        }

        var mergedRecord = FaultRecordHistorySyncService.MergeSnapshotFields(baseRecord, snapshotRecord);
        var storage = ResolveStorageService();
        var records = storage.GetFaultRecords(session.SessionId).ToList();
        // Inserts the new record at index 0, so it appears ahead of the existing records.
        records.Insert(0, mergedRecord);
        if (!storage.TrySetFaultRecords(session.SessionId, records, out _))
        {
            ReleaseAppendSignature(signature);
            return;
        }

        RaiseFaultHistoryChanged(session.SessionId);
        // Archiving happens after storage and the change event, and its result is ignored.
        FaultHistoryArchiveService.TryAppend(
            session.SessionId,
            session.DisplayName,
            alarmRaisedAt,
            [mergedRecord],
            out _);
    }

    /// <summary>
    /// Refreshes only the latest-slot parameters and accepts the first history record only when its
    /// raw code equals the reported fault, so a slot the drive has not updated yet is not taken;
    /// returns null when the catalog defines none of those keys or all attempts miss.
    /// </summary>
    private static async Task<InverterProjectFaultRecordValue> TryCaptureLatestSnapshotAsync(IDeviceSession session, long faultCode)
    {
        var definitions = FaultRecordHistorySyncService.LatestSnapshotParameterKeys
            .Select(key => session.Catalog.TryGetDefinition(key, out var definition) ? definition : null)
            .OfType<Inverter.Core.Parameters.ParameterDefinition>()
            .ToArray();
        if (definitions.Length == 0)
        {
            return null;
        }

        foreach (var delay in SnapshotReadDelays)
        {
            await Task.Delay(delay);

            // A busy or offline session skips this attempt but still waits for the next delay.
            if (!session.IsOnline || session.IsCommunicationBusy)
            {
                continue;
            }

            try
            {
                await session.RefreshAsync(definitions);
                var snapshot = FaultRecordHistorySyncService
                    .ReadDriveHistoryRecords(session)
                    .FirstOrDefault();
                if (snapshot != null && snapshot.RawFaultCode == faultCode)
                {
                    return snapshot;
                }
            }
            catch
            {
                // 当前读失败不应影响后续故障记录。
            }
        }

        return null;
    }

    private void ReleaseAppendSignature(string signature)
    {
        lock (_locker)
        {
            _appendSignatures.Remove(signature);
        }
    }

    /// <summary>
    /// Adding state and subscribing together keeps each tracked id paired with exactly one handler
    /// from this path.
    /// </summary>
    private SessionFaultState GetOrCreateState(IDeviceSession session)
    {
        lock (_locker)
        {
            if (!_sessionStates.TryGetValue(session.SessionId, out var state))
            {
                state = new SessionFaultState();
                _sessionStates[session.SessionId] = state;
                session.SessionUpdated += Session_SessionUpdated;
            }

            return state;
        }
    }

    /// <summary>
    /// Throws when the main window view model or its host has no storage yet.
    /// </summary>
    private static InverterProjectStorageService ResolveStorageService()
    {
        var storage = Inverter.UI.ViewModel.MainWindowViewModel.Instance?.ApplicationHost.Projects;
        return storage ?? throw new InvalidOperationException("主窗口尚未初始化，无法访问工程存储服务。");
    }

    private void RaiseFaultHistoryChanged(string sessionId) => FaultHistoryChanged?.Invoke(this, sessionId);

    /// <summary>
    /// Runs the action inline when there is no application dispatcher or the caller is already on
    /// its thread; otherwise queues it without waiting.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// The manager is captured before the field is cleared, so its GetSession can still resolve
    /// sessions for unsubscribing.
    /// </summary>
    private void DetachSessionManager()
    {
        var manager = _sessionManager;
        if (manager != null)
        {
            manager.SessionsChanged -= SessionManager_SessionsChanged;
            _sessionManager = null;
        }

        IDeviceSession[] sessions;
        lock (_locker)
        {
            sessions = _sessionStates.Keys
                .Select(id => manager?.GetSession(id))
                .Where(session => session != null)
                .Cast<IDeviceSession>()
                .ToArray();
            _sessionStates.Clear();
            _appendSignatures.Clear();
        }

        foreach (var session in sessions)
        {
            session.SessionUpdated -= Session_SessionUpdated;
        }
    }

    public void Dispose()
    {
        DetachSessionManager();
    }

    private sealed class SessionFaultState
    {
        public bool HasSynchronizedHistory { get; set; }
        public bool IsSynchronizingHistory { get; set; }
    }
}
