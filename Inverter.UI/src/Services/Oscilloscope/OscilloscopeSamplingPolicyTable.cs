/*
 * Holds a fixed table of sampling settings keyed by baud rate and channel count, and looks up one
 * row for a given pair. There are 24 rows: three baud rates with one to eight channels each. In
 * every row the buffer is 256, ActualSampleCount is 256 divided by twice the channel count,
 * rounded down, and TransferBytes equals ActualSampleCount times ChannelCount times 2.
 */
namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// 老变频示波器采样策略项。
/// </summary>
public sealed class OscilloscopeSamplingPolicy
{
    /// <summary>
    /// 初始化采样策略项。
    /// </summary>
    public OscilloscopeSamplingPolicy(
        int baudRate,
        int channelCount,
        int bufferSize,
        double sampleIntervalMilliseconds,
        int actualSampleCount,
        int transferBytes)
    {
        BaudRate = baudRate;
        ChannelCount = channelCount;
        BufferSize = bufferSize;
        SampleIntervalMilliseconds = sampleIntervalMilliseconds;
        ActualSampleCount = actualSampleCount;
        TransferBytes = transferBytes;
    }

    /// <summary>
    /// 波特率。
    /// </summary>
    public int BaudRate { get; }

    /// <summary>
    /// 通道数。
    /// </summary>
    public int ChannelCount { get; }

    /// <summary>
    /// 缓冲区大小。
    /// </summary>
    public int BufferSize { get; }

    /// <summary>
    /// 采样间隔时间，单位毫秒。
    /// </summary>
    public double SampleIntervalMilliseconds { get; }

    /// <summary>
    /// 实际采样点总数。
    /// </summary>
    public int ActualSampleCount { get; }

    /// <summary>
    /// 一次传输字节数。
    /// </summary>
    public int TransferBytes { get; }
}

/// <summary>
/// 老变频示波器采样策略表。
/// </summary>
public static class OscilloscopeSamplingPolicyTable
{
    /// <summary>
    /// Built once when the class is first used and never changed afterwards.
    /// </summary>
    private static readonly IReadOnlyList<OscilloscopeSamplingPolicy> Policies = CreatePolicies();

    /// <summary>
    /// 根据波特率和通道数解析采样策略。
    /// </summary>
    public static OscilloscopeSamplingPolicy Resolve(int baudRate, int channelCount)
    {
        // A channel count below 1 is treated as 1. A pair that is not in the table, such as 9
        // channels or 9600 baud, gets the 19200-baud, one-channel row.
        var normalizedChannelCount = Math.Max(1, channelCount);
        return Policies.FirstOrDefault(item => item.BaudRate == baudRate && item.ChannelCount == normalizedChannelCount)
            ?? Policies.First(item => item.BaudRate == 19200 && item.ChannelCount == 1);
    }

    /// <summary>
    /// Within each baud rate the interval grows with the channel count. For example, three channels
    /// at 38400 give 42 points per channel, and 42 times 3 times 2 is 252 bytes.
    /// </summary>
    private static IReadOnlyList<OscilloscopeSamplingPolicy> CreatePolicies()
    {
        var list = new List<OscilloscopeSamplingPolicy>();
        // 115200 波特率策略
        Add(list, 115200, 1, 256, 0.5, 128, 256);
        Add(list, 115200, 2, 256, 1, 64, 256);
        Add(list, 115200, 3, 256, 2, 42, 252);
        Add(list, 115200, 4, 256, 3, 32, 256);
        Add(list, 115200, 5, 256, 3, 25, 250);
        Add(list, 115200, 6, 256, 4, 21, 252);
        Add(list, 115200, 7, 256, 4, 18, 252);
        Add(list, 115200, 8, 256, 5, 16, 256);
        // 38400 波特率策略
        Add(list, 38400, 1, 256, 2, 128, 256);
        Add(list, 38400, 2, 256, 3, 64, 256);
        Add(list, 38400, 3, 256, 5, 42, 252);
        Add(list, 38400, 4, 256, 6, 32, 256);
        Add(list, 38400, 5, 256, 8, 25, 250);
        Add(list, 38400, 6, 256, 10, 21, 252);
        Add(list, 38400, 7, 256, 11, 18, 252);
        Add(list, 38400, 8, 256, 13, 16, 256);
        // 19200 波特率策略
        Add(list, 19200, 1, 256, 3, 128, 256);
        Add(list, 19200, 2, 256, 6, 64, 256);
        Add(list, 19200, 3, 256, 10, 42, 252);
        Add(list, 19200, 4, 256, 12, 32, 256);
        Add(list, 19200, 5, 256, 16, 25, 250);
        Add(list, 19200, 6, 256, 20, 21, 252);
        Add(list, 19200, 7, 256, 22, 18, 252);
        Add(list, 19200, 8, 256, 25, 16, 256);
        return list;
    }

    private static void Add(List<OscilloscopeSamplingPolicy> list, int baudRate, int channelCount, int bufferSize, double sampleIntervalMilliseconds, int actualSampleCount, int transferBytes)
        => list.Add(new OscilloscopeSamplingPolicy(baudRate, channelCount, bufferSize, sampleIntervalMilliseconds, actualSampleCount, transferBytes));
}
