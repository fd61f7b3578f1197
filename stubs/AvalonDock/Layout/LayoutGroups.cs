// Stand-in for the AvalonDock docking library, which no package registry here serves: only what
// Inverter.UI's CenterDock uses, written from those callers.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AvalonDock.Layout;

/// <summary>
/// A node of the layout model: it knows the group that holds it and reports its changes.
/// </summary>
public abstract class LayoutElement : INotifyPropertyChanged
{
    /// <summary>
    /// The group or root that holds this element, or null while none holds it.
    /// </summary>
    public LayoutElement? Parent { get; internal set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The root above this element, through which the docking manager learns that it must redraw.
    /// </summary>
    internal LayoutRoot? Root => this as LayoutRoot ?? Parent?.Root;

    /// <summary>
    /// Stores a new value and raises PropertyChanged; a value that changes what the docking
    /// manager draws also asks it to redraw. Returns false when the value was already set.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, bool changesLayout = false, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (changesLayout)
        {
            Root?.OnUpdated();
        }

        return true;
    }
}

/// <summary>
/// The top of a layout; the docking manager draws its root panel.
/// </summary>
[ContentProperty(nameof(RootPanel))]
public class LayoutRoot : LayoutElement
{
    private LayoutPanel? _rootPanel;

    public LayoutPanel? RootPanel
    {
        get => _rootPanel;
        set
        {
            if (_rootPanel != null)
            {
                _rootPanel.Parent = null;
            }

            if (value != null)
            {
                value.Parent = this;
            }

            SetProperty(ref _rootPanel, value, true);
        }
    }

    /// <summary>
    /// The one content of this layout that is active; activating another clears it.
    /// </summary>
    internal LayoutContent? ActiveContent { get; set; }

    /// <summary>
    /// Raised when a child is added or removed anywhere below, or a drawn value changes.
    /// </summary>
    internal event EventHandler? Updated;

    internal void OnUpdated() => Updated?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A node that holds children and takes a share of the width of its panel.
/// </summary>
public abstract class LayoutGroup : LayoutElement
{
    private GridLength _dockWidth = new(1, GridUnitType.Star);
    private double _dockMinWidth;

    /// <summary>
    /// Width in a horizontal panel; one star by default.
    /// </summary>
    public GridLength DockWidth
    {
        get => _dockWidth;
        set => SetProperty(ref _dockWidth, value, true);
    }

    public double DockMinWidth
    {
        get => _dockMinWidth;
        set => SetProperty(ref _dockMinWidth, value, true);
    }

    internal abstract IEnumerable<LayoutElement> ChildElements { get; }

    internal abstract void RemoveChild(LayoutElement child);
}

/// <summary>
/// A group whose children are of type T, in the order they are drawn.
/// </summary>
[ContentProperty(nameof(Children))]
public abstract class LayoutGroup<T> : LayoutGroup where T : LayoutElement
{
    protected LayoutGroup()
    {
        Children = new LayoutElementCollection<T>(this);
    }

    public ObservableCollection<T> Children { get; }

    internal override IEnumerable<LayoutElement> ChildElements => Children;

    internal override void RemoveChild(LayoutElement child)
    {
        if (child is T item)
        {
            Children.Remove(item);
        }
    }
}

/// <summary>
/// Sets and clears the parent of the elements a group holds, and asks for a redraw on each change.
/// </summary>
internal sealed class LayoutElementCollection<T>(LayoutElement owner) : ObservableCollection<T> where T : LayoutElement
{
    protected override void InsertItem(int index, T item)
    {
        item.Parent = owner;
        base.InsertItem(index, item);
    }

    protected override void SetItem(int index, T item)
    {
        this[index].Parent = null;
        item.Parent = owner;
        base.SetItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        this[index].Parent = null;
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (var item in this)
        {
            item.Parent = null;
        }

        base.ClearItems();
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnCollectionChanged(e);
        owner.Root?.OnUpdated();
    }
}

/// <summary>
/// Lays its panes (and inner panels) side by side, or one above the other.
/// </summary>
public class LayoutPanel : LayoutGroup<LayoutElement>
{
    private Orientation _orientation;

    public Orientation Orientation
    {
        get => _orientation;
        set => SetProperty(ref _orientation, value, true);
    }
}

/// <summary>
/// A pane that shows its documents as tabs.
/// </summary>
public class LayoutDocumentPane : LayoutGroup<LayoutContent>
{
}

/// <summary>
/// A pane of tool windows: a title over the selected one, tabs when it holds several, and anchor
/// tabs for those that are auto-hidden.
/// </summary>
public class LayoutAnchorablePane : LayoutGroup<LayoutAnchorable>
{
}
