namespace Inverter.UI.Services.ParamConfig;

/// <summary>
/// 参数运行值状态。
/// 职责：同时保存设备实际值与尚未刷新的待写回值，当前值优先取待写回值。
/// </summary>
internal sealed record ParameterRuntimeValueState(long ActualValue, long? PendingValue)
{
    /// <summary>
    /// 当前生效值：存在待写回值时取待写回值，否则取实际值。
    /// </summary>
    public long CurrentValue => PendingValue ?? ActualValue;
}
