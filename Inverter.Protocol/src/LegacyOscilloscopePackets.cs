/*
 * Holds immutable records for an oscilloscope's setup codes and for each timestamped frame of raw
 * 16-bit samples.
 */
namespace Inverter.Protocol.Connections;

public sealed record LegacyOscilloscopeConfiguration(
    byte BaudRateCode,
    byte SampleIntervalCode,
    ushort SampleCount,
    int ChannelValue);

public sealed record LegacyOscilloscopeFrame(
    DateTime Timestamp,
    IReadOnlyList<ushort> RawValues);
