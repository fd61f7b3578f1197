/*
 * Code-behind for a BaseUserControl that only loads its XAML-defined content and adds no behavior
 * of its own.
 */
using Inverter.UI.Base;

namespace Inverter.UI.View.ProjectNavigation
{
    /// <summary>
    /// ProjectNavigationView.xaml 的交互逻辑
    /// </summary>
    public partial class ProjectNavigationView : BaseUserControl
    {
        public ProjectNavigationView()
        {
            InitializeComponent();
        }
    }
}
