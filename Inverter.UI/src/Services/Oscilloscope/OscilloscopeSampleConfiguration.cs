using Inverter.Core.Connections;

namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// 示波器采样配置模型。
/// 设计意图：把会话、设备、协议类型、波特率、采样间隔、采样点数与通道定义放到同一模型对象里，方便开始采样时统一传递。
/// </summary>
public sealed record OscilloscopeSampleConfiguration(
    string SessionId,
    string DeviceName,
    DeviceProtocolKind ProtocolKind,
    byte BaudRateCode,
    byte SampleIntervalCode,
    double SampleIntervalMilliseconds,
    int SampleCount,
    IReadOnlyList<OscilloscopeChannelDefinition> Channels,
    ServoCurveSamplingOptions? ServoCurveOptions = null);
