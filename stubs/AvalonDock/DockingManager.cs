// Stand-in for the AvalonDock docking library, which no package registry here serves: only what
// Inverter.UI's CenterDock uses, written from those callers.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using AvalonDock.Controls;
using AvalonDock.Layout;

namespace AvalonDock;

/// <summary>
/// Raised before a document closes; setting Cancel keeps it open.
/// </summary>
public class DocumentClosingEventArgs(LayoutDocument document) : CancelEventArgs
{
    public LayoutDocument Document { get; } = document;
}

/// <summary>
/// Raised before an anchorable closes; setting Cancel keeps it open.
/// </summary>
public class AnchorableClosingEventArgs(LayoutAnchorable anchorable) : CancelEventArgs
{
    public LayoutAnchorable Anchorable { get; } = anchorable;
}

/// <summary>
/// Draws its layout: the children of the root panel side by side with splitters between them,
/// documents as tabs, docked anchorables under a pane title, auto-hidden ones as anchor tabs, and
/// hidden ones not at all. Any change of the layout redraws it once the current work is done.
/// </summary>
[ContentProperty(nameof(Layout))]
public class DockingManager : ContentControl
{
    private static readonly BooleanToVisibilityConverter VisibleWhenTrue = new();
    private static readonly ControlTemplate DocumentPaneTemplate = CreateDocumentPaneTemplate();

    /// <summary>
    /// One presenter a content, kept across redraws so that its view is not built again.
    /// </summary>
    private readonly Dictionary<LayoutContent, ContentPresenter> _presenters = new();
    private readonly List<TabItem> _tabs = new();
    private LayoutRoot? _layout;
    private bool _isRedrawQueued;

    public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;

    public event EventHandler<AnchorableClosingEventArgs>? AnchorableClosing;

    public LayoutRoot? Layout
    {
        get => _layout;
        set
        {
            if (_layout != null)
            {
                _layout.Updated -= Layout_Updated;
            }

            _layout = value;
            if (_layout != null)
            {
                _layout.Updated += Layout_Updated;
            }

            Redraw();
        }
    }

    private void Layout_Updated(object? sender, EventArgs e)
    {
        // A sync changes many children in a row; one redraw after all of them is enough.
        if (_isRedrawQueued)
        {
            return;
        }

        _isRedrawQueued = true;
        Dispatcher.BeginInvoke(new Action(Redraw));
    }

    private void Redraw()
    {
        _isRedrawQueued = false;

        // A presenter moves to its new tab, and an element can have one parent only, so the old
        // tabs let go of theirs first; they also stop following the selection, which they would
        // otherwise still write back to contents that have since moved.
        foreach (var tab in _tabs)
        {
            BindingOperations.ClearBinding(tab, TabItem.IsSelectedProperty);
            tab.Content = null;
        }

        _tabs.Clear();
        var contents = Contents(_layout?.RootPanel).ToHashSet();
        foreach (var removed in _presenters.Keys.Where(content => !contents.Contains(content)).ToList())
        {
            BindingOperations.ClearBinding(_presenters[removed], ContentPresenter.ContentProperty);
            _presenters.Remove(removed);
        }

        Content = _layout?.RootPanel is { } panel ? BuildPanel(panel) : null;
    }

    private static IEnumerable<LayoutContent> Contents(LayoutElement? element) => element switch
    {
        LayoutContent content => [content],
        LayoutGroup group => group.ChildElements.SelectMany(Contents),
        _ => []
    };

    private Grid BuildPanel(LayoutPanel panel)
    {
        var grid = new Grid();
        var horizontal = panel.Orientation == Orientation.Horizontal;
        var widths = new List<(LayoutGroup Group, ColumnDefinition Column)>();
        foreach (var group in panel.Children.OfType<LayoutGroup>())
        {
            (FrameworkElement? View, bool Fills) cell = group switch
            {
                LayoutPanel inner => (BuildPanel(inner), true),
                LayoutDocumentPane pane => (BuildDocumentPane(pane), true),
                LayoutAnchorablePane pane => BuildAnchorablePane(pane),
                _ => (null, false)
            };
            if (cell.View == null)
            {
                continue;
            }

            if (grid.Children.Count > 0)
            {
                var splitter = new GridSplitter
                {
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    ResizeDirection = horizontal ? GridResizeDirection.Columns : GridResizeDirection.Rows,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                if (horizontal)
                {
                    splitter.Width = 4;
                }
                else
                {
                    splitter.Height = 4;
                }

                // A tool pane keeps the width it was dragged to; document panes keep sharing the
                // rest.
                splitter.DragCompleted += (_, _) =>
                {
                    foreach (var (pane, column) in widths.Where(width => width.Group is LayoutAnchorablePane))
                    {
                        pane.DockWidth = new GridLength(column.ActualWidth);
                    }
                };
                Place(grid, horizontal, splitter, GridLength.Auto);
            }

            var length = !cell.Fills ? GridLength.Auto : horizontal ? group.DockWidth : new GridLength(1, GridUnitType.Star);
            var placed = Place(grid, horizontal, cell.View, length);
            if (placed != null && cell.Fills)
            {
                placed.MinWidth = group.DockMinWidth;
                widths.Add((group, placed));
            }
        }

        return grid;
    }

    /// <summary>
    /// Adds the element in a new column (horizontal) or row, and returns the column.
    /// </summary>
    private static ColumnDefinition? Place(Grid grid, bool horizontal, UIElement element, GridLength length)
    {
        ColumnDefinition? column = null;
        if (horizontal)
        {
            column = new ColumnDefinition { Width = length };
            grid.ColumnDefinitions.Add(column);
            Grid.SetColumn(element, grid.Children.Count);
        }
        else
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = length });
            Grid.SetRow(element, grid.Children.Count);
        }

        grid.Children.Add(element);
        return column;
    }

    private TabControl BuildDocumentPane(LayoutDocumentPane pane)
    {
        var documents = pane.Children.Where(content => content is not LayoutAnchorable { IsHidden: true }).ToList();
        var tabs = BuildTabs(documents, content =>
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(TitleText(content, nameof(LayoutContent.Title)));
            header.Children.Add(CreateButton("×", "Close", content, nameof(LayoutContent.CanClose), () => Close(content)));
            return new LayoutDocumentTabItem(content) { Header = header };
        });
        tabs.Template = DocumentPaneTemplate;
        return tabs;
    }

    private (FrameworkElement? View, bool Fills) BuildAnchorablePane(LayoutAnchorablePane pane)
    {
        var shown = pane.Children.Where(anchorable => !anchorable.IsHidden).ToList();
        if (shown.Count == 0)
        {
            return (null, false);
        }

        var view = new DockPanel();
        var autoHidden = shown.Where(anchorable => anchorable.IsAutoHidden).ToList();
        if (autoHidden.Count > 0)
        {
            // The strip is turned a quarter, so that its anchor tabs run down the side of the pane.
            var strip = new StackPanel { Orientation = Orientation.Horizontal, LayoutTransform = new RotateTransform(90) };
            foreach (var anchorable in autoHidden)
            {
                var anchor = new LayoutAnchorControl(anchorable)
                {
                    Content = TitleText(anchorable, nameof(LayoutContent.Title)),
                    Background = SystemColors.ControlBrush,
                    Padding = new Thickness(4, 2, 4, 2)
                };
                anchor.MouseLeftButtonUp += (_, _) => anchorable.ToggleAutoHide();
                strip.Children.Add(anchor);
            }

            DockPanel.SetDock(strip, Dock.Left);
            view.Children.Add(strip);
        }

        var docked = shown.Where(anchorable => !anchorable.IsAutoHidden).ToList();
        if (docked.Count > 0)
        {
            var tabs = BuildTabs(docked, anchorable => new LayoutAnchorableTabItem(anchorable)
            {
                Header = TitleText(anchorable, nameof(LayoutContent.Title)),
                Visibility = docked.Count > 1 ? Visibility.Visible : Visibility.Collapsed
            });
            tabs.TabStripPlacement = Dock.Bottom;
            var title = new AnchorablePaneTitle { Model = docked.First(anchorable => anchorable.IsSelected) };
            title.Content = BuildTitleBar(title);
            tabs.SelectionChanged += (_, e) =>
            {
                if (ReferenceEquals(e.OriginalSource, tabs) && tabs.SelectedItem is LayoutAnchorableTabItem item)
                {
                    title.Model = item.Model;
                }
            };
            DockPanel.SetDock(title, Dock.Top);
            view.Children.Add(title);
            view.Children.Add(tabs);
        }

        return (view, docked.Count > 0);
    }

    /// <summary>
    /// A tab a content, selected as the content is, and showing the content's presenter. A pane
    /// with nothing selected selects its first content.
    /// </summary>
    private TabControl BuildTabs<T>(List<T> contents, Func<T, TabItem> createTab) where T : LayoutContent
    {
        var tabs = new TabControl();
        if (contents.Count > 0 && !contents.Any(content => content.IsSelected))
        {
            contents[0].IsSelected = true;
        }

        foreach (var content in contents)
        {
            var tab = createTab(content);
            tab.SetBinding(TabItem.IsSelectedProperty, new Binding(nameof(LayoutContent.IsSelected)) { Source = content, Mode = BindingMode.TwoWay });
            tab.Content = Presenter(content);
            _tabs.Add(tab);
            tabs.Items.Add(tab);
        }

        // Focus comes into a pane only from the user (a click on a tab or into a view), so the
        // content that the pane shows then becomes the active one.
        tabs.GotKeyboardFocus += (_, _) =>
        {
            LayoutContent? selected = tabs.SelectedItem switch
            {
                LayoutDocumentTabItem item => item.Model,
                LayoutAnchorableTabItem item => item.Model,
                _ => null
            };
            if (selected != null)
            {
                selected.IsActive = true;
            }
        };
        return tabs;
    }

    private ContentPresenter Presenter(LayoutContent content)
    {
        if (!_presenters.TryGetValue(content, out var presenter))
        {
            presenter = new ContentPresenter();
            presenter.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(LayoutContent.Content)) { Source = content });
            _presenters[content] = presenter;
        }

        return presenter;
    }

    private DockPanel BuildTitleBar(AnchorablePaneTitle title)
    {
        var menu = new ContextMenu();
        menu.Items.Add(CreateMenuItem("Auto Hide", title, "Model.CanAutoHide", () => title.Model?.ToggleAutoHide()));
        menu.Items.Add(CreateMenuItem("Hide", title, "Model.CanHide", () => title.Model?.Hide()));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(new DropDownButton
        {
            Name = "MenuDropDownButton",
            Content = "▾",
            ToolTip = "Window Position",
            ContextMenu = menu,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        });
        buttons.Children.Add(CreateButton("–", "Auto Hide", title, "Model.CanAutoHide", () => title.Model?.ToggleAutoHide()));
        buttons.Children.Add(CreateButton("×", "Close", title, "Model.CanClose", () =>
        {
            if (title.Model != null)
            {
                Close(title.Model);
            }
        }));
        DockPanel.SetDock(buttons, Dock.Right);
        var bar = new DockPanel { Background = SystemColors.ControlBrush };
        bar.Children.Add(buttons);
        bar.Children.Add(TitleText(title, "Model.Title"));
        return bar;
    }

    private static MenuItem CreateMenuItem(string header, AnchorablePaneTitle title, string visiblePath, Action click)
    {
        var item = new MenuItem { Header = header };
        item.SetBinding(VisibilityProperty, new Binding(visiblePath) { Source = title, Converter = VisibleWhenTrue });
        item.Click += (_, _) => click();
        return item;
    }

    private static TextBlock TitleText(object source, string path)
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        text.SetBinding(TextBlock.TextProperty, new Binding(path) { Source = source });
        return text;
    }

    /// <summary>
    /// A flat button, shown while the value at visiblePath of source is true.
    /// </summary>
    private static Button CreateButton(string text, string toolTip, object source, string visiblePath, Action click)
    {
        var button = new Button
        {
            Content = text,
            ToolTip = toolTip,
            Padding = new Thickness(4, 0, 4, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        button.SetBinding(VisibilityProperty, new Binding(visiblePath) { Source = source, Converter = VisibleWhenTrue });
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Asks the handlers of DocumentClosing or AnchorableClosing, and takes the content out of its
    /// pane unless one of them cancelled.
    /// </summary>
    private void Close(LayoutContent content)
    {
        CancelEventArgs? args = null;
        if (content is LayoutDocument document)
        {
            var closing = new DocumentClosingEventArgs(document);
            DocumentClosing?.Invoke(this, closing);
            args = closing;
        }
        else if (content is LayoutAnchorable anchorable)
        {
            var closing = new AnchorableClosingEventArgs(anchorable);
            AnchorableClosing?.Invoke(this, closing);
            args = closing;
        }

        if (args?.Cancel != true)
        {
            (content.Parent as LayoutGroup)?.RemoveChild(content);
        }
    }

    /// <summary>
    /// A document pane: its tab strip above the selected document.
    /// </summary>
    private static ControlTemplate CreateDocumentPaneTemplate()
    {
        var strip = new FrameworkElementFactory(typeof(DocumentPaneTabPanel));
        strip.SetValue(DockPanel.DockProperty, Dock.Top);
        strip.SetValue(Panel.IsItemsHostProperty, true);
        var selected = new FrameworkElementFactory(typeof(ContentPresenter));
        selected.SetValue(ContentPresenter.ContentSourceProperty, "SelectedContent");
        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.AppendChild(strip);
        root.AppendChild(selected);
        return new ControlTemplate(typeof(TabControl)) { VisualTree = root };
    }
}
