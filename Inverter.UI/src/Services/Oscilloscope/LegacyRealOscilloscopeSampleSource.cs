/*
 * Runs one device's oscilloscope over a legacy transport. StartAsync checks the configuration,
 * takes an exclusive connection lease, packs up to four channel codes into one integer and sends
 * the start command. Each ReadAsync reads one frame and splits its interleaved 16-bit words into
 * scaled values per channel. StopAsync sends the stop command and releases the lease. All three
 * calls take the same one-slot semaphore, so they never overlap, and they must run in the order
 * Start, then Read as often as needed, then Stop.
 */
using Inverter.Core.Sessions;
using Inverter.Protocol.Connections;
using Inverter.Core.Diagnostics;

namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// 基于老变频协议的真实示波器采样源。
/// </summary>
public sealed class LegacyRealOscilloscopeSampleSource : IOscilloscopeSampleSource
{
    private readonly IDeviceSession _session;
    /// <summary>
    /// Holds the channel list that ReadAsync uses to decode frames; it is non-null only between a
    /// successful start and the next stop or failed start.
    /// </summary>
    private OscilloscopeSampleConfiguration? _configuration;
    /// <summary>
    /// The lease that holds the connection exclusively while sampling; ReleaseLeaseAsync disposes
    /// it and clears the field.
    /// </summary>
    private IExclusiveDeviceConnectionLease? _connectionLease;
    /// <summary>
    /// Set by StopAsync before it waits for the semaphore, so a read already queued behind it gives
    /// up instead of reading another frame.
    /// </summary>
    private bool _stopRequested;
    private readonly SemaphoreSlim _operationSemaphore = new(1, 1);

    /// <summary>
    /// 初始化老变频示波器采样源。
    /// </summary>
    /// <param name="session">设备会话。</param>
    public LegacyRealOscilloscopeSampleSource(IDeviceSession session)
    {
        _session = session;
    }

    /// <inheritdoc />
    public string SourceName => "老变频真实协议采样源";

    /// <inheritdoc />
    public async Task StartAsync(OscilloscopeSampleConfiguration configuration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // The session must also expose exclusive connection access, or sampling cannot start at
        // all.
        if (_session is not IExclusiveDeviceSessionAccess exclusiveSession)
        {
            throw new InvalidOperationException("当前设备会话不支持示波器独占通信。");
        }

        // All returns true for an empty list, so an empty channel list is rejected along with a
        // list whose codes are all zero.
        if (configuration.Channels.All(channel => channel.ChannelCode == 0))
        {
            throw new InvalidOperationException("当前没有选中的示波器通道。");
        }

        await _operationSemaphore.WaitAsync(cancellationToken);
        try
        {
            // Starting again without stopping first disposes the earlier lease, so it is not left
            // held.
            await ReleaseLeaseAsync();
            _configuration = configuration;
            _stopRequested = false;
            _connectionLease = await exclusiveSession.AcquireCurrentConnectionAsync(cancellationToken);
            var channelValue = BuildChannelValue(configuration.Channels);
            // SampleCount is clamped to 1..65535 before the checked cast, so the cast cannot
            // overflow; for example, 0 becomes 1 and 100000 becomes 65535.
            var legacyConfiguration = new LegacyOscilloscopeConfiguration(
                configuration.BaudRateCode,
                configuration.SampleIntervalCode,
                checked((ushort)Math.Clamp(configuration.SampleCount, 1, ushort.MaxValue)),
                channelValue);
            // This check runs after the lease is taken; if it throws, the catch below still
            // releases the lease.
            if (_connectionLease.Connection is not ILegacyOscilloscopeTransport legacyConnection)
            {
                throw new InvalidOperationException("当前连接不是老变频串口连接，无法启动真实示波器采样。");
            }

            // Both log scopes stay open until the method ends, so the start command's traffic is
            // logged under them.
            using var _oscilloscopeScope = CommunicationLogService.BeginScope("示波器");
            using var _oscilloscopeStartScope = CommunicationLogService.BeginScope("启动");
            await legacyConnection.StartOscilloscopeAsync(legacyConfiguration, cancellationToken);
        }
        catch
        {
            // A failed start leaves the source unstarted and holding no lease, then rethrows the
            // original exception.
            _configuration = null;
            _stopRequested = false;
            await ReleaseLeaseAsync();
            throw;
        }
        finally
        {
            _operationSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask<OscilloscopeSampleBatch> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _operationSemaphore.WaitAsync(cancellationToken);
        try
        {
            if (_configuration is null || _connectionLease is null)
            {
                throw new InvalidOperationException("示波器采样源尚未启动。");
            }

            // A stop request is reported as cancellation even if the caller's token was not
            // cancelled.
            if (_stopRequested)
            {
                throw new OperationCanceledException("示波器正在停止。", cancellationToken);
            }

            if (_connectionLease.Connection is not ILegacyOscilloscopeTransport legacyConnection)
            {
                throw new InvalidOperationException("当前连接不是老变频串口连接，无法读取真实示波器采样帧。");
            }

            // Per-frame traffic is kept out of the communication log while this scope is open.
            using var _quietScope = CommunicationLogService.SuppressCurrentAsyncLogs();
            var frame = await legacyConnection.ReadOscilloscopeFrameAsync(cancellationToken);
            return ConvertFrameToBatch(frame, _configuration.Channels);
        }
        finally
        {
            _operationSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // If WaitAsync is cancelled, the method exits with the flag still set, and later reads
        // throw cancellation until StartAsync clears it.
        _stopRequested = true;
        await _operationSemaphore.WaitAsync(cancellationToken);
        try
        {
            // With no lease, no stop command is sent, but the finally block still resets the
            // state.
            if (_connectionLease?.Connection is ILegacyOscilloscopeTransport legacyConnection)
            {
                try
                {
                    using var _oscilloscopeScope = CommunicationLogService.BeginScope("示波器");
                    using var _oscilloscopeStopScope = CommunicationLogService.BeginScope("停止");
                    await legacyConnection.StopOscilloscopeAsync(cancellationToken);
                }
                catch (InvalidOperationException)
                {
                    // 停止阶段若底层链路已提前关闭，不应阻断最终资源释放。
                }
            }
        }
        finally
        {
            // The reset runs even when the stop command throws an exception other than
            // InvalidOperationException; the semaphore is released last so the next call sees the
            // cleared state.
            _configuration = null;
            _stopRequested = false;
            await ReleaseLeaseAsync();
            _operationSemaphore.Release();
        }
    }

    /// <summary>
    /// Safe to call twice: the second call finds no lease and returns.
    /// </summary>
    private async Task ReleaseLeaseAsync()
    {
        if (_connectionLease is null)
        {
            return;
        }

        await _connectionLease.DisposeAsync();
        _connectionLease = null;
    }

    /// <summary>
    /// Packs the first four channel codes into the integer's bytes in list order and pads with
    /// zeros. For example, codes 3 and 5 give bytes 3,5,0,0, which is 1283 on a little-endian
    /// machine. A code above 255 throws OverflowException, and channels after the fourth are
    /// ignored.
    /// </summary>
    private static int BuildChannelValue(IReadOnlyList<OscilloscopeChannelDefinition> channels)
    {
        var bytes = new List<byte>(4);
        for (var index = 0; index < channels.Count && index < 4; index++)
        {
            bytes.Add(checked((byte)channels[index].ChannelCode));
        }

        while (bytes.Count < 4)
        {
            bytes.Add(0);
        }

        return BitConverter.ToInt32(bytes.ToArray(), 0);
    }

    private static OscilloscopeSampleBatch ConvertFrameToBatch(
        LegacyOscilloscopeFrame frame,
        IReadOnlyList<OscilloscopeChannelDefinition> channels)
    {
        // Only non-zero codes count, capped at four and kept in configuration order, which must
        // match the order of words in the frame.
        var activeChannels = channels.Where(channel => channel.ChannelCode != 0).Take(4).ToList();
        if (activeChannels.Count == 0)
        {
            // With no active channel the frame is not decoded; the session id comes from the first
            // configured channel, or is null if there is none.
            return new OscilloscopeSampleBatch(frame.Timestamp, Array.Empty<OscilloscopeChannelSamples>(), channels.FirstOrDefault()?.SessionId);
        }

        var selectedCount = activeChannels.Count;
        // Integer division drops leftover words. For example, 7 raw words with 2 channels give 3
        // points, and the seventh word is ignored.
        var samplePointCount = frame.RawValues.Count / selectedCount;
        var channelSamples = new List<OscilloscopeChannelSamples>(activeChannels.Count);
        for (var channelIndex = 0; channelIndex < selectedCount; channelIndex++)
        {
            var channel = activeChannels[channelIndex];
            var values = new double[samplePointCount];
            for (var sampleIndex = 0; sampleIndex < samplePointCount; sampleIndex++)
            {
                // Words are interleaved by sample: with 2 channels, channel 0 reads words 0, 2, 4
                // and channel 1 reads words 1, 3, 5.
                var rawValue = frame.RawValues[sampleIndex * selectedCount + channelIndex];
                values[sampleIndex] = ConvertChannelValue(channel, rawValue);
            }

            channelSamples.Add(new OscilloscopeChannelSamples(BuildSampleChannelKey(channel), values));
        }

        return new OscilloscopeSampleBatch(frame.Timestamp, channelSamples, activeChannels.FirstOrDefault()?.SessionId);
    }

    /// <summary>
    /// Prefixing the session id keeps keys apart when several devices use the same channel key.
    /// </summary>
    private static string BuildSampleChannelKey(OscilloscopeChannelDefinition channel)
    {
        return string.IsNullOrWhiteSpace(channel.SessionId)
            ? channel.Key
            : $"{channel.SessionId}:{channel.Key}";
    }

    private static double ConvertChannelValue(OscilloscopeChannelDefinition channel, ushort rawValue)
    {
        // A BitLength of 0 uses the whole 16-bit word; either way the result is multiplied by
        // UnitCoefficient.
        var extractedValue = channel.BitLength > 0 ? ReadBits(rawValue, channel.BitStart, channel.BitLength) : rawValue;
        return extractedValue * channel.UnitCoefficient;
    }

    /// <summary>
    /// Bit 0 is the least significant. The left shift drops the bits above the field, and the right
    /// shift moves the field down to bit 0. For example, start 4 and length 3 give shifts of 9 and
    /// 13, and 0x0070 becomes 0xE000 and then 7. The inner cast to ushort is needed: without it the
    /// int would keep the high bits.
    /// </summary>
    private static ushort ReadBits(ushort sourceValue, int bitStart, int bitLength)
    {
        if (bitLength <= 0)
        {
            return sourceValue;
        }

        if (bitStart < 0 || bitStart + bitLength > 16)
        {
            throw new InvalidOperationException("示波器位提取范围超出 16 位采样字长度。");
        }

        var leftShift = 16 - (bitStart + bitLength);
        var rightShift = 16 - bitLength;
        return (ushort)(((ushort)(sourceValue << leftShift)) >> rightShift);
    }
}
