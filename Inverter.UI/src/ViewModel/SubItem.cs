using Inverter.UI.Base;

namespace Inverter.UI.ViewModel
{
    /// <summary>
    /// 左侧导航项视图模型。
    /// </summary>
    public partial class SubItem : BaseViewModel
    {
        /// <summary>
        /// 菜单标题。
        /// </summary>
        public string Header { get; }

        /// <summary>
        /// 菜单图标类型。
        /// </summary>
        public MaterialDesignThemes.Wpf.PackIconKind Icon { get; }
    }
}
