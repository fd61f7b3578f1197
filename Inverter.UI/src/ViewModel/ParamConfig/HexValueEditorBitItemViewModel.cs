using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// 16 进制高级参数编辑弹窗的位修改对象。
/// 每个位都保存当前值和可用状态：有效位可修改，非有效位保持灰色禁用。
/// </summary>
public sealed partial class HexValueEditorBitItemViewModel : ObservableObject
{
    /// <summary>
    /// 是否置位。
    /// 位按钮在 0/1 之间切换时更新该属性。
    /// </summary>
    [ObservableProperty] private bool _isSet;
    /// <summary>
    /// Only set at construction; disabled bits are the ones that cannot take both values anywhere
    /// within the allowed range.
    /// </summary>
    [ObservableProperty] private bool _isEnabled;

    /// <summary>
    /// 构造单个 16 进制位的编辑对象。
    /// 弹窗创建时使用参数与合理性检查范围计算每个位的可编辑性。
    /// </summary>
    public HexValueEditorBitItemViewModel(int index, bool isSet, bool isEnabled = true)
    {
        Index = index;
        _isSet = isSet;
        _isEnabled = isEnabled;
    }

    /// <summary>
    /// 16 进制位下标。
    /// 下标范围固定为 0~15，用于横坐标颜色提示和内部位运算。
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// 位值文本。
    /// 原始值和当前值均按 0/1 展示。
    /// </summary>
    public string DisplayText => IsSet ? "1" : "0";

    partial void OnIsSetChanged(bool value)
    {
        // DisplayText is computed from IsSet, so it needs its own notification whenever IsSet
        // changes.
        OnPropertyChanged(nameof(DisplayText));
    }
}
