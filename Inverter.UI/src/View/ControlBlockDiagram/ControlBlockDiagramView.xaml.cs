/*
 * Sends tree selection changes to the control block diagram view model, but only for
 * ControlBlockTreeNodeItem nodes.
 */
using System.Windows;
using Inverter.UI.Base;
using Inverter.UI.ViewModel.ControlBlockDiagram;

namespace Inverter.UI.View.ControlBlockDiagram;

/// <summary>
/// 控制框图左侧结构树视图。
/// </summary>
public partial class ControlBlockDiagramView : BaseUserControl
{
    /// <summary>
    /// 初始化控制框图结构树视图。
    /// </summary>
    public ControlBlockDiagramView()
    {
        InitializeComponent();
    }

    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selections that are not tree node items, including null after a node is cleared, are
        // ignored, and the view model keeps its last node.
        if (DataContext is ControlBlockDiagramViewModel viewModel &&
            e.NewValue is ControlBlockTreeNodeItem node)
        {
            viewModel.SelectNode(node);
        }
    }
}
