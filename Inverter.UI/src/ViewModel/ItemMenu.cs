using Inverter.UI.Base;
using System.Collections.ObjectModel;

namespace Inverter.UI.ViewModel
{
    /// <summary>
    /// 左侧菜单分组项视图模型。
    ///
    /// <para>
    /// 表示侧边栏中的一级菜单分组节点，可包含子菜单项集合；无子项时视图层隐藏。
    /// </para>
    /// </summary>
    public class ItemMenu(string header, ObservableCollection<SubItem> items, MaterialDesignThemes.Wpf.PackIconKind icon) : BaseViewModel
    {
        /// <summary>
        /// 子菜单项集合。
        /// </summary>
        public ObservableCollection<SubItem> Items { get; } = items;

        /// <summary>
        /// 是否包含子菜单项。
        /// </summary>
        public bool HasItems => Items?.Count > 0;

        /// <summary>
        /// 菜单标题。
        /// </summary>
        public string Header { get; } = header;

        /// <summary>
        /// 菜单图标类型。
        /// </summary>
        public MaterialDesignThemes.Wpf.PackIconKind Icon { get; } = icon;
    }
}
