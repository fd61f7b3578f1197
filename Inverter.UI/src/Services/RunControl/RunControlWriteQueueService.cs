/*
 * Serialises run-control command-word writes from the home page for each connection session.
 * EnqueueAsync rejects requests when the service is disposed or the session is offline. It drops a
 * repeat of the same session and value within 250 ms, and can evict lower-priority pending writes
 * for that session before adding the request with a sequence number. One background worker drains
 * the queue in priority order, then sequence order. For each write it pauses low-priority
 * monitoring, waits for it to go idle, writes register 0x1100 and resumes monitoring. Callers
 * await a task that the worker or Dispose completes, and all queue state is guarded by _syncRoot.
 */
using System.Threading;
using System.Threading.Tasks;
using Inverter.Core.Connections;
using Inverter.Core.Diagnostics;
using Inverter.Core.Parameters;

namespace Inverter.UI.Services.RunControl;

/// <summary>
/// 串行接收首页运行控制按钮写入，降低快速连点造成的并发写入竞争。
/// </summary>
public sealed class RunControlWriteQueueService : IDisposable
{
    /// <summary>
    /// 运行控制队列的连续点击保护窗口。
    /// </summary>
    private static readonly TimeSpan DuplicateGuardInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// 通讯控制命令字地址。
    /// </summary>
    private const ushort RunCommandAddress = 0x1100;

    /// <summary>
    /// 通讯控制命令字写入定义。
    /// </summary>
    private static readonly ParameterDefinition RunCommandDefinition = new(
        Key: "RUN-0x1100",
        DisplayName: "通讯控制命令字",
        Group: "RUN",
        Address: RunCommandAddress,
        WordLength: 1,
        DefaultValue: 0,
        Access: ParameterAccess.ReadWrite,
        ChangeState: ParameterChangeState.Run,
        Unit: string.Empty,
        Description: "首页运行控制按钮写入的通讯控制命令字。",
        MinimumValue: 0,
        MaximumValue: 7);

    /// <summary>
    /// 当前是否已有后台队列处理线程在执行。
    /// </summary>
    private bool _isWorkerRunning;

    /// <summary>
    /// 服务释放状态，释放后拒绝再接收新运行控制写入。
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// 当前运行控制串行队列中的下一个写入序号。
    /// </summary>
    private long _sequence;

    /// <summary>
    /// 运行控制串行队列使用的状态保护锁。
    /// </summary>
    private readonly object _syncRoot = new();

    /// <summary>
    /// 当前运行控制写入请求队列。
    /// </summary>
    private readonly List<QueuedRunControlWrite> _queue = [];

    /// <summary>
    /// 记录各会话最近接收的相同运行控制命令时间。
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastAcceptedTimes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 创建运行控制串行写入服务。
    /// </summary>
    public RunControlWriteQueueService(
        Action? pauseLowPriorityMonitoring = null,
        Func<CancellationToken, Task>? waitLowPriorityMonitoringIdleAsync = null,
        Action? resumeLowPriorityMonitoring = null)
    {
        // Each callback is optional, and a null callback makes ExecuteWriteWithPriorityAsync skip
        // that step.
        PauseLowPriorityMonitoring = pauseLowPriorityMonitoring;
        WaitLowPriorityMonitoringIdleAsync = waitLowPriorityMonitoringIdleAsync;
        ResumeLowPriorityMonitoring = resumeLowPriorityMonitoring;
    }

    /// <summary>
    /// 运行控制写入前使用的低优先级监视暂停回调。
    /// </summary>
    private Action? PauseLowPriorityMonitoring { get; }

    /// <summary>
    /// 运行控制写入前等待低优先级监视让出连接的回调。
    /// </summary>
    private Func<CancellationToken, Task>? WaitLowPriorityMonitoringIdleAsync { get; }

    /// <summary>
    /// 运行控制写入结束后使用的低优先级监视恢复回调。
    /// </summary>
    private Action? ResumeLowPriorityMonitoring { get; }

    /// <summary>
    /// 将运行控制写入加入当前会话串行队列。
    /// </summary>
    public Task<RunControlWriteResult> EnqueueAsync(RunControlWriteRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Session);
        if (_isDisposed)
        {
            return Task.FromResult(RunControlWriteResult.Failed("运行控制写入服务已释放。"));
        }

        // An offline profile or a disconnected session fails at once, without touching the
        // duplicate table or the queue.
        if (request.Session.Profile.Kind == ConnectionKind.Offline || !request.Session.IsOnline)
        {
            return Task.FromResult(RunControlWriteResult.Failed($"{request.Session.DisplayName} 当前未在线，不能下发运行控制命令。"));
        }

        // The key and timestamp are taken before the lock, so the guard window is measured from
        // call time rather than from lock acquisition.
        var duplicateKey = BuildDuplicateKey(request);
        var now = DateTimeOffset.UtcNow;
        lock (_syncRoot)
        {
            // For example, session S sends value 1 at t=0 and again at t=200 ms, which is under
            // 250 ms, so the second is ignored. A third at t=300 ms is accepted. The lookup
            // ignores case, so session IDs that differ only in case share one entry.
            if (_lastAcceptedTimes.TryGetValue(duplicateKey, out var lastAcceptedAt)
                && now - lastAcceptedAt < DuplicateGuardInterval)
            {
                return Task.FromResult(RunControlWriteResult.Ignored($"已忽略重复的{request.DisplayName}命令。"));
            }

            // Only accepted requests refresh the timestamp, so a burst of ignored clicks does not
            // keep extending the window.
            _lastAcceptedTimes[duplicateKey] = now;
            if (request.ClearPendingRunCommands)
            {
                ClearLowerPriorityPendingWrites(request);
            }

            // The pre-increment makes the first sequence 1. The sequence breaks ties between equal
            // priorities in DequeueNextWrite.
            var queuedWrite = new QueuedRunControlWrite(request, ++_sequence);
            _queue.Add(queuedWrite);
            EnsureWorkerStarted();
            // This task finishes only when the worker, ClearLowerPriorityPendingWrites or Dispose
            // sets a result. RunContinuationsAsynchronously keeps awaiting code from running
            // inline while _syncRoot is held.
            return queuedWrite.Completion.Task;
        }
    }

    /// <summary>
    /// 清除同一会话中优先级更低的旧运行控制写入。
    /// </summary>
    private void ClearLowerPriorityPendingWrites(RunControlWriteRequest request)
    {
        // Walking backwards lets RemoveAt delete items without shifting the indices still to be
        // visited.
        for (var i = _queue.Count - 1; i >= 0; i--)
        {
            var item = _queue[i];
            if (!string.Equals(item.Request.Session.SessionId, request.Session.SessionId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A smaller Priority number runs first, so only items with a larger number are
            // evicted. For a new request with priority 1, a pending priority-2 item is replaced,
            // while priority-0 and priority-1 items stay.
            if (item.Request.Priority <= request.Priority)
            {
                continue;
            }

            _queue.RemoveAt(i);
            item.Completion.TrySetResult(RunControlWriteResult.Ignored($"已被更高优先级的{request.DisplayName}命令替换。"));
        }
    }

    /// <summary>
    /// 确保运行控制队列处理线程已经启动。
    /// </summary>
    private void EnsureWorkerStarted()
    {
        // This is always called under _syncRoot, so the check and the set cannot interleave with
        // another enqueue, and at most one worker exists at a time.
        if (_isWorkerRunning)
        {
            return;
        }

        _isWorkerRunning = true;
        // The task is discarded because ProcessQueueAsync turns write exceptions into results
        // itself.
        _ = Task.Run(ProcessQueueAsync);
    }

    /// <summary>
    /// 按优先级顺序持续处理运行控制写入队列。
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        while (true)
        {
            QueuedRunControlWrite? queuedWrite;
            lock (_syncRoot)
            {
                // Dequeuing and clearing _isWorkerRunning happen in the same lock as EnqueueAsync.
                // Any request added after this worker finds the queue empty will therefore start a
                // new worker instead of being stranded.
                queuedWrite = DequeueNextWrite();
                if (queuedWrite is null)
                {
                    _isWorkerRunning = false;
                    break;
                }
            }

            RunControlWriteResult result;
            try
            {
                // The write runs outside the lock, so new clicks can still be queued or
                // deduplicated while the device I/O is in progress.
                result = await ExecuteWriteWithPriorityAsync(queuedWrite.Request).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown by the pause, wait or resume callbacks, so
                // the caller's task always finishes.
                result = RunControlWriteResult.Failed($"{queuedWrite.Request.DisplayName}命令下发失败：{ex.Message}");
            }

            queuedWrite.Completion.TrySetResult(result);
        }
    }

    /// <summary>
    /// 运行控制命令写入前后协同低优先级监视的暂停与恢复。
    /// </summary>
    private async Task<RunControlWriteResult> ExecuteWriteWithPriorityAsync(RunControlWriteRequest request)
    {
        try
        {
            // Because the resume call is in the finally block, monitoring is resumed even when the
            // pause, the idle wait or the write throws.
            PauseLowPriorityMonitoring?.Invoke();
            if (WaitLowPriorityMonitoringIdleAsync is not null)
            {
                // The idle wait is given no cancellation, so a wait that never finishes blocks the
                // whole queue.
                await WaitLowPriorityMonitoringIdleAsync(CancellationToken.None).ConfigureAwait(false);
            }

            return await ExecuteWriteAsync(request).ConfigureAwait(false);
        }
        finally
        {
            ResumeLowPriorityMonitoring?.Invoke();
        }
    }

    /// <summary>
    /// 从当前运行控制队列中取出优先级更高或较早入队的请求。
    /// </summary>
    private QueuedRunControlWrite? DequeueNextWrite()
    {
        if (_queue.Count == 0)
        {
            return null;
        }

        // The sort is ascending priority, then sequence. For example, (priority 1, seq 3),
        // (priority 0, seq 7) and (priority 1, seq 5) dequeue as seq 7, then 3, then 5.
        var item = _queue
            .OrderBy(item => item.Request.Priority)
            .ThenBy(item => item.Sequence)
            .First();
        _queue.Remove(item);
        return item;
    }

    /// <summary>
    /// 执行一次运行控制命令字写入，并返回统一写入结果。
    /// </summary>
    private static async Task<RunControlWriteResult> ExecuteWriteAsync(RunControlWriteRequest request)
    {
        try
        {
            using var logScope = CommunicationLogService.BeginScope("运行控制");
            using var requestLogScope = CommunicationLogService.BeginScope(BuildRunControlLogSource(request));
            // The write sends a single parameter to address 0x1100, whose definition limits values
            // to 0–7. Only the first failed entry is kept, and null means every returned entry
            // succeeded, including when none are returned.
            var writeResult = (await request.Session.WriteParametersAsync(
                    new[]
                    {
                        new ParameterWriteRequest(
                            RunCommandDefinition,
                            request.Value)
                    })
                .ConfigureAwait(false))
                .FirstOrDefault(result => !result.Success);

            return writeResult is null
                ? RunControlWriteResult.Succeeded($"已下发{request.DisplayName}命令。")
                : RunControlWriteResult.Failed(writeResult.ErrorMessage ?? $"{request.DisplayName}命令下发失败。");
        }
        catch (Exception ex)
        {
            // Exceptions become a Failed result carrying the exception message instead of escaping
            // to the worker.
            return RunControlWriteResult.Failed($"{request.DisplayName}命令下发失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 构建重复点击保护使用的会话加命令值键。
    /// </summary>
    private static string BuildDuplicateKey(RunControlWriteRequest request)
    {
        // For example, session "A" with value 1 gives "A|1". Different command values from one
        // session never deduplicate against each other.
        return $"{request.Session.SessionId}|{request.Value}";
    }

    /// <summary>
    /// 构造运行控制命令的 0x1100 地址日志来源。
    /// </summary>
    private static string BuildRunControlLogSource(RunControlWriteRequest request)
    {
        // The value is formatted as four hex digits, so a value of 5 is logged as 0x0005.
        return $"{request.DisplayName}(通讯控制命令字 0x1100 = 0x{request.Value:X4})";
    }

    /// <summary>
    /// 释放运行控制写入服务并通知等待中的请求已忽略。
    /// </summary>
    public void Dispose()
    {
        // The flag is set before the lock is taken. From then on EnqueueAsync returns Failed
        // instead of queuing.
        _isDisposed = true;
        lock (_syncRoot)
        {
            foreach (var item in _queue)
            {
                // Only writes still waiting in the queue are marked Ignored. A write the worker
                // has already dequeued still finishes with its real result.
                item.Completion.TrySetResult(RunControlWriteResult.Ignored("运行控制写入服务已关闭，未执行队列中的命令。"));
            }

            _queue.Clear();
        }
    }

    /// <summary>
    /// 保存运行控制队列中的单个写入请求。
    /// </summary>
    private sealed class QueuedRunControlWrite
    {
        public QueuedRunControlWrite(RunControlWriteRequest request, long sequence)
        {
            Request = request;
            Sequence = sequence;
        }

        /// <summary>
        /// 当前运行控制入队写入请求。
        /// </summary>
        public RunControlWriteRequest Request { get; }

        /// <summary>
        /// 当前运行控制写入在队列中的顺序号。
        /// </summary>
        public long Sequence { get; }

        /// <summary>
        /// 当前运行控制入队写入的完成结果。
        /// </summary>
        public TaskCompletionSource<RunControlWriteResult> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
