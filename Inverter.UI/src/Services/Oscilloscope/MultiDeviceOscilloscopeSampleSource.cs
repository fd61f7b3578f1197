/*
 * Turns one oscilloscope configuration into one legacy sample source per device session. Each
 * device gets a background loop that puts non-empty batches into a shared queue and releases a
 * semaphore, and ReadAsync takes batches from that queue as they arrive. The constructor groups
 * channels by session, keeps up to four per device and pads each group to four. The first loop
 * failure is stored and thrown to readers, then thrown again by StopAsync once every device has
 * been stopped.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Inverter.Core.Sessions;

namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// 按设备会话聚合多路真实示波器采样。
/// </summary>
public sealed class MultiDeviceOscilloscopeSampleSource : IOscilloscopeSampleSource
{
    /// <summary>
    /// Built once in the constructor; StartAsync ignores its own configuration argument and uses
    /// these.
    /// </summary>
    private readonly IReadOnlyList<DeviceSourceContext> _contexts;
    private bool _started;
    private readonly ConcurrentQueue<OscilloscopeSampleBatch> _readyBatches = new();
    /// <summary>
    /// Counts released batches plus failure wake-ups; StopAsync does not reset it or clear the
    /// queue, so leftover batches are still returned after a restart.
    /// </summary>
    private readonly SemaphoreSlim _readySignal = new(0);
    /// <summary>
    /// Only the first loop failure is kept, because later ones lose the CompareExchange.
    /// </summary>
    private Exception? _loopFailure;

    /// <summary>
    /// 初始化多设备示波器采样源。
    /// </summary>
    public MultiDeviceOscilloscopeSampleSource(
        IReadOnlyList<IDeviceSession> sessions,
        OscilloscopeSampleConfiguration configuration)
    {
        // Sessions with blank ids are dropped; ToDictionary throws if two ids differ only in
        // letter case.
        var sessionById = sessions
            .Where(session => !string.IsNullOrWhiteSpace(session.SessionId))
            .ToDictionary(session => session.SessionId, session => session, StringComparer.OrdinalIgnoreCase);
        // Channels with code 0 or no session id are skipped, and a fifth or later channel of one
        // device is dropped. ToList runs CreateContext right away, so an unknown session id fails
        // here in the constructor.
        _contexts = configuration.Channels
            .Where(channel => channel.ChannelCode != 0 && !string.IsNullOrWhiteSpace(channel.SessionId))
            .GroupBy(channel => channel.SessionId!, StringComparer.OrdinalIgnoreCase)
            .Select(group => CreateContext(
                sessionById,
                configuration,
                group.Key,
                group.Take(4).ToList()))
            .ToList();
    }

    /// <inheritdoc />
    public string SourceName => _contexts.Count > 1
        ? $"多驱动器并发采样源({_contexts.Count}台)"
        : "老变频真实协议采样源";

    /// <inheritdoc />
    public async Task StartAsync(OscilloscopeSampleConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // A second start is ignored until StopAsync clears the flag.
        if (_started)
        {
            return;
        }

        // Every device is started before any loop runs, so no loop reads from a device that has
        // not started.
        foreach (var context in _contexts)
        {
            await context.Source.StartAsync(context.Configuration, cancellationToken);
        }

        foreach (var context in _contexts)
        {
            // Linking means both the caller's token and StopAsync can end the loop.
            context.Cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            context.ReadTask = Task.Run(
                () => ReadLoopAsync(context, context.Cancellation.Token),
                context.Cancellation.Token);
        }

        _started = true;
    }

    /// <inheritdoc />
    public async ValueTask<OscilloscopeSampleBatch> ReadAsync(CancellationToken cancellationToken = default)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Queued batches are returned before a stored failure is thrown, so data that arrived
            // earlier is not lost.
            if (_readyBatches.TryDequeue(out var batch))
            {
                return batch;
            }

            if (Volatile.Read(ref _loopFailure) is { } failure)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }

            // Each wait uses one release from a loop; a failure adds its own release so a waiting
            // reader wakes and finds it.
            await _readySignal.WaitAsync(cancellationToken);
        }

        throw new OperationCanceledException(cancellationToken);
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // The loops are cancelled first, so no loop starts a new read while the devices are being
        // stopped.
        foreach (var context in _contexts)
        {
            context.Cancellation?.Cancel();
        }

        var readTasks = _contexts
            .Select(context => context.ReadTask)
            .Where(task => task is not null)
            .Cast<Task>()
            .ToArray();
        ExceptionDispatchInfo? readFailure = null;
        if (readTasks.Length > 0)
        {
            try
            {
                // A read loop that failed with any exception other than cancellation is rethrown
                // after the per-source stop below.
                await Task.WhenAll(readTasks);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Awaiting WhenAll throws the first non-cancellation failure, which is kept so
                // every device is still stopped.
                readFailure = ExceptionDispatchInfo.Capture(ex);
            }
            catch (OperationCanceledException)
            {
                // 主动停止会取消各条聚合读取循环。
            }
        }

        // Devices are stopped in order; if one stop throws, later devices are not stopped and the
        // state is not reset.
        foreach (var context in _contexts)
        {
            await context.Source.StopAsync(cancellationToken);
            context.Cancellation?.Dispose();
            context.Cancellation = null;
            context.ReadTask = null;
        }

        _started = false;
        Volatile.Write(ref _loopFailure, null);
        // The stored failure is cleared before the loop failure is thrown, so the next run starts
        // clean.
        readFailure?.Throw();
    }

    private async Task ReadLoopAsync(DeviceSourceContext context, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var batch = await context.Source.ReadAsync(cancellationToken);
                // Empty batches come from frames with no active channel and are not passed to
                // readers.
                if (batch.Channels.Count == 0)
                {
                    continue;
                }

                _readyBatches.Enqueue(batch);
                _readySignal.Release();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Interlocked.CompareExchange(ref _loopFailure, ex, null);
            _readySignal.Release();
            // Rethrowing faults the task, and StopAsync sees it through WhenAll.
            throw;
        }
    }

    /// <summary>
    /// Copies the base configuration but sets this session's id, name and protocol. It pads
    /// channels with placeholders of code 0: two real channels for session "a" gain "a:none:2" and
    /// "a:none:3".
    /// </summary>
    private static DeviceSourceContext CreateContext(
        IReadOnlyDictionary<string, IDeviceSession> sessionById,
        OscilloscopeSampleConfiguration baseConfiguration,
        string sessionId,
        IReadOnlyList<OscilloscopeChannelDefinition> channels)
    {
        if (!sessionById.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException($"未找到示波器通道对应的设备会话：{sessionId}");
        }

        var completeChannels = channels.ToList();
        while (completeChannels.Count < 4)
        {
            completeChannels.Add(CreateNoSampleChannelDefinition(sessionId, completeChannels.Count));
        }

        var sessionConfiguration = baseConfiguration with
        {
            SessionId = session.SessionId,
            DeviceName = session.DisplayName,
            ProtocolKind = session.Profile.Protocol,
            Channels = completeChannels
        };
        return new DeviceSourceContext(session, new LegacyRealOscilloscopeSampleSource(session), sessionConfiguration);
    }

    /// <summary>
    /// Code 0 means the slot is packed as a zero byte and left out of frame decoding.
    /// </summary>
    private static OscilloscopeChannelDefinition CreateNoSampleChannelDefinition(string sessionId, int index) => new(
        Key: $"{sessionId}:none:{index}",
        DisplayName: "不采样",
        ChannelCode: 0,
        Unit: string.Empty,
        MinValue: 0,
        MaxValue: 1,
        UnitCoefficient: 1,
        BitStart: 0,
        BitLength: 0,
        SessionId: sessionId);

    private sealed class DeviceSourceContext
    {
        public DeviceSourceContext(IDeviceSession session, LegacyRealOscilloscopeSampleSource source, OscilloscopeSampleConfiguration configuration)
        {
            Session = session;
            Source = source;
            Configuration = configuration;
        }

        public IDeviceSession Session { get; }

        public LegacyRealOscilloscopeSampleSource Source { get; }

        public OscilloscopeSampleConfiguration Configuration { get; }

        public CancellationTokenSource? Cancellation { get; set; }

        public Task? ReadTask { get; set; }
    }
}
