/*
 * Immutable channel description with key, scaling, axis range and bit field; session, device and
 * parameter fields default to null or zero.
 */
namespace Inverter.UI.Services.Oscilloscope;

public sealed record OscilloscopeChannelDefinition(
    string Key,
    string DisplayName,
    ushort ChannelCode,
    string Unit,
    double MinValue,
    double MaxValue,
    double UnitCoefficient,
    int BitStart,
    int BitLength,
    string SessionId = null,
    string DeviceName = null,
    string ParameterKey = null,
    ushort ParameterAddress = 0);
