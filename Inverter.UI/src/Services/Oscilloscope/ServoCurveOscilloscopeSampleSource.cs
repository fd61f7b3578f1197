/*
 * Streams servo-curve oscilloscope samples from a device by programming its sampling registers and
 * then polling a circular sample cache. StartAsync takes an exclusive connection lease and writes
 * up to four channel codes plus the mode, interval and capacity registers, then pulses the reset
 * register. Each ReadAsync reads the device's sample index, works out how many samples arrived
 * since the last poll (wrapping at capacity), and reads that many words from the cache ring at a
 * remembered cursor. It then decodes them per channel data type. StopAsync clears that shared
 * state and releases the lease, and one semaphore serialises all three operations.
 */
using Inverter.Core.Connections;
using Inverter.Core.Diagnostics;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;

namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// 伺服曲线采集数据源。
/// </summary>
public sealed class ServoCurveOscilloscopeSampleSource : IOscilloscopeSampleSource, IOscilloscopeStatusProvider
{
    /// <summary>
    /// Four consecutive registers from here hold one channel code each; unused slots are written as
    /// zero.
    /// </summary>
    private const ushort ChannelConfigStartAddress = 0x0800;
    private const ushort SampleModeAddress = 0x0810;
    private const ushort SampleIntervalAddress = 0x0811;
    private const ushort SampleCountAddress = 0x0812;
    /// <summary>
    /// Read on every poll and treated as a position in a ring of _sampleCapacity samples, compared
    /// against _lastIndex.
    /// </summary>
    private const ushort SampleIndexAddress = 0x1F13;
    /// <summary>
    /// ResetSamplingAsync writes 0 and then 1 here, with pauses in between.
    /// </summary>
    private const ushort SampleResetAddress = 0x2E02;
    /// <summary>
    /// Base of the circular sample cache; reads wrap back here on reaching CacheStartAddress plus
    /// capacity times sample width.
    /// </summary>
    private const ushort CacheStartAddress = 0x4000;
    /// <summary>
    /// Only this many nonzero channels are sent to the device; further channels are dropped by
    /// StartAsync.
    /// </summary>
    private const int ChannelSlotCount = 4;

    private readonly IDeviceSession _session;
    /// <summary>
    /// Single-slot gate so Start, Read and Stop never change the lease or the ring cursors at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim _operationSemaphore = new(initialCount: 1, maxCount: 1);

    private OscilloscopeSampleConfiguration? _configuration;
    /// <summary>
    /// Held from a successful StartAsync until StopAsync or a failed start, and disposed only
    /// through ReleaseLeaseAsync.
    /// </summary>
    private IExclusiveDeviceConnectionLease? _connectionLease;
    /// <summary>
    /// Sample index seen at the previous poll; 0 right after a start also enables the stale-index
    /// check in ReadAsync.
    /// </summary>
    private int _lastIndex;
    /// <summary>
    /// Word address of the next unread cache entry, kept within the ring by the wrap step in
    /// ReadAsync.
    /// </summary>
    private ushort _nextReadAddress = CacheStartAddress;
    /// <summary>
    /// Words per sample: 2 for each 4-byte channel plus 4 for each 8-byte channel.
    /// </summary>
    private int _sampleWidthWords;
    private int _sampleCapacity;
    /// <summary>
    /// Set by StopAsync before it waits for the semaphore, so a ReadAsync that gets the semaphore
    /// first throws instead of touching the device.
    /// </summary>
    private bool _stopRequested;

    /// <summary>
    /// 初始化伺服曲线采样数据源。
    /// </summary>
    public ServoCurveOscilloscopeSampleSource(IDeviceSession session)
    {
        _session = session;
    }

    /// <summary>
    /// 获取数据源名称。
    /// </summary>
    public string SourceName => "新伺服曲线采集";

    /// <summary>
    /// 获取当前状态消息。
    /// </summary>
    public string? LastStatusMessage { get; private set; }

    /// <summary>
    /// 启动采样。
    /// </summary>
    public async Task StartAsync(OscilloscopeSampleConfiguration configuration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        var options = configuration.ServoCurveOptions
            ?? throw new InvalidOperationException("缺少伺服曲线采集配置。");
        if (_session is not IExclusiveDeviceSessionAccess exclusiveSession)
        {
            throw new InvalidOperationException("当前设备会话不支持伺服曲线独占通信。");
        }

        // Code 0 marks an empty slot; the first four nonzero channels are kept in their given
        // order.
        var channels = configuration.Channels
            .Where(static channel => channel.ChannelCode != 0)
            .Take(ChannelSlotCount)
            .ToList();

        if (channels.Count == 0)
        {
            throw new InvalidOperationException("当前没有可采集的伺服曲线通道。");
        }

        await _operationSemaphore.WaitAsync(cancellationToken);
        try
        {
            // Any lease left by an earlier start is disposed before a new one is acquired.
            await ReleaseLeaseAsync();
            // Only the filtered channels are stored, so decoding uses the same order and slots as
            // the codes written to the device.
            _configuration = configuration with { Channels = channels };
            _connectionLease = await exclusiveSession.AcquireCurrentConnectionAsync(cancellationToken);
            _sampleWidthWords = channels.Sum(static channel => GetChannelWordLength(channel.ChannelCode));
            // SampleCount is divided by the per-sample width, which gives the number of whole
            // samples. For example, 1000 with a Float and a Double channel (2 + 4 = 6 words) gives
            // 166 samples. Both Max calls keep the width divisor and the result at least 1.
            _sampleCapacity = Math.Max(1, options.SampleCount / Math.Max(1, _sampleWidthWords));
            _lastIndex = 0;
            _nextReadAddress = CacheStartAddress;
            _stopRequested = false;

            using (CommunicationLogService.BeginScope("伺服曲线"))
            using (CommunicationLogService.BeginScope("启动"))
            {
                await ConfigureChannelsAsync(_connectionLease.Connection, channels, cancellationToken);
                await WriteRegisterAsync(_connectionLease.Connection, SampleModeAddress, 1, cancellationToken);
                // Interval = round(NaturalFrequency × width / FrequencyHz), clamped to at least 1.
                // For example, 10000 × 6 / 1000 gives 60. FrequencyHz is floored at 1 so it can
                // never divide by zero.
                await WriteRegisterAsync(_connectionLease.Connection, SampleIntervalAddress, Math.Max(1, (int)Math.Round((double)options.NaturalFrequency * _sampleWidthWords / Math.Max(1, options.FrequencyHz))), cancellationToken);
                await WriteRegisterAsync(_connectionLease.Connection, SampleCountAddress, _sampleCapacity, cancellationToken);
                // The reset pulse comes last, after every configuration register is written.
                await ResetSamplingAsync(_connectionLease.Connection, cancellationToken);
            }

            LastStatusMessage = $"频率 {options.FrequencyHz}Hz，采样点数 {options.SampleCount}";
        }
        catch
        {
            // A failure anywhere in the start clears the state and disposes the lease, so no
            // half-started lease stays held. The exception is then rethrown.
            _configuration = null;
            _stopRequested = false;
            LastStatusMessage = null;
            await ReleaseLeaseAsync();
            throw;
        }
        finally
        {
            _operationSemaphore.Release();
        }
    }

    /// <summary>
    /// 读取一批新采样数据。
    /// </summary>
    public async ValueTask<OscilloscopeSampleBatch?> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _operationSemaphore.WaitAsync(cancellationToken);
        try
        {
            if (_configuration is null || _connectionLease is null)
            {
                throw new InvalidOperationException("伺服曲线采样尚未启动。");
            }

            if (_stopRequested)
            {
                throw new OperationCanceledException("伺服曲线采样正在停止。", cancellationToken);
            }

            var currentIndex = await ReadSingleRegisterAsync(_connectionLease.Connection, SampleIndexAddress, cancellationToken);
            // A failed index read yields an empty batch and leaves _lastIndex and the cursor
            // unchanged.
            if (currentIndex < 0)
            {
                return new OscilloscopeSampleBatch(
                    DateTime.Now,
                    Array.Empty<OscilloscopeChannelSamples>(),
                    _configuration.SessionId);
            }
            // On the first poll after a start, an index outside the ring becomes 0. It then acts
            // as a baseline that yields no samples, while an in-range index yields that many
            // samples.
            if (_lastIndex == 0 && currentIndex > _sampleCapacity - 1)
            {
                currentIndex = 0;
            }

            // An index lower than the last one means the ring wrapped. For example, capacity 166,
            // last 160 and current 4 gives 4 + 166 − 160 = 10 new samples.
            var newSamples = currentIndex < _lastIndex
                ? currentIndex + _sampleCapacity - _lastIndex
                : currentIndex - _lastIndex;
            _lastIndex = currentIndex;

            if (newSamples <= 0)
            {
                return new OscilloscopeSampleBatch(
                    DateTime.Now,
                    Array.Empty<OscilloscopeChannelSamples>(),
                    _configuration.SessionId);
            }

            // Never reads more than one full ring of words, even if the count computed more.
            var wordsToRead = Math.Min(newSamples * _sampleWidthWords, _sampleCapacity * _sampleWidthWords);
            // One past the last cache word. For example, 166 samples of 6 words gives 0x4000 + 996
            // = 0x43E4.
            var limitAddress = (ushort)(CacheStartAddress + (_sampleCapacity * _sampleWidthWords));
            var words = await ReadCircularWordsAsync(_connectionLease.Connection, _nextReadAddress, wordsToRead, limitAddress, cancellationToken);
            // The cursor advances and wraps past the limit. For example, 0x43E0 plus 10 words is
            // 0x43EA, which becomes 0x4006.
            _nextReadAddress = (ushort)(_nextReadAddress + wordsToRead);
            if (_nextReadAddress >= limitAddress)
            {
                _nextReadAddress = (ushort)(CacheStartAddress + (_nextReadAddress - limitAddress));
            }

            return ConvertWordsToBatch(words, _configuration.Channels, _configuration.SessionId);
        }
        finally
        {
            _operationSemaphore.Release();
        }
    }

    /// <summary>
    /// 停止采样。
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // The flag is raised before waiting, so reads queued behind the semaphore bail out rather
        // than polling the device.
        _stopRequested = true;
        await _operationSemaphore.WaitAsync(cancellationToken);

        try
        {
            _configuration = null;
            LastStatusMessage = null;
            _sampleWidthWords = 0;
            _sampleCapacity = 0;
            _lastIndex = 0;
            _nextReadAddress = CacheStartAddress;
            await ReleaseLeaseAsync();
        }
        finally
        {
            // The flag is cleared on exit so a later StartAsync and ReadAsync can run normally.
            _stopRequested = false;
            _operationSemaphore.Release();
        }
    }

    /// <summary>
    /// Rebuilds a byte stream from the 16-bit words in order, using BitConverter's platform byte
    /// order for each word. It then slices the stream into samples of totalBytes, taking channels
    /// in configuration order. For example, two Float channels and 12 words (24 bytes) give 3
    /// samples of 8 bytes.
    /// </summary>
    private static OscilloscopeSampleBatch ConvertWordsToBatch(
        IReadOnlyList<short> words,
        IReadOnlyList<OscilloscopeChannelDefinition> channels,
        string sessionId)
    {
        if (words.Count == 0 || channels.Count == 0)
        {
            return new OscilloscopeSampleBatch(
                DateTime.Now,
                Array.Empty<OscilloscopeChannelSamples>(),
                sessionId);
        }

        var totalBytes = channels.Sum(static channel => GetChannelByteLength(channel.ChannelCode));
        var sourceBuffer = new byte[words.Count * 2];
        for (var index = 0; index < words.Count; index++)
        {
            var wordBytes = BitConverter.GetBytes(words[index]);
            sourceBuffer[index * 2] = wordBytes[0];
            sourceBuffer[(index * 2) + 1] = wordBytes[1];
        }

        // Integer division drops any trailing bytes that do not fill a whole sample.
        var sampleCount = totalBytes <= 0
            ? 0
            : sourceBuffer.Length / totalBytes;
        // Two channels whose keys match ignoring case make ToDictionary throw.
        var values = channels.ToDictionary(
            static channel => BuildSampleChannelKey(channel),
            _ => new List<double>(sampleCount),
            StringComparer.OrdinalIgnoreCase);

        for (var sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
        {
            var offset = sampleIndex * totalBytes;

            foreach (var channel in channels)
            {
                // The offset advances by each channel's own width, so 4- and 8-byte channels can
                // be mixed within one sample.
                var channelBytes = GetChannelByteLength(channel.ChannelCode);
                var buffer = new byte[channelBytes];
                Array.Copy(sourceBuffer, offset, buffer, 0, channelBytes);
                offset += channelBytes;
                values[BuildSampleChannelKey(channel)].Add(ConvertChannelValue(buffer, channel.ChannelCode));
            }
        }

        return new OscilloscopeSampleBatch(
            DateTime.Now,
            values.Select(static item => new OscilloscopeChannelSamples(item.Key, item.Value)).ToList(),
            sessionId);
    }

    /// <summary>
    /// The Iq types are fixed-point: a raw Int32 is divided by 2^n. For example, an Iq16 raw value
    /// of 98304 decodes to 1.5.
    /// </summary>
    private static double ConvertChannelValue(byte[] buffer, ushort channelCode)
    {
        return ResolveDataType(channelCode) switch
        {
            ServoCurveDataType.Float => BitConverter.ToSingle(buffer, 0),
            ServoCurveDataType.Int32 => BitConverter.ToInt32(buffer, 0),
            ServoCurveDataType.UInt32 => BitConverter.ToUInt32(buffer, 0),
            ServoCurveDataType.Double => BitConverter.ToDouble(buffer, 0),
            ServoCurveDataType.Int64 => BitConverter.ToInt64(buffer, 0),
            ServoCurveDataType.UInt64 => BitConverter.ToUInt64(buffer, 0),
            ServoCurveDataType.Iq16 => BitConverter.ToInt32(buffer, 0) / Math.Pow(2, 16),
            ServoCurveDataType.Iq24 => BitConverter.ToInt32(buffer, 0) / Math.Pow(2, 24),
            ServoCurveDataType.Iq31 => BitConverter.ToInt32(buffer, 0) / Math.Pow(2, 31),
            _ => BitConverter.ToSingle(buffer, 0)
        };
    }

    /// <summary>
    /// The top four bits of the code select the data type. For example, 0x3xxx is Double; 0x9 to
    /// 0xF fall back to Float.
    /// </summary>
    private static ServoCurveDataType ResolveDataType(ushort channelCode)
    {
        return (channelCode >> 12) switch
        {
            0x0 => ServoCurveDataType.Float,
            0x1 => ServoCurveDataType.Int32,
            0x2 => ServoCurveDataType.UInt32,
            0x3 => ServoCurveDataType.Double,
            0x4 => ServoCurveDataType.Int64,
            0x5 => ServoCurveDataType.UInt64,
            0x6 => ServoCurveDataType.Iq16,
            0x7 => ServoCurveDataType.Iq24,
            0x8 => ServoCurveDataType.Iq31,
            _ => ServoCurveDataType.Float
        };
    }

    /// <summary>
    /// Double, Int64 and UInt64 take 8 bytes and every other type takes 4; the width must agree
    /// with ConvertChannelValue.
    /// </summary>
    private static int GetChannelByteLength(ushort channelCode)
    {
        return ResolveDataType(channelCode) switch
        {
            ServoCurveDataType.Double or ServoCurveDataType.Int64 or ServoCurveDataType.UInt64 => sizeof(long),
            _ => sizeof(int)
        };
    }

    /// <summary>
    /// Registers are 16-bit, so a 4-byte channel uses 2 words and an 8-byte channel uses 4.
    /// </summary>
    private static int GetChannelWordLength(ushort channelCode)
    {
        return GetChannelByteLength(channelCode) / 2;
    }

    /// <summary>
    /// A session id, when present, prefixes the key so channels from different sessions stay
    /// distinct.
    /// </summary>
    private static string BuildSampleChannelKey(OscilloscopeChannelDefinition channel)
    {
        return string.IsNullOrWhiteSpace(channel.SessionId)
            ? channel.Key
            : $"{channel.SessionId}:{channel.Key}";
    }

    /// <summary>
    /// All four slots are always written, zeros included, so codes left from a previous
    /// configuration are cleared.
    /// </summary>
    private static async Task ConfigureChannelsAsync(
        IDeviceConnection connection,
        IReadOnlyList<OscilloscopeChannelDefinition> channels,
        CancellationToken cancellationToken)
    {
        for (var index = 0; index < ChannelSlotCount; index++)
        {
            var channelCode = index < channels.Count ? channels[index].ChannelCode : (ushort)0;
            await WriteRegisterAsync(connection, (ushort)(ChannelConfigStartAddress + index), channelCode, cancellationToken);
        }
    }

    /// <summary>
    /// Cancelling during either pause throws and leaves the reset register at whatever value was
    /// last written.
    /// </summary>
    private static async Task ResetSamplingAsync(IDeviceConnection connection, CancellationToken cancellationToken)
    {
        await WriteRegisterAsync(connection, SampleResetAddress, 0, cancellationToken);
        await Task.Delay(100, cancellationToken);
        await WriteRegisterAsync(connection, SampleResetAddress, 1, cancellationToken);
        await Task.Delay(200, cancellationToken);
    }

    private static async Task WriteRegisterAsync(
        IDeviceConnection connection,
        ushort address,
        long value,
        CancellationToken cancellationToken)
    {
        // The raw address is wrapped in a throwaway definition keyed "ADDR-XXXX", because the
        // connection reads and writes by definition.
        var definition = new ParameterDefinition(
            Key: $"ADDR-{address:X4}",
            DisplayName: $"ADDR-{address:X4}",
            Group: string.Empty,
            Address: address,
            Unit: "RAW");

        await connection.WriteAsync(
            new[] { new ParameterWriteRequest(definition, value) },
            cancellationToken);
    }

    private static async Task<int> ReadSingleRegisterAsync(
        IDeviceConnection connection,
        ushort address,
        CancellationToken cancellationToken)
    {
        var definition = new ParameterDefinition(
            Key: $"ADDR-{address:X4}",
            DisplayName: $"ADDR-{address:X4}",
            Group: string.Empty,
            Address: address,
            Unit: "RAW");

        var results = await connection.ReadAsync(new[] { definition }, cancellationToken);
        var value = results.FirstOrDefault();
        // A failed or missing read yields -1, so the caller keeps its previous index.
        return value is null || !value.IsSuccess ? -1 : (int)value.Value;
    }

    /// <summary>
    /// A read that reaches or crosses limitAddress is split in two. For example, start 0x43E0, 10
    /// words and limit 0x43E4 read 4 words there and then 6 from CacheStartAddress. A read ending
    /// exactly at the limit takes this path, with a second count of 0.
    /// </summary>
    private static async Task<IReadOnlyList<short>> ReadCircularWordsAsync(
        IDeviceConnection connection,
        ushort startAddress,
        int wordCount,
        ushort limitAddress,
        CancellationToken cancellationToken)
    {
        if (wordCount <= 0)
        {
            return Array.Empty<short>();
        }

        if (startAddress + wordCount < limitAddress)
        {
            return await ReadWordRangeAsync(connection, startAddress, wordCount, cancellationToken);
        }

        var firstCount = limitAddress - startAddress;
        var first = await ReadWordRangeAsync(connection, startAddress, firstCount, cancellationToken);
        var second = await ReadWordRangeAsync(connection, CacheStartAddress, wordCount - firstCount, cancellationToken);
        return first.Concat(second).ToList();
    }

    private static async Task<IReadOnlyList<short>> ReadWordRangeAsync(
        IDeviceConnection connection,
        ushort startAddress,
        int wordCount,
        CancellationToken cancellationToken)
    {
        // One definition per word, all sent in a single ReadAsync call.
        var definitions = Enumerable.Range(0, wordCount)
            .Select(offset =>
            {
                var address = (ushort)(startAddress + offset);
                return new ParameterDefinition(
                    Key: $"ADDR-{address:X4}",
                    DisplayName: $"ADDR-{address:X4}",
                    Group: string.Empty,
                    Address: address,
                    Unit: "RAW");
            })
            .ToList();

        var values = await connection.ReadAsync(definitions, cancellationToken);
        return definitions
            .Select(definition =>
            {
                // Results are matched back by key, so the output follows request order even if the
                // connection returns them in another order.
                var matched = values.FirstOrDefault(item =>
                    string.Equals(item.Key, definition.Key, StringComparison.OrdinalIgnoreCase));

                // A failed or missing word becomes 0, so the list always has wordCount entries and
                // decoding stays aligned.
                return matched is null || !matched.IsSuccess ? (short)0 : (short)matched.Value;
            })
            .ToList();
    }

    /// <summary>
    /// Safe to call repeatedly; the field is nulled only after disposal completes.
    /// </summary>
    private async Task ReleaseLeaseAsync()
    {
        if (_connectionLease == null)
        {
            return;
        }

        await _connectionLease.DisposeAsync();
        _connectionLease = null;
    }

    /// <summary>
    /// The numeric order matches the top-nibble values in ResolveDataType.
    /// </summary>
    private enum ServoCurveDataType
    {
        Float,
        Int32,
        UInt32,
        Double,
        Int64,
        UInt64,
        Iq16,
        Iq24,
        Iq31
    }
}
