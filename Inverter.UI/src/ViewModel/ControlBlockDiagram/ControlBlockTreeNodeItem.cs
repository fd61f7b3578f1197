/*
 * Holds one node of the control-block tree: a fixed title, icon, diagram key and child list, plus
 * two bindable flags, IsExpanded and IsSelected, whose change notifications come from the
 * toolkit's generated properties. Children can still grow after construction, so IsLeaf and
 * HasIcon are worked out on each read rather than stored.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Inverter.UI.ViewModel.ControlBlockDiagram;

/// <summary>
/// 控制块图左侧树节点项。
/// </summary>
public sealed partial class ControlBlockTreeNodeItem : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;

    public ControlBlockTreeNodeItem(
        string title,
        string? iconSource = null,
        bool isExpanded = false,
        IReadOnlyList<ControlBlockTreeNodeItem>? children = null,
        bool isSelected = false,
        string? diagramKey = null)
    {
        Title = title;
        IconSource = iconSource;
        IsExpanded = isExpanded;
        IsSelected = isSelected;
        DiagramKey = diagramKey;
        // The given list is copied into a new ObservableCollection, so later changes to the
        // caller's list do not reach the tree; a null list gives an empty collection, so Children
        // is never null.
        Children = children is null
            ? new ObservableCollection<ControlBlockTreeNodeItem>()
            : new ObservableCollection<ControlBlockTreeNodeItem>(children);
    }

    /// <summary>
    /// 节点显示文本。
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// 节点图标地址。
    /// </summary>
    public string? IconSource { get; }

    /// <summary>
    /// 对应右侧主体区的图层标识。
    /// </summary>
    public string? DiagramKey { get; }

    public ObservableCollection<ControlBlockTreeNodeItem> Children { get; }

    /// <summary>
    /// 是否为末级节点。
    /// </summary>
    public bool IsLeaf => Children.Count == 0;

    /// <summary>
    /// 指示是否存在可显示图标。
    /// </summary>
    public bool HasIcon => !string.IsNullOrWhiteSpace(IconSource);
}
