using Inverter.Core.Sessions;

namespace Inverter.UI.Services.RunControl;

/// <summary>
/// 运行控制写入请求。
/// </summary>
public sealed record RunControlWriteRequest(
    IDeviceSession Session,
    string DisplayName,
    long Value,
    RunControlWritePriority Priority,
    bool ClearPendingRunCommands);
