/*
 * Code-behind for a tree menu that turns mouse and keyboard selection into node activations on
 * LeftMenuViewModel. A selection change updates the view model's selection context and activates
 * the node, except when the change comes from a right click or from an expander toggle; three
 * flags shared by the handlers carry that distinction. A left click on the node that is already
 * selected produces no selection change, so the press records the case and the matching release
 * asks the view model whether to activate again. Right clicks select without activating, and
 * collapsing a branch moves the selection off hidden children.
 */
using Inverter.UI.Base;
using Inverter.UI.Models;
using Inverter.UI.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Inverter.UI.View;

public partial class LeftMenu : BaseUserControl
{
    /// <summary>
    /// True only while a right click sets IsSelected, so the SelectedItemChanged it raises updates
    /// the context but does not activate.
    /// </summary>
    private bool _isRightButtonSelectingNode;
    /// <summary>
    /// Set on left press when the hit node is already the selected one; the next left release reads
    /// and clears it.
    /// </summary>
    private bool _isRepeatingSelectedNodeByLeftClick;
    /// <summary>
    /// True only while an expander toggle runs, because collapsing can move the selection to the
    /// collapsed item and that must not activate it.
    /// </summary>
    private bool _isTogglingNodeExpansion;

    public LeftMenu()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when the DataContext is not a LeftMenuViewModel or the node is null.
    /// </summary>
    private void ExecuteNodeActivation(TreeNodeModel node)
    {
        if (DataContext is not LeftMenuViewModel viewModel || node is null)
        {
            return;
        }

        viewModel.ActivateNodeCommand.Execute(node);
    }

    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is not LeftMenuViewModel viewModel)
        {
            return;
        }

        var selectedNode = e.NewValue as TreeNodeModel;
        // The second argument is true only for ordinary selection changes and false for
        // right-click or toggle selections; a deselection passes a null node.
        viewModel.UpdateSelectionContext(
            selectedNode,
            !_isRightButtonSelectingNode && !_isTogglingNodeExpansion);

        // Keyboard navigation reaches this branch after selection changes.
        // Right mouse selection is preserved without entering the module.
        if (!_isRightButtonSelectingNode &&
            !_isTogglingNodeExpansion &&
            selectedNode is not null)
        {
            ExecuteNodeActivation(selectedNode);
        }
    }

    private void TreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared on every press so only the press just before a release can enable repeat
        // activation.
        _isRepeatingSelectedNodeByLeftClick = false;

        if (sender is not TreeView treeView)
        {
            return;
        }

        // A press on an expander is handled here; ToggleTreeViewItemExpansion sets Handled, which
        // stops the press from routing further, so expansion changes only through the manual
        // toggle.
        var toggleButton = FindVisualParent<ToggleButton>(e.OriginalSource as DependencyObject);
        if (toggleButton is not null)
        {
            ToggleTreeViewItemExpansion(sender as TreeView, e);
            return;
        }

        var hitNode = (FindTreeViewItem(e.OriginalSource as DependencyObject)?.DataContext) as TreeNodeModel;
        if (hitNode is null)
        {
            return;
        }

        // Compares by reference, so only the same node instance counts as a repeat click.
        _isRepeatingSelectedNodeByLeftClick = ReferenceEquals(treeView.SelectedItem, hitNode);
    }

    private void TreeView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release without a matching repeat press does nothing; ordinary clicks activate through
        // SelectedItemChanged instead.
        if (!_isRepeatingSelectedNodeByLeftClick)
        {
            return;
        }

        _isRepeatingSelectedNodeByLeftClick = false;

        if (sender is not TreeView treeView || treeView.SelectedItem is not TreeNodeModel selectedNode)
        {
            return;
        }

        // The view model decides whether clicking the current node again should activate it again.
        if (DataContext is LeftMenuViewModel viewModel &&
            viewModel.ShouldReactivateNodeOnRepeatClick(selectedNode))
        {
            ExecuteNodeActivation(selectedNode);
        }
    }

    private void TreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its enclosing TreeViewItem, the same walk
        // FindTreeViewItem does.
        var treeViewItem = e.OriginalSource as DependencyObject;

        while (treeViewItem is not null && treeViewItem is not TreeViewItem)
        {
            treeViewItem = VisualTreeHelper.GetParent(treeViewItem);
        }

        if (treeViewItem is not TreeViewItem item)
        {
            return;
        }

        _isRightButtonSelectingNode = true;

        // The finally clears the flag even if selecting throws, so later selections are not left
        // suppressed.
        try
        {
            item.IsSelected = true;
        }
        finally
        {
            _isRightButtonSelectingNode = false;
        }

        // Called explicitly because selecting an item that is already selected raises no
        // SelectedItemChanged, so the context would otherwise not be refreshed.
        if (DataContext is LeftMenuViewModel viewModel &&
            item.DataContext is TreeNodeModel selectedNode)
        {
            viewModel.UpdateSelectionContext(selectedNode, false);
        }
    }

    /// <summary>
    /// Returns the source itself if it is a TreeViewItem, and null for a null source or when no
    /// ancestor is one.
    /// </summary>
    private static TreeViewItem? FindTreeViewItem(DependencyObject? source)
    {
        var current = source;

        while (current is not null && current is not TreeViewItem)
        {
            current = VisualTreeHelper.GetParent(current);
        }

        return current as TreeViewItem;
    }

    /// <summary>
    /// Returns the source itself when it is already a T, and null when neither it nor any visual
    /// ancestor is one.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? source)
        where T : DependencyObject
    {
        var current = source;

        while (current is not null && current is not T)
        {
            current = VisualTreeHelper.GetParent(current);
        }

        return current as T;
    }

    /// <summary>
    /// Flips the expansion of the item whose expander was clicked, with activation suppressed for
    /// any selection change this causes.
    /// </summary>
    private void ToggleTreeViewItemExpansion(TreeView? treeView, MouseButtonEventArgs e)
    {
        var treeViewItem = FindTreeViewItem(e.OriginalSource as DependencyObject);
        if (treeViewItem?.DataContext is not TreeNodeModel toggledNode)
        {
            return;
        }

        _isTogglingNodeExpansion = true;

        try
        {
            if (treeViewItem.IsExpanded)
            {
                var selectedNode = treeView?.SelectedItem as TreeNodeModel;
                // Example: selected C has parent B, whose parent is A; collapsing A walks B then
                // A, finds A, and selects A so the selection does not stay on a hidden node.
                if (selectedNode is not null && IsDescendantOf(selectedNode, toggledNode))
                {
                    treeViewItem.IsSelected = true;
                }
            }

            treeViewItem.IsExpanded = !treeViewItem.IsExpanded;
            e.Handled = true;
        }
        finally
        {
            _isTogglingNodeExpansion = false;
        }
    }

    /// <summary>
    /// Follows ParentNode links from the node's parent upward, so a node is never counted as its
    /// own descendant.
    /// </summary>
    private static bool IsDescendantOf(TreeNodeModel node, TreeNodeModel ancestor)
    {
        var parent = node.ParentNode;
        while (parent is not null)
        {
            if (ReferenceEquals(parent, ancestor))
            {
                return true;
            }

            parent = parent.ParentNode;
        }

        return false;
    }
}
