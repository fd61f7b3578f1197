namespace Inverter.UI.ViewModel.ParamConfig
{
    /// <summary>
    /// 从“导入”界面传回确认弹窗的参数项快照
    /// </summary>
    public sealed record ParamImportParameterSnapshot(
        string Key,
        string Group,
        string Name,
        string ImportValue,
        string CurrentValue,
        long? ImportNumericValue,
        bool IsDifferent,
        bool CanImport,
        bool IsChecked);

    /// <summary>
    /// 从“导入”界面传回确认弹窗的参数分组快照
    /// </summary>
    public sealed record ParamImportGroupSnapshot(
        string Group,
        string DisplayName,
        IReadOnlyList<ParamImportParameterSnapshot> Parameters);
}
