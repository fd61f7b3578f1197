/*
 * Combines parameter polling from several device sessions into one stream of batches. Each session
 * gets its own SessionBusVoltageSampleSource and background loop, and the loops feed one shared
 * queue that ReadAsync drains. It works like the legacy multi-device source, but a channel is kept
 * if it has a channel code, a parameter address or a parameter key. There is no four-channel limit
 * and no padding. The first loop failure reaches readers and is thrown again after StopAsync has
 * stopped every device.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Inverter.Core.Sessions;

namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// 按设备会话聚合多路参数轮询采样。
/// </summary>
public sealed class MultiDeviceParameterPollingOscilloscopeSampleSource : IOscilloscopeSampleSource
{
    private readonly IReadOnlyList<DeviceSourceContext> _contexts;
    private bool _started;
    private readonly ConcurrentQueue<OscilloscopeSampleBatch> _readyBatches = new();
    private readonly SemaphoreSlim _readySignal = new(0);
    private Exception? _loopFailure;

    /// <summary>
    /// 初始化多设备参数轮询采样源。
    /// </summary>
    public MultiDeviceParameterPollingOscilloscopeSampleSource(
        IReadOnlyList<IDeviceSession> sessions,
        OscilloscopeSampleConfiguration configuration)
    {
        // Duplicate session ids that differ only in letter case make ToDictionary throw.
        var sessionById = sessions
            .Where(session => !string.IsNullOrWhiteSpace(session.SessionId))
            .ToDictionary(session => session.SessionId, session => session, StringComparer.OrdinalIgnoreCase);
        // Every qualifying channel of a session goes to that session's source, in configuration
        // order, with no limit on count.
        _contexts = configuration.Channels
            .Where(channel => !string.IsNullOrWhiteSpace(channel.SessionId)
                && (channel.ChannelCode != 0 || channel.ParameterAddress > 0 || !string.IsNullOrWhiteSpace(channel.ParameterKey)))
            .GroupBy(channel => channel.SessionId!, StringComparer.OrdinalIgnoreCase)
            .Select(group => CreateContext(
                sessionById,
                configuration,
                group.Key,
                group.ToList()))
            .ToList();
    }

    /// <inheritdoc />
    public string SourceName => _contexts.Count > 1
        ? $"多驱动器参数轮询采样源({_contexts.Count}台)"
        : "参数轮询采样源";

    /// <inheritdoc />
    public async Task StartAsync(OscilloscopeSampleConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // A second start is ignored until StopAsync runs; the argument is ignored in favour of the
        // per-session configurations.
        if (_started)
        {
            return;
        }

        foreach (var context in _contexts)
        {
            await context.Source.StartAsync(context.Configuration, cancellationToken);
        }

        foreach (var context in _contexts)
        {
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
            // The queue is checked before the failure, so batches already read are delivered
            // first.
            if (_readyBatches.TryDequeue(out var batch))
            {
                return batch;
            }

            if (Volatile.Read(ref _loopFailure) is { } failure)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }

            // Each loop batch releases once, and a failure releases once more so a waiting reader
            // wakes.
            await _readySignal.WaitAsync(cancellationToken);
        }

        throw new OperationCanceledException(cancellationToken);
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Cancelling the linked tokens ends the loops before the per-device stop calls run.
        foreach (var context in _contexts)
        {
            context.Cancellation?.Cancel();
        }

        var readTasks = _contexts
            .Select(context => context.ReadTask)
            .Where(task => task is not null)
            .Cast<Task>()
            .ToArray();
        // Holds the first non-cancellation failure from WhenAll; it is thrown only after every
        // device has been stopped and the state reset.
        Exception? loopFailure = null;
        if (readTasks.Length > 0)
        {
            try
            {
                // Only cancellation is absorbed; any other failure of a loop is rethrown after the
                // per-source stop below.
                await Task.WhenAll(readTasks);
            }
            catch (OperationCanceledException)
            {
                // 主动停止会取消各条聚合读取循环。
            }
            catch (Exception ex)
            {
                loopFailure = ex;
            }
        }

        // Sources are stopped one by one; a throw here skips the remaining devices and the reset
        // below.
        foreach (var context in _contexts)
        {
            await context.Source.StopAsync(cancellationToken);
            context.Cancellation?.Dispose();
            context.Cancellation = null;
            context.ReadTask = null;
        }

        _started = false;
        // Clearing the stored failure lets a restarted source run without the old error.
        Volatile.Write(ref _loopFailure, null);
        if (loopFailure is not null)
        {
            ExceptionDispatchInfo.Capture(loopFailure).Throw();
        }
    }

    private async Task ReadLoopAsync(DeviceSourceContext context, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var batch = await context.Source.ReadAsync(cancellationToken);
                // Batches with no channels are dropped without waking any reader.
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
            // Only the first failure is stored; the extra release lets a waiting ReadAsync wake
            // and throw it.
            Interlocked.CompareExchange(ref _loopFailure, ex, null);
            _readySignal.Release();
            throw;
        }
    }

    /// <summary>
    /// Copies the base configuration with this session's id, name, protocol and its own channel
    /// list; an unknown session id throws.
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

        var sessionConfiguration = baseConfiguration with
        {
            SessionId = session.SessionId,
            DeviceName = session.DisplayName,
            ProtocolKind = session.Profile.Protocol,
            Channels = channels
        };
        return new DeviceSourceContext(session, new SessionBusVoltageSampleSource(session), sessionConfiguration);
    }

    private sealed class DeviceSourceContext
    {
        public DeviceSourceContext(
            IDeviceSession session,
            SessionBusVoltageSampleSource source,
            OscilloscopeSampleConfiguration configuration)
        {
            Session = session;
            Source = source;
            Configuration = configuration;
        }

        public IDeviceSession Session { get; }

        public SessionBusVoltageSampleSource Source { get; }

        public OscilloscopeSampleConfiguration Configuration { get; }

        public CancellationTokenSource? Cancellation { get; set; }

        public Task? ReadTask { get; set; }
    }
}
