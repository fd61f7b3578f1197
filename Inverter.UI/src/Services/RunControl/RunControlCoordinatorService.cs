/*
 * Serializes run-control commands for device sessions through one write queue and keeps, per
 * session id, the last confirmed continuous run direction and a direction to resume after a jog
 * stop. Each command builds a request with a value, a priority and a flag for clearing pending run
 * commands, then awaits the queue. Only after the result comes back is per-session state updated
 * under _syncRoot. Stop-type commands use Emergency priority and clear pending run commands, while
 * run, jog and reset use RunControl priority. The jog-stop press/release pair depends on call
 * order: press records the resume direction and release consumes it once.
 */
using Inverter.Core.Sessions;

namespace Inverter.UI.Services.RunControl;

/// <summary>
/// 运行控制的 UI 协调服务。
/// 通过统一写入队列串行化交流用正转、反转、点动、停机和故障复位，避免线包/UI 线程并发写设备。
/// </summary>
public sealed class RunControlCoordinatorService : IDisposable
{
    private readonly RunControlWriteQueueService _writeQueue;
    /// <summary>
    /// Guards _states and every RunControlState access, but it is never held across an await, so it
    /// is released while a write is in flight and taken again afterwards.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Session ids match case-insensitively, so "Dev1" and "dev1" share one state. Entries are
    /// created lazily, and this class has no path that removes them.
    /// </summary>
    private readonly Dictionary<string, RunControlState> _states = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 初始化运行控制协调服务。
    /// </summary>
    public RunControlCoordinatorService(
        Action? pauseLowPriorityMonitoring = null,
        Func<CancellationToken, Task>? waitLowPriorityMonitoringIdleAsync = null,
        Action? resumeLowPriorityMonitoring = null)
    {
        _writeQueue = new RunControlWriteQueueService(
            pauseLowPriorityMonitoring,
            waitLowPriorityMonitoringIdleAsync,
            resumeLowPriorityMonitoring);
    }

    /// <summary>
    /// 发送正转运行命令。
    /// </summary>
    public Task<RunControlWriteResult> ForwardRunAsync(IDeviceSession session)
    {
        return EnqueueAndTrackAsync(
            session,
            "正转运行",
            1L,
            RunControlWritePriority.RunControl,
            clearPendingRunCommands: false,
            updateStateOnSuccess: state =>
            {
                // This runs only when the queue reports success or skip. A fresh continuous run
                // cancels any pending jog-stop resume.
                state.CurrentDirection = RunControlDirection.Forward;
                state.JogStopResumeDirection = RunControlDirection.None;
            });
    }

    /// <summary>
    /// 发送反转运行命令。
    /// </summary>
    public Task<RunControlWriteResult> ReverseRunAsync(IDeviceSession session)
    {
        return EnqueueAndTrackAsync(
            session,
            "反转运行",
            2L,
            RunControlWritePriority.RunControl,
            clearPendingRunCommands: false,
            updateStateOnSuccess: state =>
            {
                state.CurrentDirection = RunControlDirection.Reverse;
                state.JogStopResumeDirection = RunControlDirection.None;
            });
    }

    /// <summary>
    /// 发送减速停机命令。
    /// </summary>
    public Task<RunControlWriteResult> DecelerationStopAsync(IDeviceSession session)
    {
        return EnqueueStopAndClearStateAsync(
            session,
            "减速停机",
            5L);
    }

    /// <summary>
    /// 发送自由停机命令。
    /// </summary>
    public Task<RunControlWriteResult> CoastStopAsync(IDeviceSession session)
    {
        return EnqueueStopAndClearStateAsync(
            session,
            "自由停机",
            6L);
    }

    /// <summary>
    /// 发送故障复位命令。
    /// </summary>
    public Task<RunControlWriteResult> FaultResetAsync(IDeviceSession session)
    {
        // A fault reset leaves direction state untouched, so a recorded run direction survives the
        // reset.
        return EnqueueAndTrackAsync(
            session,
            "故障复位",
            7L,
            RunControlWritePriority.RunControl,
            clearPendingRunCommands: false,
            updateStateOnSuccess: null);
    }

    /// <summary>
    /// 点击方式点动停机：停止当前物理运行状态，并清除松开后要恢复的连续运行方向。
    /// </summary>
    public async Task<RunControlWriteResult> JogStopClickAsync(IDeviceSession session)
    {
        // Press records the resume direction, and clearing the state right afterwards cancels it,
        // so a click stops without a later automatic restart.
        var result = await JogStopPressAsync(session);
        ClearSessionState(session);
        return result;
    }

    /// <summary>
    /// 鼠标按下时执行点动停机；若停止命令写入成功，则记住按下前的连续运行方向，供松开鼠标恢复运行。
    /// </summary>
    public async Task<RunControlWriteResult> JogStopPressAsync(IDeviceSession session)
    {
        // The resume direction is captured before the stop is queued, from the last confirmed
        // direction. Example: after a successful ForwardRunAsync, CurrentDirection is Forward, so
        // Forward is stored here. After a jog start, the state was cleared, so None is stored.
        lock (_syncRoot)
        {
            var state = GetOrCreateState(session.SessionId);
            state.JogStopResumeDirection = IsContinuousRunDirection(state.CurrentDirection)
                ? state.CurrentDirection
                : RunControlDirection.None;
        }

        var result = await _writeQueue.EnqueueAsync(new RunControlWriteRequest(
            session,
            "点动停机",
            5L,
            RunControlWritePriority.Emergency,
            ClearPendingRunCommands: true));

        lock (_syncRoot)
        {
            var state = GetOrCreateState(session.SessionId);
            // On success or skip, the device is treated as stopped but the resume direction is
            // kept for release. On failure the resume is dropped, so release sends nothing, and
            // CurrentDirection is left as it was.
            if (result.Success || result.Skipped)
            {
                state.CurrentDirection = RunControlDirection.None;
            }
            else
            {
                state.JogStopResumeDirection = RunControlDirection.None;
            }
        }

        return result;
    }

    /// <summary>
    /// 鼠标松开时恢复点动停机前保留的连续运行方向。正转继续正转，反转继续反转。
    /// 如果当前没有可恢复方向，则不发送命令。
    /// </summary>
    public Task<RunControlWriteResult> JogStopReleaseAsync(IDeviceSession session)
    {
        RunControlDirection direction;
        // Reading and clearing inside one lock makes the resume one-shot, so a second release, or
        // a release after a failed press, returns Ignored.
        lock (_syncRoot)
        {
            var state = GetOrCreateState(session.SessionId);
            direction = state.JogStopResumeDirection;
            state.JogStopResumeDirection = RunControlDirection.None;
        }

        // Resuming reuses the normal run methods, so the restart goes through the queue at
        // RunControl priority and updates state like a user-issued run.
        return direction switch
        {
            RunControlDirection.Forward => ForwardRunAsync(session),
            RunControlDirection.Reverse => ReverseRunAsync(session),
            _ => Task.FromResult(RunControlWriteResult.Ignored("点动停机已松开，无需恢复运行。"))
        };
    }

    /// <summary>
    /// 按下正转点动。点动会覆盖连续运行状态语义，因此开始正转前清除停机恢复方向。
    /// </summary>
    public Task<RunControlWriteResult> ForwardJogStartAsync(IDeviceSession session)
    {
        // State is cleared before the jog is queued, whatever the outcome, so a later jog-stop
        // press finds no continuous direction to resume.
        ClearSessionState(session);
        return EnqueueAndTrackAsync(
            session,
            "正转点动",
            3L,
            RunControlWritePriority.RunControl,
            clearPendingRunCommands: false,
            updateStateOnSuccess: null);
    }

    /// <summary>
    /// 松开正转点动，写入点动停机命令。
    /// </summary>
    public Task<RunControlWriteResult> ForwardJogStopAsync(IDeviceSession session)
    {
        return EnqueueStopAndClearStateAsync(
            session,
            "正转点动停止",
            5L);
    }

    /// <summary>
    /// 按下反转点动。点动会覆盖连续运行状态语义，因此开始反转前清除停机恢复方向。
    /// </summary>
    public Task<RunControlWriteResult> ReverseJogStartAsync(IDeviceSession session)
    {
        ClearSessionState(session);
        return EnqueueAndTrackAsync(
            session,
            "反转点动",
            4L,
            RunControlWritePriority.RunControl,
            clearPendingRunCommands: false,
            updateStateOnSuccess: null);
    }

    /// <summary>
    /// 松开反转点动，写入点动停机命令。
    /// </summary>
    public Task<RunControlWriteResult> ReverseJogStopAsync(IDeviceSession session)
    {
        return EnqueueStopAndClearStateAsync(
            session,
            "反转点动停止",
            5L);
    }

    /// <summary>
    /// 清除指定会话的运行控制协调状态。
    /// </summary>
    public void ClearSessionState(IDeviceSession session)
    {
        // This resets the entry rather than removing it. Calling it for an unseen session creates
        // an entry with both directions set to None.
        lock (_syncRoot)
        {
            var state = GetOrCreateState(session.SessionId);
            state.CurrentDirection = RunControlDirection.None;
            state.JogStopResumeDirection = RunControlDirection.None;
        }
    }

    /// <summary>
    /// This is the shared path for commands. The request is awaited outside the lock, and the
    /// callback runs under _syncRoot only for a Success or Skipped result, so a failed write leaves
    /// recorded state unchanged. A null callback means the command never changes state.
    /// </summary>
    private async Task<RunControlWriteResult> EnqueueAndTrackAsync(
        IDeviceSession session,
        string displayName,
        long value,
        RunControlWritePriority priority,
        bool clearPendingRunCommands,
        Action<RunControlState>? updateStateOnSuccess)
    {
        var result = await _writeQueue.EnqueueAsync(new RunControlWriteRequest(
            session,
            displayName,
            value,
            priority,
            clearPendingRunCommands));

        if (result.Success || result.Skipped)
        {
            lock (_syncRoot)
            {
                updateStateOnSuccess?.Invoke(GetOrCreateState(session.SessionId));
            }
        }

        return result;
    }

    /// <summary>
    /// Stops clear pending run commands and, on success or skip, reset both directions, so a later
    /// jog-stop release cannot restart the device.
    /// </summary>
    private Task<RunControlWriteResult> EnqueueStopAndClearStateAsync(
        IDeviceSession session,
        string displayName,
        long value)
    {
        return EnqueueAndTrackAsync(
            session,
            displayName,
            value,
            RunControlWritePriority.Emergency,
            clearPendingRunCommands: true,
            updateStateOnSuccess: state =>
            {
                state.CurrentDirection = RunControlDirection.None;
                state.JogStopResumeDirection = RunControlDirection.None;
            });
    }

    /// <summary>
    /// Callers must already hold _syncRoot, because this method mutates the dictionary without
    /// locking.
    /// </summary>
    private RunControlState GetOrCreateState(string sessionId)
    {
        if (!_states.TryGetValue(sessionId, out var state))
        {
            state = new RunControlState();
            _states[sessionId] = state;
        }

        return state;
    }

    private static bool IsContinuousRunDirection(RunControlDirection direction)
    {
        return direction is RunControlDirection.Forward or RunControlDirection.Reverse;
    }

    /// <summary>
    /// 释放队列资源。
    /// </summary>
    public void Dispose()
    {
        _writeQueue.Dispose();
    }

    /// <summary>
    /// CurrentDirection is the last continuous direction the queue confirmed.
    /// JogStopResumeDirection is set only by JogStopPressAsync and consumed by JogStopReleaseAsync.
    /// </summary>
    private sealed class RunControlState
    {
        public RunControlDirection CurrentDirection { get; set; }

        public RunControlDirection JogStopResumeDirection { get; set; }
    }
}

/// <summary>
/// 运行控制写入结果。
/// </summary>
public sealed record RunControlWriteResult(bool Success, bool Skipped, string Message)
{
    /// <summary>
    /// 创建成功结果。
    /// </summary>
    public static RunControlWriteResult Succeeded(string message)
    {
        return new RunControlWriteResult(true, false, message);
    }

    /// <summary>
    /// 创建失败结果。
    /// </summary>
    public static RunControlWriteResult Failed(string message)
    {
        return new RunControlWriteResult(false, false, message);
    }

    /// <summary>
    /// 创建跳过结果。
    /// </summary>
    public static RunControlWriteResult Ignored(string message)
    {
        // This gives Success false and Skipped true, and the coordinator treats Skipped like
        // success when it updates state.
        return new RunControlWriteResult(false, true, message);
    }
}
