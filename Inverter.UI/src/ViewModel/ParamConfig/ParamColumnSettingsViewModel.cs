using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// 单个参数展示列的配置项。
/// 序号和参数名为固定列，其余列由 ParamCenter.ini 的选中状态决定是否显示。
/// </summary>
public sealed partial class ParamColumnSettingItemViewModel : ObservableObject
{
    /// <summary>
    /// 当前列是否在参数表中显示。
    /// 点击保存后该状态写入 ParamCenter.ini。
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// 创建单个参数展示列的设置项。
    /// 固定列不允许取消选择，保持表格最少能够显示序号和参数名。
    /// </summary>
    public ParamColumnSettingItemViewModel(int key, string title, bool isSelected, bool isRequired)
    {
        Key = key;
        Title = title;
        // A required column is always created as selected, whatever the stored state says.
        _isSelected = isRequired || isSelected;
        IsRequired = isRequired;
    }

    /// <summary>
    /// 1~10 的显示顺序标识。
    /// ParamCenter.ini 按该顺序持久化每一列的显示状态。
    /// </summary>
    public int Key { get; }

    /// <summary>
    /// 设置窗口和参数表头共用的列名。
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// 是否为不可关闭的固定列。
    /// 序号和参数名由业务规则固定保留，设置窗口对应复选框显示为灰色。
    /// </summary>
    public bool IsRequired { get; }

    /// <summary>
    /// 当前列是否允许改变显示状态。
    /// 供设置窗口按列更新复选框的可操作状态。
    /// </summary>
    public bool CanChange => !IsRequired;

    partial void OnIsSelectedChanged(bool value)
    {
        // An attempt to clear a required column is immediately reversed by setting it back to
        // true, which triggers this handler once more with value true and then stops.
        if (IsRequired && !value)
        {
            IsSelected = true;
        }
    }
}

/// <summary>
/// 参数表列显示设置弹窗的数据对象。
/// 保持固定的 1~10 项，这些项和 ParamCenter.ini 的顺序与显示状态严格对应。
/// </summary>
public sealed class ParamColumnSettingsViewModel : BaseViewModel
{
    /// <summary>
    /// 用固定顺序的 10 项配置构造设置弹窗。
    /// 首次安装时的默认显隐状态由调用方提供。
    /// </summary>
    public ParamColumnSettingsViewModel(IEnumerable<ParamColumnSettingItemViewModel> items)
    {
        // The items are copied into a new collection in the order the caller gives them, and that
        // order is the one that gets persisted.
        Items = new ObservableCollection<ParamColumnSettingItemViewModel>(items);
    }

    /// <summary>
    /// 设置弹窗展示并在保存时写入的全部列配置。
    /// 序号和参数名固定为选中且禁用，其他列由复选框状态控制。
    /// </summary>
    public ObservableCollection<ParamColumnSettingItemViewModel> Items { get; }
}
