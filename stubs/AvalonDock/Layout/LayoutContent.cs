// Stand-in for the AvalonDock docking library, which no package registry here serves: only what
// Inverter.UI's CenterDock uses, written from those callers.
namespace AvalonDock.Layout;

/// <summary>
/// Something a pane shows: a title and the content (a view or a view model) under it.
/// </summary>
public abstract class LayoutContent : LayoutElement
{
    private string? _title;
    private string? _contentId;
    private object? _content;
    private bool _canClose = true;
    private bool _canFloat = true;
    private bool _isActive;
    private bool _isSelected;

    public string? Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string? ContentId
    {
        get => _contentId;
        set => SetProperty(ref _contentId, value);
    }

    public object? Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }

    /// <summary>
    /// Whether the docking manager offers a close button for this content.
    /// </summary>
    public bool CanClose
    {
        get => _canClose;
        set => SetProperty(ref _canClose, value);
    }

    /// <summary>
    /// Kept as set; this stand-in has no floating windows.
    /// </summary>
    public bool CanFloat
    {
        get => _canFloat;
        set => SetProperty(ref _canFloat, value);
    }

    /// <summary>
    /// Whether this is the tab its pane shows; selecting it deselects the others of the pane.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetProperty(ref _isSelected, value) || !value || Parent is not LayoutGroup pane)
            {
                return;
            }

            foreach (var sibling in pane.ChildElements.OfType<LayoutContent>())
            {
                if (!ReferenceEquals(sibling, this))
                {
                    sibling.IsSelected = false;
                }
            }
        }
    }

    /// <summary>
    /// Whether this is the one content of the layout that the user works in; it is then also
    /// selected, and the content active before it is no longer active.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (!SetProperty(ref _isActive, value))
            {
                return;
            }

            var root = Root;
            if (!value)
            {
                if (root != null && ReferenceEquals(root.ActiveContent, this))
                {
                    root.ActiveContent = null;
                }

                return;
            }

            IsSelected = true;
            if (root == null)
            {
                return;
            }

            var previous = root.ActiveContent;
            root.ActiveContent = this;
            if (previous != null && !ReferenceEquals(previous, this))
            {
                previous.IsActive = false;
            }
        }
    }
}

/// <summary>
/// A document, shown as a tab of a document pane.
/// </summary>
public class LayoutDocument : LayoutContent
{
}

/// <summary>
/// A tool window: it can be hidden (not drawn, but kept in its pane) or auto-hidden (drawn as an
/// anchor tab at the side of its pane).
/// </summary>
public class LayoutAnchorable : LayoutContent
{
    private bool _canHide = true;
    private bool _canAutoHide = true;
    private double _autoHideWidth;
    private double _autoHideMinWidth;
    private bool _isHidden;
    private bool _isAutoHidden;

    /// <summary>
    /// Whether the pane title offers Hide.
    /// </summary>
    public bool CanHide
    {
        get => _canHide;
        set => SetProperty(ref _canHide, value);
    }

    /// <summary>
    /// Whether the pane title offers Auto Hide.
    /// </summary>
    public bool CanAutoHide
    {
        get => _canAutoHide;
        set => SetProperty(ref _canAutoHide, value);
    }

    /// <summary>
    /// Kept as set; this stand-in draws an auto-hidden anchorable as its anchor tab only.
    /// </summary>
    public double AutoHideWidth
    {
        get => _autoHideWidth;
        set => SetProperty(ref _autoHideWidth, value);
    }

    /// <summary>
    /// Kept as set, like AutoHideWidth.
    /// </summary>
    public double AutoHideMinWidth
    {
        get => _autoHideMinWidth;
        set => SetProperty(ref _autoHideMinWidth, value);
    }

    public bool IsHidden
    {
        get => _isHidden;
        private set => SetProperty(ref _isHidden, value, true);
    }

    public bool IsAutoHidden
    {
        get => _isAutoHidden;
        private set => SetProperty(ref _isAutoHidden, value, true);
    }

    public void Show() => IsHidden = false;

    public void Hide() => IsHidden = true;

    /// <summary>
    /// Docks an auto-hidden anchorable again, or auto-hides a docked one.
    /// </summary>
    public void ToggleAutoHide() => IsAutoHidden = !IsAutoHidden;
}
