// Stand-in for the AvalonDock docking library, which no package registry here serves: only what
// Inverter.UI's CenterDock uses, written from those callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AvalonDock.Layout;

namespace AvalonDock.Controls;

/// <summary>
/// A button that opens its context menu under itself when clicked.
/// </summary>
public class DropDownButton : Button
{
    protected override void OnClick()
    {
        base.OnClick();
        if (ContextMenu == null)
        {
            return;
        }

        ContextMenu.PlacementTarget = this;
        ContextMenu.Placement = PlacementMode.Bottom;
        ContextMenu.IsOpen = true;
    }
}

/// <summary>
/// The strip that holds the tabs of a document pane.
/// </summary>
public class DocumentPaneTabPanel : WrapPanel
{
}

/// <summary>
/// The tab of a document.
/// </summary>
public class LayoutDocumentTabItem : TabItem
{
    internal LayoutDocumentTabItem(LayoutContent model)
    {
        Model = model;
    }

    internal LayoutContent Model { get; }
}

/// <summary>
/// The tab of a docked anchorable, shown when its pane holds several.
/// </summary>
public class LayoutAnchorableTabItem : TabItem
{
    internal LayoutAnchorableTabItem(LayoutAnchorable model)
    {
        Model = model;
    }

    internal LayoutAnchorable Model { get; }
}

/// <summary>
/// The title bar of an anchorable pane; it follows the anchorable the pane shows.
/// </summary>
public class AnchorablePaneTitle : ContentControl
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(LayoutAnchorable), typeof(AnchorablePaneTitle));

    internal AnchorablePaneTitle()
    {
    }

    public LayoutAnchorable? Model
    {
        get => (LayoutAnchorable?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }
}

/// <summary>
/// The anchor tab of an auto-hidden anchorable, at the side of its pane.
/// </summary>
public class LayoutAnchorControl : ContentControl
{
    internal LayoutAnchorControl(LayoutAnchorable model)
    {
        Model = model;
    }

    public LayoutAnchorable Model { get; }
}
