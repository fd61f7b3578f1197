/*
 * Window for a copy operation that cannot be closed while its view model reports busy. Two content
 * scroll viewers each drive their own header horizontally. Drag thumbs resize grid columns using
 * the name:index:minWidth format held in their Tag.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.View.ParamConfig;

public partial class ParameterCopyDialog : Window
{
    public ParameterCopyDialog(ParameterCopyDialogViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public ParameterCopyDialogViewModel ViewModel { get; }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancels closing while busy, so the window stays open until the work ends; base handling
        // runs only when not busy.
        if (ViewModel.IsBusy)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }

    private void CopySourceContentScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Ignores purely vertical scroll events; the source and target panes are synced
        // separately.
        if (e.HorizontalChange == 0 && e.ExtentWidthChange == 0)
        {
            return;
        }

        CopySourceHeaderScrollViewer?.ScrollToHorizontalOffset(e.HorizontalOffset);
    }

    private void CopyTargetContentScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.HorizontalChange == 0 && e.ExtentWidthChange == 0)
        {
            return;
        }

        CopyTargetHeaderScrollViewer?.ScrollToHorizontalOffset(e.HorizontalOffset);
    }

    private void ColumnThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.Tag is not string tag)
        {
            return;
        }

        var parts = tag.Split(':', StringSplitOptions.None);
        if (parts.Length != 3)
        {
            return;
        }

        // An unknown grid name, an unparsable number or an index outside the grid's columns leaves
        // the layout unchanged.
        if (FindName(parts[0]) is not Grid grid ||
            !int.TryParse(parts[1], out var columnIndex) ||
            !double.TryParse(parts[2], out var minWidth) ||
            columnIndex < 0 ||
            columnIndex >= grid.ColumnDefinitions.Count)
        {
            return;
        }

        var column = grid.ColumnDefinitions[columnIndex];
        // The new width is the rendered width plus the drag, never below the minimum. For example,
        // 150 dragged by +25 with minimum 80 becomes 175.
        var proposedWidth = Math.Max(minWidth, column.ActualWidth + e.HorizontalChange);
        column.Width = new GridLength(proposedWidth);
    }
}
